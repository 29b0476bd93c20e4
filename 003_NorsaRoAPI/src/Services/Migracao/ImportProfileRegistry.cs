/*
 * Reads import profiles from the MigracaoPerfis table and turns each row into a PerfilImportacao.
 * Montar deserializes the row's ConfigJson, or falls back to an empty profile. It then overwrites
 * the identity and display fields from the row's columns and re-keys MapaCategorias by normalized
 * name. ListarAsync returns active profiles ordered by Ordem, then Nome. DetectarAsync walks that
 * same order and returns the first profile whose every signature header is in the file, so Ordem
 * decides between two profiles that both match.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Migracao;

/// <summary>Catálogo de perfis de importação, lido da tabela MigracaoPerfil (ativos, pela Ordem).</summary>
public sealed class ImportProfileRegistry : IImportProfileRegistry
{
    /// <summary>
    /// Shared static options that let ConfigJson keys match properties regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly AlvaVanContext _context;
    private readonly ILogger<ImportProfileRegistry> _logger;

    public ImportProfileRegistry(AlvaVanContext context, ILogger<ImportProfileRegistry> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<List<PerfilImportacao>> ListarAsync(CancellationToken ct = default)
    {
        var linhas = await _context.MigracaoPerfis.AsNoTracking()
            .Where(p => p.Ativo)
            .OrderBy(p => p.Ordem).ThenBy(p => p.Nome)
            .ToListAsync(ct);
        return linhas.Select(Montar).ToList();
    }

    public async Task<PerfilImportacao?> ObterAsync(string? perfilKey, CancellationToken ct = default)
    {
        // A blank key returns null without querying.
        if (string.IsNullOrWhiteSpace(perfilKey)) return null;
        var linha = await _context.MigracaoPerfis.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PerfilKey == perfilKey && p.Ativo, ct);
        return linha == null ? null : Montar(linha);
    }

    public async Task<PerfilImportacao?> DetectarAsync(string extensao, IReadOnlyCollection<string> cabecalhos, CancellationToken ct = default)
    {
        // Headers are normalized and empty ones dropped. A file with no usable header matches no
        // profile.
        var presentes = cabecalhos.Select(MigracaoParsers.Normalizar).Where(c => c.Length > 0).ToHashSet(StringComparer.Ordinal);
        if (presentes.Count == 0) return null;

        foreach (var perfil in await ListarAsync(ct))
        {
            // A profile with no signature headers is never auto-detected, since All over an empty
            // list would match every file.
            if (perfil.Cabecalhos.Count == 0) continue;
            // An empty Extensoes list accepts any extension; otherwise the comparison ignores
            // case.
            if (perfil.Extensoes.Count > 0 && !perfil.Extensoes.Contains(extensao, StringComparer.OrdinalIgnoreCase)) continue;
            if (perfil.Cabecalhos.All(c => presentes.Contains(MigracaoParsers.Normalizar(c))))
                return perfil;
        }
        return null;
    }

    private PerfilImportacao Montar(MigracaoPerfil linha)
    {
        PerfilImportacao? perfil = null;
        if (!string.IsNullOrWhiteSpace(linha.ConfigJson))
        {
            // Invalid JSON is logged, and the profile is then built from the row's columns alone.
            try { perfil = JsonSerializer.Deserialize<PerfilImportacao>(linha.ConfigJson, JsonOpts); }
            catch (JsonException ex)
            {
                _logger.LogWarning("[MIGRACAO] ConfigJson inválido no perfil {Key}: {Erro}", linha.PerfilKey, ex.Message);
            }
        }
        perfil ??= new PerfilImportacao();
        // Row columns override whatever ConfigJson held for these fields.
        perfil.Id = linha.PerfilKey;
        perfil.Nome = linha.Nome;
        perfil.Descricao = linha.Descricao;
        perfil.Icone = linha.Icone;
        perfil.Ordem = linha.Ordem;
        perfil.Validado = linha.Validado;
        // Map keys are re-keyed to their normalized form, so lookups must use the
        // MigracaoParsers.Normalizar result of a category name.
        perfil.MapaCategorias = perfil.MapaCategorias
            .ToDictionary(kv => MigracaoParsers.Normalizar(kv.Key), kv => kv.Value, StringComparer.Ordinal);
        return perfil;
    }
}
