/*
 * Request bodies for moving money between two accounts identified by short ids.
 * AporteResgateRequest carries a single Valor, while ResgateRequest carries several decimal
 * amounts, including IrDesconto and IofDesconto, plus an IsTotal flag.
 */
namespace NorsaRo.Web.Controllers;

public class AporteResgateRequest
{
    public short ContaOrigemId { get; set; }
    public short ContaDestinoId { get; set; }
    public decimal Valor { get; set; }
    public string? Descricao { get; set; }
    /// <summary>
    /// Data arrives as text and defaults to an empty string, never null.
    /// </summary>
    public string Data { get; set; } = "";
}

public class ResgateRequest
{
    public short ContaOrigemId { get; set; }
    public short ContaDestinoId { get; set; }
    public decimal ValorBrutoSaida { get; set; }
    public decimal ValorLiquidoDeposito { get; set; }
    public decimal IrDesconto { get; set; }
    public decimal IofDesconto { get; set; }
    public decimal RendimentoBruto { get; set; }
    public decimal ValorPrincipal { get; set; }
    public string? Descricao { get; set; }
    public bool IsTotal { get; set; }
    public string Data { get; set; } = "";
}
