namespace NorsaRo.Web.Controllers;

/// <summary>
/// Corpo da requisicao de emissao de PIX.
/// </summary>
public sealed class PixRequest
{
    /// <summary>
    /// Key the PIX charge is paid to.
    /// </summary>
    public string? Chave { get; set; }

    public decimal Valor { get; set; }

    /// <summary>Nome do beneficiário.</summary>
    public string? Nome { get; set; }

    public string? Cidade { get; set; }

    /// <summary>Identificador do pagamento.</summary>
    public string? Txid { get; set; }
}

/// <summary>Corpo da requisicao de registro de recebimento.</summary>
public sealed class RegistrarRecebimentoRequest
{
    /// <summary>
    /// Account the payment is recorded against.
    /// </summary>
    public short ContaId { get; set; }
}

/// <summary>Corpo da requisicao que salva a chave PIX.</summary>
public sealed class SalvarChavePixRequest
{
    public short ContaId { get; set; }

    public string? Chave { get; set; }
}

/// <summary>Corpo da requisicao de criacao de empréstimo.</summary>
public sealed class CriarEmprestimoRequest
{
    public string? Descricao { get; set; }

    /// <summary>
    /// Free text; the accepted values are decided by whoever reads this body.
    /// </summary>
    public string? Direcao { get; set; }

    public decimal ValorTotal { get; set; }

    /// <summary>
    /// Account the loan amount moves through.
    /// </summary>
    public short ContaRealId { get; set; }

    public DateTime Data { get; set; }

    /// <summary>
    /// Optional PIX key for settling the loan.
    /// </summary>
    public string? ChavePix { get; set; }

    /// <summary>E-mail do outro participante.</summary>
    public string? ConvidarEmail { get; set; }
}
