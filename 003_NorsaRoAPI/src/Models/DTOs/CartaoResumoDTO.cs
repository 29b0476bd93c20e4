namespace NorsaRo.API.Models.DTOs;

/// <summary>
/// Resumo de um cartão de crédito para exibição na Visão Geral.
/// Consolida fatura atual, faturas pendentes e limite.
/// </summary>
public class CartaoResumoDTO
{
    /// <summary>
    /// Card owner data is relevant only when IsShared is true; for the owner's own card,
    /// OwnerUsuarioId stays 0 and OwnerNome stays null.
    /// </summary>
    public short ContaId { get; set; }
    public string Nome { get; set; } = string.Empty;
    /// <summary>
    /// Icon image sent inline as Base64 text.
    /// </summary>
    public string? IconeBase64 { get; set; }

    /// <summary>Mês/ano da fatura atual no formato AAAAMM (ex: 202605)</summary>
    public int MesAnoAtual { get; set; }

    /// <summary>Valor total da fatura atual</summary>
    public decimal ValorFaturaAtual { get; set; }

    /// <summary>Status da fatura atual: "Aberta" ou "Fechada"</summary>
    public string StatusFaturaAtual { get; set; } = string.Empty;

    /// <summary>Data prevista de vencimento da fatura atual</summary>
    public DateTime? DataVencimento { get; set; }

    /// <summary>Total em faturas futuras (ainda não faturadas)</summary>
    public decimal ValorFaturasFuturas { get; set; }

    /// <summary>Faturas pendentes de pagamento (mês atual em diante)</summary>
    public List<FaturaResumoDTO> FaturasPendentes { get; set; } = [];

    /// <summary>Faturas futuras ainda não faturadas (compras parceladas etc.)</summary>
    public List<FaturaResumoDTO> FaturasFuturas { get; set; } = [];

    /// <summary>
    /// Valor do limite do cartão comprometido.
    /// </summary>
    public decimal ValorCompromissoLimite { get; set; }

    /// <summary>True quando o cartão pertence a outro usuário e foi compartilhado com este usuário.</summary>
    public bool IsShared { get; set; }

    /// <summary>Dono do cartão quando IsShared = true.</summary>
    public short OwnerUsuarioId { get; set; }

    /// <summary>Nome do dono do cartão quando IsShared = true.</summary>
    public string? OwnerNome { get; set; }

    /// <summary>Role do usuário logado sobre o cartão: "OWNER", "EDITOR" ou "VIEWER".</summary>
    public string? Role { get; set; }
}

/// <summary>
/// Short view of one bill. MesAno is the AAAAMM integer and MesAnoFmt the same month formatted for
/// display; both must describe the same month.
/// </summary>
public class FaturaResumoDTO
{
    public int MesAno { get; set; }
    public string MesAnoFmt { get; set; } = string.Empty; // "2026-05" para display
    public decimal ValorTotal { get; set; }
    /// <summary>
    /// Payment fields stay null while the bill is unpaid.
    /// </summary>
    public string Status { get; set; } = "Aberta";        // "Aberta" | "Fechada"
    public DateTime? DataPagamento { get; set; }
    public decimal? ValorPago { get; set; }
    /// <summary>
    /// Marks the bill that matches MesAnoAtual on the parent card summary.
    /// </summary>
    public bool IsAtual { get; set; }
    public short ContaCartaoId { get; set; }
    public DateTime VencimentoPrevisto { get; set; }
    public bool Paga { get; set; }
}

/// <summary>
/// Detalhes completos de uma fatura, com lista de transações.
/// </summary>
public class FaturaDetalheDTO
{
    /// <summary>
    /// Full bill view; the payment fields are all null while the bill is unpaid, and filled
    /// together once it is paid.
    /// </summary>
    public short ContaId { get; set; }
    public string NomeCartao { get; set; } = string.Empty;

    /// <summary>Mês/ano da referência (202605 = maio de 2026)</summary>
    public int MesAno { get; set; }

    /// <summary>Valor total da fatura</summary>
    public decimal ValorTotal { get; set; }

    /// <summary>Status: "Aberta" ou "Fechada"</summary>
    public string Status { get; set; } = "Aberta";

    /// <summary>Data de pagamento (null se não pago)</summary>
    public DateTime? DataPagamento { get; set; }

    /// <summary>Valor pago (null se não pago)</summary>
    public decimal? ValorPago { get; set; }

    /// <summary>ID da conta de origem do pagamento (null se não pago)</summary>
    public short? ContaPagamentoId { get; set; }

    /// <summary>
    /// Name of the account that paid the bill, paired with ContaPagamentoId.
    /// </summary>
    public string? ContaPagamentoNome { get; set; }

    /// <summary>Transações da fatura</summary>
    public List<MovimentacaoResponseDTO> Transacoes { get; set; } = [];
}

/// <summary>
/// Payload para o usuário registrar o pagamento de uma fatura
/// (gera uma movimentação de débito na conta de origem, encerrando o ciclo
/// da fatura através da trigger TRG_PAGAR_FATURA_CARTAO no banco).
/// </summary>
public class PagarFaturaRequest
{
    /// <summary>
    /// MesAno uses the AAAAMM format. The payment is debited from ContaOrigemId, which is a
    /// different account from the card.
    /// </summary>
    public short ContaCartaoId { get; set; }
    public int MesAno { get; set; }
    public short ContaOrigemId { get; set; }
    public DateTime DataPagamento { get; set; }
    public decimal ValorPagamento { get; set; }
    public string? Obs { get; set; }

    /// <summary>
    /// Dono do cartão quando o cartão é compartilhado.
    /// </summary>
    public short OwnerUsuarioId { get; set; }
}
