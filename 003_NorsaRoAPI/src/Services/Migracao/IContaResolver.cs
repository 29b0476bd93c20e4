using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public interface IContaResolver
{
    /// <summary>Resolução por conta do arquivo, com a chave <see cref="MigracaoParsers.Normalizar"/> do nome.</summary>
    Task<Dictionary<string, ResolucaoConta>> ResolverAsync(short usuarioId, IEnumerable<PlanoContaDetectada> detectadas,
        CancellationToken ct = default);
}
