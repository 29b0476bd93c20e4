using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

/// <summary>
/// CU02 — DTO para intenção de compra. Parseia o texto do usuário em "quanto posso gastar?"
/// com contexto de conta alvo. Definido pela IA via Gemini.
/// </summary>
public class AffordCommandDTO
{
    /// <summary>true quando o prompt é uma pergunta de viabilidade (vs. criação de transação direta).</summary>
    public bool IsAffordQuestion { get; set; }
    public decimal? ValorTotal { get; set; }
    /// <summary>
    /// Defaults to 1 for a single payment up front; a value of 0 or less is not guarded here.
    /// </summary>
    public int Parcelas { get; set; } = 1;
    public string? Descricao { get; set; }
    public string? ContaNome { get; set; }
    public short? ContaId { get; set; }
    public bool IsCartao { get; set; }
    /// <summary>
    /// A null DataCompra, ValorTotal or ContaId can come with FallbackMessage when parsing failed.
    /// </summary>
    public DateTime? DataCompra { get; set; }
    /// <summary>Mensagem de fallback quando o parse falta campo crítico (valor/conta/data).</summary>
    public string? FallbackMessage { get; set; }
}

/// <summary>
/// Projeção mês a mês do saldo previsto antes e depois da compra.
/// </summary>
public class AffordMonthProjectionDTO
{
    public int Ano { get; set; }
    public int Mes { get; set; }
    public string MesLabel { get; set; } = ""; // ex.: "Jul/25"
    public decimal SaldoProjetadoBase { get; set; }
    public decimal SaldoProjetadoComCompra { get; set; }
    /// <summary>
    /// ImpactoNoMes is expected to equal SaldoProjetadoComCompra minus SaldoProjetadoBase for the
    /// same month.
    /// </summary>
    public decimal ImpactoNoMes { get; set; }
    public decimal FaturaCartaoBase { get; set; }
    public decimal FaturaCartaoComCompra { get; set; }
}

/// <summary>
/// Impacto da compra nas metas de poupança existentes — meses com aporte comprometido.
/// </summary>
public class AffordMetaImpactDTO
{
    public string MetaNome { get; set; } = "";
    public decimal AporteMensal { get; set; }
    /// <summary>True se antes da compra o usuário cumpria o aporte; falso se a compra compromete.</summary>
    public bool AporteComprometido { get; set; }
    /// <summary>Primeiro mês (mmm/yy) em que a compra compromete o aporte; null se não compromete.</summary>
    public string? MesComprometido { get; set; }
}

/// <summary>
/// DTO de resposta para a simulação de compra — retornado ao cliente.
/// </summary>
public class PurchaseSimulationResultDTO
{
    public AffordCommandDTO Compra { get; set; } = new();
    /// <summary>"pode" | "apertado" | "nao_pode"</summary>
    public string Verdict { get; set; } = "";
    public List<AffordMonthProjectionDTO> Projecao { get; set; } = [];
    /// <summary>Piores momentos (mês com menor saldo + vencimento da fatura no conta certa).</summary>
    public decimal PiorSaldo { get; set; }
    /// <summary>
    /// PiorMes pairs with PiorSaldo and is null when there is no projection.
    /// </summary>
    public string? PiorMes { get; set; }
    public List<AffordMetaImpactDTO> Metas { get; set; } = [];
    /// <summary>Narrativa em pt-BR gerada pelo Gemini.</summary>
    public string Narrativa { get; set; } = "";
    /// <summary>
    /// ModelUsed and the token counts record how the narrative was generated, for example to track
    /// cost.
    /// </summary>
    public string ModelUsed { get; set; } = "";
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
}

/// <summary>
/// Request para a simulação de compra — entrada do usuário em pt-BR.
/// </summary>
public class CanIAffordRequestDTO
{
    /// <summary>Ex.: "Posso gastar R$5000 no iPhone à vista?" / "Quanto dá pra gastar no iPhone?"</summary>
    public string Question { get; set; } = "";
    /// <summary>Plataforma de origem (app/web) — informativo, não afeta a simulação.</summary>
    public string? Platform { get; set; }
}

/// <summary>
/// Despesa fixa acelerada. DTO enxuto para cadastro rápido com defaults sensatos.
/// O POST /fixed-expenses wrappa este DTO em uma instância persistida.
/// </summary>
public class QuickFixedExpenseDTO
{
    public string Descricao { get; set; } = string.Empty;
    /// <summary>
    /// Day of the month the expense is due; the range is not checked in this DTO.
    /// </summary>
    public int DiaVencimento { get; set; }
    public decimal Valor { get; set; }
    public short ContaId { get; set; }
    public short OwnerUsuarioId { get; set; }
    public short CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    public DateTime? DataFinal { get; set; }
    public string? Observacao { get; set; }
}

/// <summary>
/// Batch de despesas fixas — envelope enviado pelo cliente Flutter após "+ Adicionar Despesa Padrão".
/// </summary>
public class BatchQuickFixedExpenseRequestDTO
{
    public List<QuickFixedExpenseDTO> Despesas { get; set; } = new();
}

/// <summary>
/// Resposta do batch — conta criadas e erros por item (para feedback granular no frontend).
/// </summary>
public class BatchQuickFixedExpenseResponseDTO
{
    public int TotalCriadas { get; set; }
    public int TotalErros { get; set; }
    public List<string> Erros { get; set; } = new();
    /// <summary>
    /// Decimal ids of the records created, in the same type as MovimentacaoId; their count should
    /// match TotalCriadas.
    /// </summary>
    public List<decimal> MovimentacaoIds { get; set; } = new();
}
