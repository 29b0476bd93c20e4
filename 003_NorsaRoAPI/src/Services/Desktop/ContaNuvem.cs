namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Sessão da conta on-line ligada a um perfil local: quem é, de qual servidor veio e os tokens do vínculo.
/// </summary>
public sealed class ContaNuvem
{
    public short ContaUsuarioId { get; set; }
    public string Email { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Sobrenome { get; set; } = "";
    public Guid InstalacaoPerfilId { get; set; }
    public string OrigemNuvem { get; set; } = "";
    public DateTime VinculadoEm { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime TokenAtualizadoEm { get; set; }
    public string? AccessToken { get; set; }
    public DateTime? AccessTokenAte { get; set; }
    public bool Desvinculado { get; set; }
    public string? DesvinculadoMotivo { get; set; }
}
