using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public interface ICategoriaResolver
{
    /// <summary>Chave de uma categoria do arquivo: nome, subcategoria e tipo (E/S), normalizados.</summary>
    static string Chave(string? nome, string? subcategoria, string tipo) =>
        MigracaoParsers.Normalizar(nome) + "|" + MigracaoParsers.Normalizar(subcategoria) + "|" + tipo;

    Task<Dictionary<string, ResolucaoCategoria>> ResolverAsync(short usuarioId, IEnumerable<PlanoCategoriaDetectada> detectadas,
        PerfilImportacao? perfil = null, CancellationToken ct = default);
}
