using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Pagamento de fatura vindo do formulário; ValorPagamento chega como texto e é convertido no
/// controller (aceita vírgula ou ponto).
/// </summary>
public class PagarFaturaRequest
{
    public short ContaCartaoId { get; set; }
    public int MesAno { get; set; }
    public short ContaOrigemId { get; set; }
    public DateTime DataPagamento { get; set; }
    public string? ValorPagamento { get; set; }
    public string? Obs { get; set; }
    public short OwnerUsuarioId { get; set; }
}

/// <summary>
/// Conciliação de uma transação OFX como transferência entre duas contas.
/// </summary>
public class ReconcileAsTransferRequest
{
    public int OfxTransactionId { get; set; }
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public short ContaOrigemId { get; set; }
    public short ContaDestinoId { get; set; }
    public string? Description { get; set; }
    public string? Memo { get; set; }
    public int Installments { get; set; }
}

/// <summary>
/// Aporte num investimento (JSON da tela V2).
/// </summary>
public class AporteRequestDTO
{
    public int ContaOrigemId { get; set; }
    public int ContaDestinoId { get; set; }
    public decimal Valor { get; set; }
    public string? Descricao { get; set; }
    public string Data { get; set; } = "";
}

/// <summary>
/// Resgate de um investimento: sai o bruto, entra o líquido, com IR/IOF descontados.
/// </summary>
public class ResgateRequestDTO
{
    public int ContaOrigemId { get; set; }
    public int ContaDestinoId { get; set; }
    public decimal ValorBrutoSaida { get; set; }
    public decimal ValorLiquidoDeposito { get; set; }
    public decimal IRDesconto { get; set; }
    public decimal IOFDesconto { get; set; }
    public decimal RendimentoBruto { get; set; }
    public decimal ValorPrincipal { get; set; }
    public string Data { get; set; } = "";
    public string Descricao { get; set; } = "";
    public bool IsTotal { get; set; }
}
