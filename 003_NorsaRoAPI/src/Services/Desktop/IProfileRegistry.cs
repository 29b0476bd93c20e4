/*
 * Tracks the local profiles of this install and which one is active; one Register overload also
 * records an install-profile id and account email.
 */
namespace NorsaRo.API.Services.Desktop;

/// <summary>Perfis locais deste instalado e qual deles está ativo.</summary>
public interface IProfileRegistry
{
    IReadOnlyList<ProfileEntry> List();
    short? ActiveId { get; }
    void Register(short usuarioId, string nome);
    void Register(short usuarioId, string nome, Guid? instalacaoPerfilId, string? contaEmail);
    void SetActive(short usuarioId);
    void Remove(short usuarioId);
    bool IsRegistered(short usuarioId);
    void TouchAccess(short usuarioId);
}
