/*
 * Request and response shapes for the dashboard, command and receipt parsing, goal negotiation and
 * marketing campaigns. They are plain property bags; the only computed member is
 * OnboardingStateDTO.PassosConcluidos. DashboardSummaryDTO nests most of the dashboard types: meta
 * items, shared-account summaries, chart points, card invoices, planning items, onboarding state
 * and MovimentacaoResponseDTO lists. GoalNegotiationResultDTO and NegotiateGoalApplyDTO both carry
 * CutSuggestionDTO lists, and the result also offers ContaOpcaoDTO account choices. Collection
 * properties start as empty lists, so a freshly built object serializes them as [] rather than
 * null.
 */
namespace NorsaRo.API.Models.DTOs;

/// <summary>
/// Decimal totals default to 0 and every list starts empty, with Onboarding pre-built, so a summary
/// filled with no data serializes as zeros and empty arrays instead of nulls.
/// </summary>
public class DashboardSummaryDTO
{
    public decimal SaldoAtual { get; set; }
    public decimal ReceitasRealizadas { get; set; }
    public decimal DespesasRealizadas { get; set; }
    public decimal ReceitasPrevistas { get; set; }
    public decimal DespesasPrevistas { get; set; }
    public decimal ReceitasMes { get; set; }
    public decimal DespesasMes { get; set; }
    public decimal DespesasFixasProjetadas { get; set; }
    public bool IsFirstAccess { get; set; }
    public decimal PlanningBudget { get; set; }
    public decimal PlanningSpent { get; set; }
    public decimal InvestidoMes { get; set; }
    public decimal PatrimonioInvestido { get; set; }
    public decimal RendimentoMes { get; set; }
    public decimal DisponivelReal { get; set; }
    public int TotalMetasAtivas { get; set; }
    public decimal MetasValorAlvo { get; set; }
    public decimal MetasValorAtual { get; set; }
    /// <summary>
    /// TotalMetasAtivas, MetasValorAlvo and MetasValorAtual are stored separately from this list
    /// and are not computed from it, so they hold whatever the producer assigns.
    /// </summary>
    public List<DashboardMetaItemDTO> Metas { get; set; } = new();

    public List<ContaCompartilhadaResumoDTO> ContasCompartilhadas { get; set; } = new();
    public List<ChartDataPoint> FluxoCaixaSixMonths { get; set; } = new();
    public List<ChartDataPoint> DespesasPorCategoriaTop5 { get; set; } = new();
    /// <summary>
    /// These lists reuse MovimentacaoResponseDTO, the same item type as ArrastadoItens.
    /// </summary>
    public List<MovimentacaoResponseDTO> ProximasContas { get; set; } = new();
    public List<MovimentacaoResponseDTO> UltimasTransacoes { get; set; } = new();
    public List<FaturaCartaoDTO> FaturasAbertas { get; set; } = new();
    public OnboardingStateDTO Onboarding { get; set; } = new();
    public List<DashboardPlanItemDTO> PlanningItems { get; set; } = new();

    /// <summary>
    /// Ano and Mes are plain ints with no range check here; IsCurrentMonth and IsFutureMonth are
    /// independent flags that nothing in this type keeps mutually exclusive.
    /// </summary>
    public int Ano { get; set; }
    public int Mes { get; set; }
    public bool IsCurrentMonth { get; set; }
    public bool IsFutureMonth { get; set; }
    public decimal SaldoInicioPeriodo { get; set; }

    /// <summary>
    /// Held as an int, whereas FaturaCartaoDTO.MesAno is a string.
    /// </summary>
    public int HorizonteMaxMesAno { get; set; }

    public decimal ArrastadoDespesas { get; set; }
    public decimal ArrastadoReceitas { get; set; }
    /// <summary>
    /// ArrastadoQtd is a separate field, not ArrastadoItens.Count, so the two agree only if the
    /// producer sets both consistently.
    /// </summary>
    public int ArrastadoQtd { get; set; }
    public List<MovimentacaoResponseDTO> ArrastadoItens { get; set; } = new();
}

public class DashboardMetaItemDTO
{
    public int MetaId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public decimal ValorAlvo { get; set; }
    public decimal ValorAtual { get; set; }
    /// <summary>
    /// Percentual is stored rather than derived from ValorAtual and ValorAlvo, so no scale or range
    /// is enforced by this type.
    /// </summary>
    public decimal Percentual { get; set; }
}

