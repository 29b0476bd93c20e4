using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public interface ICategoriaResolver
{
    /// <summary>
    /// Chave de uma categoria do arquivo: nome normalizado e tipo (E/S). A subcategoria não separa
    /// chaves, porque o plano lista as categorias só pelo nome (a planilha agrupa por
    /// CategoriaTexto, o QIF pelo nome inteiro); a linha com subcategoria cai na sua categoria.
    /// </summary>
    static string Chave(string? nome, string? subcategoria, string tipo) =>
        MigracaoParsers.Normalizar(nome) + "|" + tipo;

    Task<Dictionary<string, ResolucaoCategoria>> ResolverAsync(short usuarioId, IEnumerable<PlanoCategoriaDetectada> detectadas,
        PerfilImportacao? perfil = null, CancellationToken ct = default);
}
