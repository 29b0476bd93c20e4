/*
 * Maps each account name found in an import to one of the user's accounts, keyed by the name's
 * MigracaoParsers.Normalizar form. The user's non-deleted accounts are loaded once and indexed by
 * normalized description. Each detected account is then settled in this order: an explicit ignore,
 * a user-chosen account that still belongs to the user, a normalized-name match, and otherwise
 * creation.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Casa as contas do arquivo com as do usuário: a escolha do plano ("existente"/"ignorar") vale
/// primeiro; depois o mesmo nome normalizado; o resto é conta a criar.
/// </summary>
public sealed class ContaResolver : IContaResolver
{
    private readonly AlvaVanContext _context;

    public ContaResolver(AlvaVanContext context)
    {
        _context = context;
    }

    public async Task<Dictionary<string, ResolucaoConta>> ResolverAsync(short usuarioId, IEnumerable<PlanoContaDetectada> detectadas,
        CancellationToken ct = default)
    {
        var resultado = new Dictionary<string, ResolucaoConta>(StringComparer.Ordinal);
        var lista = detectadas?.ToList() ?? new List<PlanoContaDetectada>();
        if (lista.Count == 0) return resultado;

        var contas = await _context.Conta.AsNoTracking()
            .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted)
            .Select(c => new { c.ContaId, c.ContaDes })
            .ToListAsync(ct);
        // When two accounts normalize to the same key, the first one in the query result wins. The
        // query sets no order.
        var porNome = contas
            .GroupBy(c => MigracaoParsers.Normalizar(c.ContaDes))
            .ToDictionary(g => g.Key, g => g.First().ContaId, StringComparer.Ordinal);

        foreach (var d in lista)
        {
            var chave = MigracaoParsers.Normalizar(d.Nome);
            // Names that normalize to empty are skipped, and for repeated names the first detected
            // entry decides.
            if (chave.Length == 0 || resultado.ContainsKey(chave)) continue;

            var r = new ResolucaoConta { NomeLegado = d.Nome, TipoSugerido = d.TipoSugerido };
            if (d.Acao == "ignorar")
                r.Origem = "ignorar";
            else if (d.Acao == "existente" && d.ContaId is { } escolhida && contas.Any(c => c.ContaId == escolhida))
            {
                r.ContaId = escolhida;
                r.Origem = "usuario";
            }
            else if (porNome.TryGetValue(chave, out var existente))
            {
                r.ContaId = existente;
                r.Origem = "exato";
            }
            else
                r.PrecisaCriar = true;

            resultado[chave] = r;
        }
        return resultado;
    }
}
