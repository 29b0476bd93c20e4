namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Chamadas à Nuvem em nome do perfil local vinculado. Devolve null quando não há vínculo ou a
/// Nuvem não respondeu.
/// </summary>
public interface IContaNuvemClient
{
    Task<HttpResponseMessage?> GetAsync(short usuarioIdLocal, string rota, CancellationToken ct = default);
    Task<HttpResponseMessage?> PostAsync(short usuarioIdLocal, string rota, object? corpo, CancellationToken ct = default);
}
