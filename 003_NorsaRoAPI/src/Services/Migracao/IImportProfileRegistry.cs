/*
 * Contract for finding import profiles: list the active ones, fetch one by key, or detect one from
 * a file's extension and headers.
 */
namespace NorsaRo.API.Services.Migracao;

public interface IImportProfileRegistry
{
    Task<List<PerfilImportacao>> ListarAsync(CancellationToken ct = default);
    Task<PerfilImportacao?> ObterAsync(string? perfilKey, CancellationToken ct = default);
    /// <summary>Perfil cujos cabeçalhos-assinatura aparecem todos no arquivo.</summary>
    Task<PerfilImportacao?> DetectarAsync(string extensao, IReadOnlyCollection<string> cabecalhos, CancellationToken ct = default);
}