public class ContaCompartilhadaResumoDTO
{
    public short ContaId { get; set; }
    public short OwnerUsuarioId { get; set; }
    public string? OwnerNome { get; set; }
    /// <summary>
    /// ContaDes and Role default to empty strings, not null, so an unset value serializes as an
    /// empty string.
    /// </summary>
    public string ContaDes { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public decimal SaldoAtual { get; set; }
    public decimal ReceitasMes { get; set; }
    public decimal DespesasMes { get; set; }
    public bool IncluirNosTotais { get; set; }
}

public class FaturaCartaoDTO
{
    public string CartaoNome { get; set; } = string.Empty;
    public string MesAno { get; set; } = string.Empty; // YYYYMM
    public decimal Valor { get; set; }
    public DateTime Vencimento { get; set; }
    /// <summary>
    /// ContaId is int here while ContaCompartilhadaResumoDTO.ContaId is short; copying from this
    /// field into a short needs an explicit cast, and values above 32767 will not fit.
    /// </summary>
    public int ContaId { get; set; }
    public bool IsShared { get; set; }
    public short OwnerUsuarioId { get; set; }
    public string? OwnerNome { get; set; }
}

public class ChartDataPoint
{
    public string Label { get; set; } = string.Empty;
    public decimal Value { get; set; }
    /// <summary>
    /// Value2 is optional in practice: a point that only sets Label and Value serializes Value2 as
    /// 0.
    /// </summary>
    public decimal Value2 { get; set; }
}

public class DashboardPlanItemDTO
{
    public int PlanejamentoId { get; set; }
    public string Descricao { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    public decimal Orcamento { get; set; }
    public decimal Gasto { get; set; }
    public decimal Percentual { get; set; }
}

public class OnboardingStateDTO
{
    public bool Visivel { get; set; }
    public bool TemImportacao { get; set; }
    public bool TemLancamento { get; set; }
    public bool TemSaldoConferido { get; set; }
    public bool TemConta { get; set; }
    /// <summary>
    /// Counts only three of the flags, so the result ranges from 0 to 3 and TemConta and Visivel
    /// never add to it. Example: TemImportacao true, TemLancamento false, TemSaldoConferido true
    /// gives 1 + 0 + 1 = 2. As a get-only property it is written out by System.Text.Json and
    /// ignored when reading JSON.
    /// </summary>
    public int PassosConcluidos => (TemImportacao ? 1 : 0) + (TemLancamento ? 1 : 0) + (TemSaldoConferido ? 1 : 0);
}

public class ExpenseCommandDTO
{
    /// <summary>
    /// IsExpenseCommand and IsTransferCommand are separate flags, both false by default.
    /// </summary>
    public bool IsExpenseCommand { get; set; }
    public decimal? Valor { get; set; }
    public string? Descricao { get; set; }
    /// <summary>
    /// Defaults to "S" when the object is built or when JSON omits the field.
    /// </summary>
    public string TipoMovimentacao { get; set; } = "S";
    public string? ContaNome { get; set; }
    public short? ContaId { get; set; }
    public string? CategoriaNome { get; set; }
    public short? CategoriaId { get; set; }
    public string? SubcategoriaNome { get; set; }
    public short? SubcategoriaId { get; set; }
    public DateTime? Data { get; set; }
    /// <summary>
    /// Parcelas is int? while the installment fields of CreateMovimentacaoDTO are short?, so a
    /// count above 32767 cannot be carried over unchanged.
    /// </summary>
    public int? Parcelas { get; set; }
    public string? Observacao { get; set; }
    public bool IsRecurring { get; set; }
    public string? FallbackMessage { get; set; }
    public string? RedirectUrl { get; set; }

