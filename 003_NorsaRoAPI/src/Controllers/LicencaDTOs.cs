/*
 * Carries license activation data: a start reply with a user code, verification links and timing,
 * or an error text, and a request holding a pasted key that may be null.
 */
namespace NorsaRo.API.Controllers;

public sealed class InicioAtivacaoDTO
{
    public string CodigoUsuario { get; set; } = "";
    public string UrlVerificacao { get; set; } = "";
    public string UrlVerificacaoCompleta { get; set; } = "";
    public int IntervaloSegundos { get; set; } = 5;
    public int ExpiraEmSegundos { get; set; } = 600;
    public string? Erro { get; set; }
}

public sealed class ColarChaveRequest
{
    public string? LicenseKey { get; set; }
}
