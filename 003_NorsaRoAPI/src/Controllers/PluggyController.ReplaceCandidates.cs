/*
 * For one of the caller's Pluggy account mappings, lists the caller's non-deleted accounts of the
 * same kind (cards for credit mappings, bank accounts otherwise) as candidates to replace. It
 * loads the mapping scoped to the user and reads the tier ceiling from entitlements. It then loads
 * the accounts, counts their movements in one grouped query and resolves bank names. Finally it
 * returns slot usage and candidates ranked by movement count.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// The int route constraint means a non-numeric id does not match this action at all.
    /// </summary>
    [HttpGet("replace-candidates/{mappingId:int}")]
    public async Task<ActionResult<PluggyReplaceCandidatesDTO>> GetReplaceCandidates(int mappingId)
    {
        var usuarioId = GetUsuarioId();
        // A zero user id is treated as no authenticated user.
        if (usuarioId == 0) return Unauthorized();

        var mapping = await _context.PluggyAccountMappings
            .FirstOrDefaultAsync(m => m.PluggyAccountMappingId == mappingId && m.UsuarioId == usuarioId);
        // Filtering by UsuarioId makes another user's mapping return 404 instead of its data.
        if (mapping == null) return NotFound();

        // Only the exact value "CREDIT" selects cards; any other type, including null, selects
        // bank accounts.
        var isCC = mapping.PluggyAccountType == "CREDIT";

        // Teto do tier para o tipo deste mapping (int.MaxValue = ilimitado).
        var ent = await _entitlements.GetAsync(usuarioId);
        var teto = isCC ? ent.CartoesMax : ent.ContasMax;
        var ilimitado = teto == int.MaxValue;

        // Contas ativas do usuário (não deletadas), por tipo:
        // CC->cartão (ContaTipo=="R"), resto->conta bancária.
        var contasBase = await _context.Conta
            .Where(c => c.UsuarioId == usuarioId
                && !c.IsDeleted
                && ((c.ContaTipo ?? "").Trim() == "R") == isCC)
            .Select(c => new {
                c.ContaId, c.ContaDes, c.ContaTipo, c.BancoId, c.ContaSaldoAtual, c.ContaPluggySts
            })
            .ToListAsync();

        // Cast to short? so Contains can be compared against the nullable Movimentacao.ContaId
        // inside the query.
        var contaIds = contasBase.Select(a => (short?)a.ContaId).ToList();

        // Contagem de movimentações por conta (ocupadas) — uma query agrupada.
        Dictionary<short, int> movsPorConta = contaIds.Count == 0
            ? new Dictionary<short, int>()
            : await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId != null && contaIds.Contains(m.ContaId))
                .GroupBy(m => m.ContaId!.Value)
                .Select(g => new { ContaId = g.Key, N = g.Count() })
                .ToDictionaryAsync(x => x.ContaId, x => x.N);

        // Banco (instituição) de cada conta — via BancoId.
        var bancoIds = contasBase
            .Where(a => a.BancoId > 0)
            .Select(a => a.BancoId)
            .Distinct()
            .ToList();
        // Both lookups skip the database when there are no ids; BancoId 0 or less is excluded, so
        // such accounts get a null BancoNome.
        Dictionary<short, string> bancoNomes = bancoIds.Count == 0
            ? new Dictionary<short, string>()
            : await _context.Bancos
                .Where(b => bancoIds.Contains(b.BancoId))
                .ToDictionaryAsync(b => b.BancoId, b => b.BancoNome);

        // JaMapeada is true only for a positive ContaId.
        var resultado = new PluggyReplaceCandidatesDTO
        {
            PluggyAccountMappingId = mapping.PluggyAccountMappingId,
            Nome = mapping.PluggyAccountName ?? (isCC ? "Cartão" : "Conta"),
            Final4 = UltimosQuatro(mapping.PluggyAccountNumber),
            Tipo = isCC ? "CARTAO" : "CONTA",
            JaMapeada = mapping.ContaId != null && mapping.ContaId > 0
        };

        // Limite de slots ocupados: há vaga se o tipo ainda está abaixo do teto.
        resultado.TemVaga = ilimitado || contasBase.Count < teto;
        // Teto 0 tells the client there is no limit; e.g. teto 3 with 3 accounts gives TemVaga
        // false and Usadas 3.
        resultado.Teto = ilimitado ? 0 : teto;
        resultado.Usadas = contasBase.Count;

        // Ranking: ordena por movimentações DESC.
        resultado.Candidatas = contasBase
            .OrderByDescending(a => movsPorConta.GetValueOrDefault(a.ContaId))
            .Select(a => new PluggyReplaceCandidateDTO {
                ContaId = a.ContaId,
                ContaDes = a.ContaDes,
                BancoNome = bancoNomes.TryGetValue(a.BancoId, out var bn) ? bn : null,
                SaldoAtual = a.ContaSaldoAtual ?? 0m,
                DeOpenFinance = a.ContaPluggySts != null,
                Movimentacoes = movsPorConta.GetValueOrDefault(a.ContaId)
            })
            .ToList();

        // Accounts with no movements count as 0, and ties keep the account query's order because
        // OrderByDescending is stable.
        return Ok(resultado);
    }
}
