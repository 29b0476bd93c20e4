/*
 * Report data shapes with no behavior of their own: each top-level class, such as
 * DashboardRelatorioDTO, RelatorioCartoesDTO or RetentionAnalyticsDTO, is a root that nests the
 * smaller item classes beside it as lists or single objects. Every list and nested object with an
 * initializer is created on construction, so a new root serializes with empty arrays and objects
 * instead of null. Id properties are short, except MetaId, which is int. Money values are decimal,
 * while percentages are double in some classes and decimal in others, so moving a value between
 * two such fields needs an explicit conversion.
 */
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models.DTOs
{
    public class DashboardRelatorioDTO
    {
        public int Ano { get; set; }
        public int Mes { get; set; }
        public decimal SaldoTotalAtual { get; set; }
        public decimal EntradasMes { get; set; }
        public decimal SaidasMes { get; set; }
        public decimal ResultadoMes { get; set; }
        /// <summary>
        /// Typed as CategoriaGastoDTO, not the TopCategoriaItem class declared below; nothing in
        /// this type limits the list to five entries, so the count is whatever the producer adds.
        /// </summary>
        public List<CategoriaGastoDTO> Top5Categorias { get; set; } = new();
    }

    public class TopCategoriaItem
    {
        public string CategoriaNome { get; set; } = "";
        public string CategoriaIcone { get; set; } = "";
        public decimal Total { get; set; }
        /// <summary>
        /// Percentual is double here, while SubcategoriaDetalhadaDTO.Percentual is decimal; copying
        /// between them needs an explicit conversion.
        /// </summary>
        public double Percentual { get; set; }
    }

    public class CartaoCreditoItem
    {
        public string ContaNome { get; set; } = "";
        public decimal FaturaTotal { get; set; }
        /// <summary>
        /// Vencimento is a string, not a DateTime, so its format is whatever the producer writes
        /// and it goes into JSON as that text.
        /// </summary>
        public string Vencimento { get; set; } = "";
    }

    public class GastosPorCategoriaDTO
    {
        /// <summary>
        /// DataInicio and DataFim are non-nullable, so they read DateTime.MinValue until assigned.
        /// </summary>
        public DateTime DataInicio { get; set; }
        public DateTime DataFim { get; set; }
        public decimal TotalGeral { get; set; }
        public List<CategoriaDetalhadaDTO> Categorias { get; set; } = new();
    }

    public class SubcategoriaDetalhadaDTO
    {
        public short SubcategoriaId { get; set; }
        public string SubcategoriaNome { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public decimal Percentual { get; set; }
    }

    public class EvolucaoMensalDTO
    {
        /// <summary>
        /// Wraps a single list, so an empty evolution serializes as an object holding an empty
        /// Meses array rather than as a bare array.
        /// </summary>
        public List<MesEvolucaoDTO> Meses { get; set; } = new();
    }

    public class PlanejadoRealizadoDTO
    {
        public int Ano { get; set; }
        public int Mes { get; set; }
        public decimal TotalPlanejado { get; set; }
        public decimal TotalRealizado { get; set; }
        /// <summary>
        /// Stored rather than derived from the two totals above; whoever fills the DTO must set it
        /// alongside them.
        /// </summary>
        public decimal DiferencaTotal { get; set; }
        public List<ComparativoPlanejamentoDTO> Comparativos { get; set; } = new();
    }

    public class ComparativoPlanejamentoDTO
    {
        public short CategoriaId { get; set; }
        public string CategoriaNome { get; set; } = string.Empty;
        /// <summary>
        /// SubcategoriaId and SubcategoriaNome are nullable and default to null, so a row can carry
        /// a category without any subcategory.
        /// </summary>
        public short? SubcategoriaId { get; set; }
        public string? SubcategoriaNome { get; set; }
        public decimal ValorPlanejado { get; set; }
        public decimal ValorRealizado { get; set; }
        public decimal Diferenca { get; set; }
        public decimal PercentualUsado { get; set; }
    }

    public class RelatorioCartoesDTO
    {
        public int Ano { get; set; }
        public int Mes { get; set; }
        public decimal TotalGeralGastos { get; set; }
        public decimal TotalFaturasEmAberto { get; set; }
        public decimal MediaMensal6Meses { get; set; }
        public decimal VariacaoGeralPercent { get; set; }
        public List<ResumoCartaoDTO> Cartoes { get; set; } = new();
        /// <summary>
        /// Defaults to "estavel", so a report whose trend is never assigned still carries that
        /// value rather than an empty string.
        /// </summary>
        public string TendenciaGeral { get; set; } = "estavel";
    }

    public class ResumoCartaoDTO
    {
        public short CartaoId { get; set; }
        public string CartaoNome { get; set; } = string.Empty;
        public decimal Limite { get; set; }
        public decimal TotalMes { get; set; }
        public decimal LimiteDisponivel { get; set; }
        public decimal PercentualUtilizado { get; set; }
        public decimal FaturaTotal { get; set; }
        public decimal FaturaPaga { get; set; }
        public decimal FaturaEmAberto { get; set; }
        public string StatusFatura { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so leaving it unset serializes null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? DataVencimento { get; set; }
        public string ContaPagamentoNome { get; set; } = string.Empty;
        public decimal MediaMensal { get; set; }
        public decimal VariacaoPercent { get; set; }
        public List<HistoricoMesCartaoDTO> Historico6Meses { get; set; } = new();
        /// <summary>
        /// Same "estavel" default as TendenciaGeral, applied per card.
        /// </summary>
        public string Tendencia { get; set; } = "estavel";
    }

    public class HistoricoMesCartaoDTO
    {
        public int Ano { get; set; }
        public int Mes { get; set; }
        /// <summary>
        /// MesNome is a free string next to the numeric Ano and Mes; nothing in this type keeps the
        /// three consistent.
        /// </summary>
        public string MesNome { get; set; } = string.Empty;
        public decimal TotalGastos { get; set; }
        public decimal TotalFatura { get; set; }
    }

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
        /// Data is a string rather than a DateTime, so each day's entry is serialized exactly as
        /// the producer formats it.
        /// </summary>
        public string Data { get; set; } = string.Empty;
        public decimal Entradas { get; set; }
        public decimal Saidas { get; set; }
        public decimal SaldoAcumulado { get; set; }
    }

    public class SaudeFinanceiraDTO
    {
        /// <summary>
        /// All score fields are decimal with default 0, and Classificacao and DicaPrincipal start
        /// empty, so an unfilled instance reads as zero scores with blank text.
        /// </summary>
        public decimal ScoreGeral { get; set; }
        public decimal ScoreBudget { get; set; }
        public decimal ScoreEmergencia { get; set; }
        public decimal ScoreDivida { get; set; }
        public decimal ScoreConsistencia { get; set; }
        public decimal ScoreDiversificacao { get; set; }
        public decimal ScoreMetas { get; set; }
        public string Classificacao { get; set; } = string.Empty;
        public string DicaPrincipal { get; set; } = string.Empty;
        public List<IndicadorSaudeDTO> Indicadores { get; set; } = new();
    }

    public class InsightsGastosDTO
    {
        public decimal MesAtualTotal { get; set; }
        public decimal MesAnteriorTotal { get; set; }
        /// <summary>
        /// VariacaoPercent is decimal here and in InsightCategoriaDTO, VariacaoCategoriaDTO and
        /// ResumoCartaoDTO, unlike the double percentages in TopCategoriaItem and
        /// RetentionAnalyticsDTO.
        /// </summary>
        public decimal VariacaoPercent { get; set; }
        public List<InsightCategoriaDTO> CategoriasMaisGastaram { get; set; } = new();
        public List<InsightCategoriaDTO> CategoriasMaisCresceram { get; set; } = new();
        public List<InsightCategoriaDTO> CategoriasMaisReduciram { get; set; } = new();
        public string InsightPrincipal { get; set; } = string.Empty;
    }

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

    public class ContasPagarReceberDTO
    {
        public decimal TotalPagar { get; set; }
        public decimal TotalReceber { get; set; }
        /// <summary>
        /// SaldoPendente is stored apart from TotalPagar and TotalReceber; the producer must set it
        /// together with them.
        /// </summary>
        public decimal SaldoPendente { get; set; }
        public List<ItemPendenciaDTO> ItensAtrasados { get; set; } = new();
        public List<ItemPendenciaDTO> ItensHoje { get; set; } = new();
        public List<ItemPendenciaDTO> ItensFuturos { get; set; } = new();
    }

    public class ComparativoMensalDTO
    {
        /// <summary>
        /// MesA and MesB are created eagerly, so both are non-null on a new instance; new() here
        /// needs ResumoMesDTO to have an accessible parameterless constructor.
        /// </summary>
        public ResumoMesDTO MesA { get; set; } = new();
        public ResumoMesDTO MesB { get; set; } = new();
        public decimal DiferencaEntradas { get; set; }
        public decimal DiferencaSaidas { get; set; }
        public decimal DiferencaResultado { get; set; }
        public List<VariacaoCategoriaDTO> CategoriasQueMaisSubiram { get; set; } = new();
        public List<VariacaoCategoriaDTO> CategoriasQueMaisDesceram { get; set; } = new();
    }

    public class VariacaoCategoriaDTO
    {
        public short CategoriaId { get; set; }
        public string CategoriaNome { get; set; } = string.Empty;
        public decimal ValorMesA { get; set; }
        public decimal ValorMesB { get; set; }
        public decimal Variacao { get; set; }
        public decimal VariacaoPercent { get; set; }
    }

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
        /// MesesParaConclusao and DataPrevistaConclusao default to null, so a goal can carry no
        /// estimate; the date is a string whose format is set by the producer.
        /// </summary>
        public int? MesesParaConclusao { get; set; }
        public string? DataPrevistaConclusao { get; set; }
    }

    public class FluxoEntreContasDTO
    {
        public decimal TotalTransferencias { get; set; }
        public int QuantidadeTransferencias { get; set; }
        public List<ResumoContaFluxoDTO> Contas { get; set; } = new();
    }

    public class ResumoContaFluxoDTO
    {
        public short ContaId { get; set; }
        public string ContaNome { get; set; } = string.Empty;
        public string ContaTipo { get; set; } = string.Empty;
        public decimal SaldoAtual { get; set; }
        public decimal TotalEntradas { get; set; }
        public decimal TotalSaidas { get; set; }
        /// <summary>
        /// FluxoLiquido is stored, not computed in this type from TotalEntradas and TotalSaidas.
        /// </summary>
        public decimal FluxoLiquido { get; set; }
        public decimal TransferenciasEnviadas { get; set; }
        public decimal TransferenciasRecebidas { get; set; }
    }

    public class ReportSummaryDTO
    {
        public decimal TotalReceitas { get; set; }
        public decimal TotalDespesas { get; set; }
        public decimal SaldoPeriodo { get; set; }
        public int QtdMovimentacoes { get; set; }
        public int QtdCategorias { get; set; }
        public int QtdContas { get; set; }
    }

    public class ReportMetadataDTO
    {
        public List<FieldMetadataDTO> AvailableFields { get; set; } = new();
        public List<OptionDTO> Contas { get; set; } = new();
        public List<OptionDTO> Categorias { get; set; } = new();
        public List<AggregationOptionDTO> Aggregations { get; set; } = new();
    }

    public class OptionDTO
    {
        public short Id { get; set; }
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// Tipo is optional; it defaults to null and holds a value only when the producer sets it.
        /// </summary>
        public string? Tipo { get; set; }
    }

    public class RetentionAnalyticsDTO
    {
        public double Retencao7d { get; set; }
        public double Retencao30d { get; set; }
        public double Retencao90d { get; set; }
        public double OnboardingCompletionRate { get; set; }
        public List<CohortRow> Cohorts { get; set; } = new();
        public List<InactiveUserItem> UsuariosInativos { get; set; } = new();
        /// <summary>
        /// Created with the root, so a new instance has a FeatureUsageStats object with all counts
        /// at zero until filled.
        /// </summary>
        public FeatureUsageStats FeatureUsage { get; set; } = new();
    }

    public class CohortRow
    {
        /// <summary>
        /// Two independent sets of fields share this row: MesCadastro, TotalUsuarios and
        /// RetencaoMensal, and the documented Cohort, Size and RetainedM0; nothing links them, so
        /// whichever set is not filled keeps its empty or zero defaults.
        /// </summary>
        public string MesCadastro { get; set; } = string.Empty;
        public int TotalUsuarios { get; set; }
        public List<double> RetencaoMensal { get; set; } = new();
        /// <summary>Mês de cadastro (yyyy-MM) na análise de retenção do admin.</summary>
        public string Cohort { get; set; } = string.Empty;
        public int Size { get; set; }
        /// <summary>Usuários do cohort com sessão no próprio mês de cadastro.</summary>
        public int RetainedM0 { get; set; }
    }

    public class FeatureUsageStats
    {
        public int ComContas { get; set; }
        public int ComMovimentacoes { get; set; }
        public int ComInvestimentos { get; set; }
        public int ComOpenFinance { get; set; }
        public int ComDespesasFixas { get; set; }
        public int ComPlanejamento { get; set; }
        /// <summary>
        /// TotalAtivos is stored alongside the Com* counts, not derived from them in this type.
        /// </summary>
        public int TotalAtivos { get; set; }
    }
}
