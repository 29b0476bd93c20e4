namespace NorsaRo.API.Models.DTOs;

/// <summary>
/// Detalhamento completo de um orçamento mensal.
/// Monta o breakdown por categoria, série diária, transações do mês e
/// histórico dos meses anteriores em um único payload.
/// </summary>
public class BudgetDetailResponseDTO
{
    public int PlanId { get; set; }
    public int Month { get; set; }
    public int Year { get; set; }
    public string Description { get; set; } = string.Empty;

    public decimal TotalBudget { get; set; }
    public decimal TotalConsumed { get; set; }
    /// <summary>
    /// Amount still expected from fixed expenses, reported apart from what is already consumed.
    /// </summary>
    public decimal PrevistoFixas { get; set; }
    /// <summary>
    /// Progress and the percentages are doubles, while money values are decimals.
    /// </summary>
    public double Progress { get; set; }

    // Ritmo / projeção
    public int DaysInMonth { get; set; }
    /// <summary>
    /// CurrentDay and DaysRemaining together with DailyAverage feed ProjectedValue; for example,
    /// 600 spent by day 10 of a 30-day month gives 60 a day and a projection of 1800.
    /// </summary>
    public int CurrentDay { get; set; }
    public int DaysRemaining { get; set; }
    public decimal ProjectedValue { get; set; }
    public decimal DailyAverage { get; set; }

    // Comparação com mês anterior
    public decimal PreviousMonthConsumed { get; set; }
    /// <summary>Variação percentual vs mês anterior (positivo = gastou mais). 0 se mês anterior foi zero.</summary>
    public double MomPercent { get; set; }

    // Breakdowns
    public List<BudgetCategoryDetailDTO> Categories { get; set; } = [];

    /// <summary>Série diária acumulada (day → valor). Uma entrada por dia do mês.</summary>
    public List<BudgetDailyPointDTO> DailyAccumulated { get; set; } = [];

    /// <summary>Linha ideal — gasto linear ao longo do mês (totalBudget / daysInMonth por dia).</summary>
    public List<BudgetDailyPointDTO> IdealLine { get; set; } = [];

    /// <summary>Movimentações do mês em formato resumido, ordenadas por data DESC.</summary>
    public List<BudgetTransactionDTO> Transactions { get; set; } = [];

    /// <summary>Meses anteriores com consumo/orçamento, ordenados do mais antigo ao mais recente.</summary>
    public List<BudgetHistoryPointDTO> PreviousMonths { get; set; } = [];
}

public class BudgetCategoryDetailDTO
{
    public int CategoriaId { get; set; }
    public string CategoriaNome { get; set; } = string.Empty;
    public decimal Budget { get; set; }
    public decimal Consumed { get; set; }
    public decimal PrevistoFixas { get; set; }
    public double Progress { get; set; }
}

public class BudgetDailyPointDTO
{
    /// <summary>Dia do mês (1-31).</summary>
    public int Day { get; set; }
    /// <summary>
    /// Value accumulated up to that day, not the spending of that day alone.
    /// </summary>
    public decimal Value { get; set; }
}

public class BudgetHistoryPointDTO
{
    /// <summary>
    /// Budget and consumption for one previous month.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public decimal Consumed { get; set; }
    public decimal Budget { get; set; }
}

/// <summary>
/// Linha agregada por mês para alimentar o gráfico de barras mensal.
/// </summary>
public class MonthlySpendingAggregate
{
    /// <summary>
    /// One row per year and month; Total is the month's summed spending.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public decimal Total { get; set; }
}