    // Preenchidos quando o comando é uma transferência entre contas.
    public bool IsTransferCommand { get; set; }
    public string? ContaOrigemNome { get; set; }
    public short? ContaOrigemId { get; set; }
    public string? ContaDestinoNome { get; set; }
    public short? ContaDestinoId { get; set; }
}

public class ParseExpenseCommandRequestDTO
{
    public string Command { get; set; } = string.Empty;
    public string? Platform { get; set; }
}

public class ParseReceiptRequestDTO
{
    /// <summary>
    /// Holds the image as base64 text, which runs about four characters per three bytes; a 3 MB
    /// image becomes roughly 4 MB of string. It defaults to empty rather than null.
    /// </summary>
    public string ImagemBase64 { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public string? Observacao { get; set; }
    public string? Platform { get; set; }
}

public class FixedExpenseTemplateDTO
{
    [System.Text.Json.Serialization.JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public short UsuarioId { get; set; }
    public DateTime MovimentacaoData { get; set; }
    public string MovimentacaoDesc { get; set; } = string.Empty;
    public decimal MovimentacaoValor { get; set; }
    public DateTime? MovimentacaoDataFinalDespFixa { get; set; }
    public short? ContaId { get; set; }
    public short? OwnerUsuarioId { get; set; }
    public string? MovimentacaoConta { get; set; }
    public short? CategoriaId { get; set; }
    public string? MovimentacaoCategoria { get; set; }
    public short? SubcategoriaId { get; set; }
    public string? MovimentacaoSubcategoria { get; set; }
    public string? MovimentacaoObs { get; set; }
    /// <summary>
    /// ProximoVencimento is non-nullable, so an unset value is DateTime.MinValue rather than null.
    /// </summary>
    public DateTime ProximoVencimento { get; set; }
    public bool AtivaProximoMes { get; set; }
    public int OcorrenciasGeradas { get; set; }
    public bool TemPagamentoPendente { get; set; }

    /// <summary>
    /// IsTransferencia travels with ContaDestinoId and MovimentacaoContaDestino, which are nullable
    /// and stay null when unset.
    /// </summary>
    public bool IsTransferencia { get; set; }
    public short? ContaDestinoId { get; set; }
    public string? MovimentacaoContaDestino { get; set; }

    public string? MovimentacaoTag { get; set; }

    public bool IsShared { get; set; }
    public string? OwnerNome { get; set; }
}

public class GoalParseDTO
{
    public bool IsGoalQuestion { get; set; }
    public string? Nome { get; set; }
    public decimal? ValorAlvo { get; set; }
    public DateTime? DataMeta { get; set; }
    public string? FallbackMessage { get; set; }
}

public class CutSuggestionDTO
{
    public short CategoriaId { get; set; }
    public decimal GastoMedioMensal { get; set; }
    public decimal CorteSugerido { get; set; }
    public string CategoriaNome { get; set; } = "";
    /// <summary>
    /// Aceito starts true, so a suggestion counts as accepted unless a client sends false; JSON
    /// that omits the field keeps true.
    /// </summary>
    public bool Aceito { get; set; } = true;
}

/// <summary>Conta disponível para o aporte mensal da meta.</summary>
public class ContaOpcaoDTO
{
    public short ContaId { get; set; }
    public string Nome { get; set; } = "";
    public decimal Saldo { get; set; }
}

public class GoalNegotiationResultDTO
{
    public bool IsGoalQuestion { get; set; }

    public string Nome { get; set; } = "";
    public decimal ValorAlvo { get; set; }
    public decimal ValorAtual { get; set; }
    public DateTime DataMeta { get; set; }
    public int MesesRestantes { get; set; }

    /// <summary>
    /// AporteMensalNecessario, SobraMensalDisponivel, Gap and MetaViavelSemCortes are independent
    /// stored values; no relation between them is computed or checked in this type.
    /// </summary>
    public decimal AporteMensalNecessario { get; set; }
    public decimal SobraMensalDisponivel { get; set; }
    public decimal Gap { get; set; }
    public bool MetaViavelSemCortes { get; set; }

    public List<CutSuggestionDTO> Cortes { get; set; } = new();
    public decimal TotalCortesSugeridos { get; set; }

    // Contas que o usuario pode escolher para o aporte (origem = onde o dinheiro SAI; destino = onde ENTRA).
    public short? ContaOrigemSugerida { get; set; }
    public short? ContaDestinoSugerida { get; set; }
    public bool PrecisaContaInvestimento { get; set; }
    public List<ContaOpcaoDTO> ContasOrigem { get; set; } = new();
    public List<ContaOpcaoDTO> ContasDestino { get; set; } = new();

    public string Narrativa { get; set; } = "";

