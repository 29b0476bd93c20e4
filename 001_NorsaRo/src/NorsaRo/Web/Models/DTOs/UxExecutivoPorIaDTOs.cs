/*
 * Holds response shapes for executive financial views and for retention analytics. They cover cash
 * flow with a daily breakdown, a financial health score with sub-scores, spending insights,
 * payables and receivables, a two-month comparison, goal progress, flows between accounts, and
 * cohort retention with feature usage counts. The classes only carry values; none computes or
 * validates them.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.Web.Models.DTOs
{
    /// <summary>
    /// Cash-flow snapshot: current balance, confirmed and pending inflows and outflows, projected
    /// balance, days remaining and one row per day.
    /// </summary>
    public class FluxoCaixaDTO
    {
        public decimal SaldoAtual { get; set; }
        public decimal EntradasConfirmadas { get; set; }
        public decimal EntradasPendentes { get; set; }
        public decimal SaidasConfirmadas { get; set; }
        public decimal SaidasPendentes { get; set; }
        public decimal SaldoProjetado { get; set; }
        public int DiasRestantes { get; set; }
        public List<FluxoDiarioDTO> DetalheDiario { get; set; } = new();
    }
    public class FluxoDiarioDTO
    {
        /// <summary>
        /// The date is a preformatted string rather than a DateTime, so sorting or parsing depends
        /// on the format the producer wrote.
        /// </summary>
        public string Data { get; set; } = string.Empty;
        public decimal Entradas { get; set; }
        public decimal Saidas { get; set; }
        public decimal SaldoAcumulado { get; set; }
    }
    /// <summary>
    /// Overall score with a text classification, six component scores, a list of indicators and one
    /// main tip; how the components combine is left to the producer.
    /// </summary>
    public class SaudeFinanceiraDTO
    {
        public decimal ScoreGeral { get; set; }
        public string Classificacao { get; set; } = string.Empty;
        public decimal ScoreBudget { get; set; }
        public decimal ScoreEmergencia { get; set; }
        public decimal ScoreDivida { get; set; }
        public decimal ScoreConsistencia { get; set; }
        public decimal ScoreDiversificacao { get; set; }
        public decimal ScoreMetas { get; set; }
        public List<IndicadorSaudeDTO> Indicadores { get; set; } = new();
        public string DicaPrincipal { get; set; } = string.Empty;
    }
    /// <summary>
    /// Compares this month's spending total with last month's and lists categories by largest
    /// spend, growth and reduction, plus one headline insight.
    /// </summary>
    public class InsightsGastosDTO
    {
        public decimal MesAtualTotal { get; set; }
        public decimal MesAnteriorTotal { get; set; }
        public decimal VariacaoPercent { get; set; }
        public List<InsightCategoriaDTO> CategoriasMaisGastaram { get; set; } = new();
        public List<InsightCategoriaDTO> CategoriasMaisCresceram { get; set; } = new();
        public List<InsightCategoriaDTO> CategoriasMaisReduciram { get; set; } = new();
        public string InsightPrincipal { get; set; } = string.Empty;
    }
    /// <summary>
    /// One category's current and previous values, three-month average, variation percent and a
    /// free-form status string.
    /// </summary>
    public class InsightCategoriaDTO
    {
        public short CategoriaId { get; set; }
        public string CategoriaNome { get; set; } = string.Empty;
        public decimal ValorAtual { get; set; }
        public decimal ValorAnterior { get; set; }
        public decimal MediaUltimos3Meses { get; set; }
        public decimal VariacaoPercent { get; set; }
        public string Status { get; set; } = string.Empty;
    }
    /// <summary>
    /// Pending totals to pay and to receive and their balance, with items split into overdue, due
    /// today and future lists.
    /// </summary>
    public class ContasPagarReceberDTO
    {
        public decimal TotalPagar { get; set; }
        public decimal TotalReceber { get; set; }
        public decimal SaldoPendente { get; set; }
        public List<ItemPendenciaDTO> ItensAtrasados { get; set; } = new();
        public List<ItemPendenciaDTO> ItensHoje { get; set; } = new();
        public List<ItemPendenciaDTO> ItensFuturos { get; set; } = new();
    }
    /// <summary>
    /// Compares two months, A and B, each as a summary, with differences in inflows, outflows and
    /// result and the categories that rose or fell most.
    /// </summary>
    public class ComparativoMensalDTO
    {
        public ResumoMesDTO MesA { get; set; } = new();
        public ResumoMesDTO MesB { get; set; } = new();
        public decimal DiferencaEntradas { get; set; }
        public decimal DiferencaSaidas { get; set; }
        public decimal DiferencaResultado { get; set; }
        public List<VariacaoCategoriaDTO> CategoriasQueMaisSubiram { get; set; } = new();
        public List<VariacaoCategoriaDTO> CategoriasQueMaisDesceram { get; set; } = new();
    }
    /// <summary>
    /// One category's values in months A and B with absolute and percent variation.
    /// </summary>
    public class VariacaoCategoriaDTO
    {
        public short CategoriaId { get; set; }
        public string CategoriaNome { get; set; } = string.Empty;
        public decimal ValorMesA { get; set; }
        public decimal ValorMesB { get; set; }
        public decimal Variacao { get; set; }
        public decimal VariacaoPercent { get; set; }
    }
    /// <summary>
    /// Goal counts by state, summed target and current amounts, overall progress and per-goal rows.
    /// </summary>
    public class ProgressoMetasDTO
    {
        public int TotalMetas { get; set; }
        public int MetasConcluidas { get; set; }
        public int MetasAtivas { get; set; }
        public decimal TotalAlvo { get; set; }
        public decimal TotalAtual { get; set; }
        public decimal ProgressoGeral { get; set; }
        public List<MetaProgressoDTO> Metas { get; set; } = new();
    }
    public class MetaProgressoDTO
    {
        public int MetaId { get; set; }
        public string Nome { get; set; } = string.Empty;
        public string? Icone { get; set; }
        public string? Cor { get; set; }
        public decimal ValorAlvo { get; set; }
        public decimal ValorAtual { get; set; }
        public decimal Progresso { get; set; }
        public decimal DepositosMesAtual { get; set; }
        public decimal MediaDepositos { get; set; }
        /// <summary>
        /// Nullable, like the forecast date string below, so a goal can carry no completion
        /// forecast.
        /// </summary>
        public int? MesesParaConclusao { get; set; }
        public string? DataPrevistaConclusao { get; set; }
    }
    /// <summary>
    /// Total and count of transfers, with one flow summary per account.
    /// </summary>
    public class FluxoEntreContasDTO
    {
        public decimal TotalTransferencias { get; set; }
        public int QuantidadeTransferencias { get; set; }
        public List<ResumoContaFluxoDTO> Contas { get; set; } = new();
    }
    /// <summary>
    /// Per-account balance, inflows, outflows, net flow and transfers sent and received.
    /// </summary>
    public class ResumoContaFluxoDTO
    {
        public short ContaId { get; set; }
        public string ContaNome { get; set; } = string.Empty;
        public string ContaTipo { get; set; } = string.Empty;
        public decimal SaldoAtual { get; set; }
        public decimal TotalEntradas { get; set; }
        public decimal TotalSaidas { get; set; }
        public decimal FluxoLiquido { get; set; }
        public decimal TransferenciasEnviadas { get; set; }
        public decimal TransferenciasRecebidas { get; set; }
    }
    /// <summary>
    /// One sign-up month cohort: its user count and a list of retention values as doubles.
    /// </summary>
    public class CohortRow
    {
        public string MesCadastro { get; set; } = string.Empty;
        public int TotalUsuarios { get; set; }
        public List<double> RetencaoMensal { get; set; } = new();
    }
    /// <summary>
    /// Counts of users with accounts, movements, investments, Open Finance, fixed expenses and
    /// planning, plus an active-user total.
    /// </summary>
    public class FeatureUsageStats
    {
        public int ComContas { get; set; }
        public int ComMovimentacoes { get; set; }
        public int ComInvestimentos { get; set; }
        public int ComOpenFinance { get; set; }
        public int ComDespesasFixas { get; set; }
        public int ComPlanejamento { get; set; }
        public int TotalAtivos { get; set; }
    }
    /// <summary>
    /// Retention rates at 7, 30 and 90 days and the onboarding completion rate are doubles whose
    /// scale is not fixed here, alongside cohorts, inactive users and feature usage.
    /// </summary>
    public class RetentionAnalyticsDTO
    {
        public double Retencao7d { get; set; }
        public double Retencao30d { get; set; }
        public double Retencao90d { get; set; }
        public double OnboardingCompletionRate { get; set; }
        public List<CohortRow> Cohorts { get; set; } = new();
        public List<InactiveUserItem> UsuariosInativos { get; set; } = new();
        public FeatureUsageStats FeatureUsage { get; set; } = new();
    }
}
