/*
 * Data shapes for a monthly Carnê-Leão result, holding totals, rate, DARF due date and payment
 * status, with the income and deduction entries carried as separate lists of the shared item type.
 */
namespace NorsaRo.Web.Models.DTOs;

/// <summary>Resultado do cálculo mensal do Carnê-Leão (IRPF)</summary>
public class CarneLeoCalculationResultDTO
{
    public int MesAno { get; set; }
    public decimal ReceitaTributavel { get; set; }
    public decimal DeducaoTotal { get; set; }
    public decimal BaseCalculo { get; set; }
    public decimal IRDevido { get; set; }
    public decimal Aliquota { get; set; }
    public decimal DeducaoParcela { get; set; }
    public bool Pago { get; set; }
    public DateTime? DataPagamento { get; set; }
    public int DiasParaVencimento { get; set; }
    public DateTime VencimentoDARF { get; set; }

    /// <summary>
    /// Both lists start empty rather than null, so callers can add items or loop over them without
    /// a null check.
    /// </summary>
    public List<CarneLeoItemDTO> ItensReceita { get; set; } = new();
    public List<CarneLeoItemDTO> ItensDeducao { get; set; } = new();
}

/// <summary>Item de receita ou dedução do Carnê-Leão</summary>
public class CarneLeoItemDTO
{
    public int Id { get; set; }
    /// <summary>
    /// The null-forgiving initializer only silences the nullable warning, so whoever builds an item
    /// must set a description.
    /// </summary>
    public string Descricao { get; set; } = null!;
    public string? Categoria { get; set; }
    public decimal Valor { get; set; }
    public DateTime Data { get; set; }
    public bool Tributavel { get; set; }
    public string? Observacao { get; set; }
    public bool Origem { get; set; } // true = AccountsPayable, false = AccountsReceivable
}