    /// <summary>
    /// InputTokens and OutputTokens default to 0 and ModelUsed to an empty string.
    /// </summary>
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public string ModelUsed { get; set; } = "";
}

public class NegotiateGoalRequestDTO
{
    public string Question { get; set; } = "";
    public string? Platform { get; set; }
}

public class NegotiateGoalApplyDTO
{
    public string Nome { get; set; } = "";
    public decimal ValorAlvo { get; set; }
    public DateTime DataMeta { get; set; }
    public decimal AporteMensal { get; set; }
    /// <summary>
    /// Unlike the nullable suggested accounts in GoalNegotiationResultDTO, these are non-nullable,
    /// so JSON that omits either arrives as 0.
    /// </summary>
    public short ContaOrigemId { get; set; }
    public short ContaDestinoId { get; set; }
    public List<CutSuggestionDTO> Cortes { get; set; } = new();
}

public class NegotiateGoalApplyResultDTO
{
    public int MetaId { get; set; }
    public bool TemplateCriado { get; set; }
    public int EnvelopesAjustados { get; set; }
    public string Mensagem { get; set; } = "";
}

public class MarketingEmailRequestDTO
{
    /// <summary>
    /// An omitted TemplateType takes the enum's zero value.
    /// </summary>
    public MarketingTemplateType TemplateType { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyContent { get; set; } = string.Empty;
    /// <summary>
    /// Recipients are listed as short user ids.
    /// </summary>
    public List<short> UserIds { get; set; } = new();
    public string? ActionUrl { get; set; }
    public string? ActionText { get; set; }
}

/// <summary>
/// Resumo de um segmento de marketing, com a contagem de destinatários.
/// `PushCount` é a contagem dos destinatários com push registrado.
/// </summary>
public class MarketingSegmentSummaryDTO
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public int Count { get; set; }
    public int PushCount { get; set; }
}

/// <summary>
/// Item da lista de um segmento.
/// </summary>
public class MarketingSegmentUserDTO
{
    public short UsuarioId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool IsPremium { get; set; }
    public bool HasPush { get; set; }
    /// <summary>
    /// Null when no activity date is set.
    /// </summary>
    public DateTime? LastActivity { get; set; }
}

/// <summary>
/// Envio de push para uma lista explícita de usuários.
/// </summary>
public class MarketingPushRequestDTO
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    public string? Action { get; set; }

    /// <summary>
    /// URL opcional que o mobile pode abrir ao tocar a notificacao.
    /// </summary>
    public string? ContentUrl { get; set; }

    public List<short> UserIds { get; set; } = new();
}

/// <summary>
/// Requisicao do dispatch unificado de campanha (email e, opcionalmente, push).
/// </summary>
public class MarketingDispatchRequestDTO
{
    public MarketingTemplateType TemplateType { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyContent { get; set; } = string.Empty;
    public List<short> UserIds { get; set; } = new();
    public string? ActionUrl { get; set; }
    public string? ActionText { get; set; }

    /// <summary>
    /// Key do segmento que originou o dispatch (ex: "premium").
    /// </summary>
    public string SegmentKey { get; set; } = string.Empty;

    /// <summary>
    /// Label legivel do segmento.
    /// </summary>
    public string SegmentLabel { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "email"; MarketingCampaignSummaryDTO lists email, push and both for its own
    /// Channel, but nothing here restricts the string.
    /// </summary>
    public string Channel { get; set; } = "email";

    /// <summary>
    /// Push: titulo da notificacao.
    /// </summary>
    public string? PushTitle { get; set; }

    /// <summary>
    /// Push: corpo da notificacao.
    /// </summary>
    public string? PushMessage { get; set; }

    public string? PushAction { get; set; }

    /// <summary>
    /// URL opcional que o mobile pode abrir ao tocar a notificacao.
    /// </summary>
    public string? PushContentUrl { get; set; }
}

public class MarketingCampaignSummaryDTO
{
    public int Id { get; set; }
    public string SegmentLabel { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty; // email, push, both
    public int RecipientCount { get; set; }
    /// <summary>
    /// PushRecipientCount is kept apart from RecipientCount, mirroring Count and PushCount in
    /// MarketingSegmentSummaryDTO.
    /// </summary>
    public int PushRecipientCount { get; set; }
    public string? EmailSubject { get; set; }
    public string? PushTitle { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool HasEmailStats { get; set; }
    public bool HasPushStats { get; set; }
}

public class MarketingAnalyticsDTO
{
    public int TotalCampaigns { get; set; }
    public int TotalRecipients { get; set; }
    public int EmailDelivered { get; set; }
    public int EmailClicked { get; set; }
    public int PushDelivered { get; set; }
    public int PushClicked { get; set; }
    /// <summary>
    /// EmailCtr and PushCtr are doubles while the counts are ints; their formula is not defined by
    /// this type.
    /// </summary>
    public double EmailCtr { get; set; }
    public double PushCtr { get; set; }
    public List<MarketingCampaignStatsDTO> Campaigns { get; set; } = new();
}

public class MarketingCampaignStatsDTO
{
    public int Id { get; set; }
    public string SegmentLabel { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public int RecipientCount { get; set; }
    public string? EmailSubject { get; set; }
    public string? PushTitle { get; set; }
    public DateTime CreatedAt { get; set; }
    public int EmailDelivered { get; set; }
    public int EmailFailed { get; set; }
    public int EmailClicked { get; set; }
    public int PushDelivered { get; set; }
    public int PushFailed { get; set; }
    public int PushClicked { get; set; }
}
