/*
 * Links a user's existing Pluggy account mapping to one of their internal accounts, or clears the
 * link when ContaId is zero or less, and never creates a new mapping. Before linking, it counts
 * the user's other mapped accounts by type and rejects the request when the plan's bank or card
 * limit is reached. It then copies the Pluggy balance onto non-card accounts, saves everything in
 * one call and imports the initial transaction history.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Mapeia uma conta Pluggy para uma conta interna e atualiza o registro de mapeamento
    /// </summary>
    [HttpPost("map-account")]
    public async Task<IActionResult> MapAccount([FromBody] PluggyMapAccountDTO request)
    {
        // A result of zero is treated as no authenticated user.
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        try
        {
            // Busca o mapeamento existente pela chave primária (autoincrement)
            var mapping = await _context.PluggyAccountMappings
                .FirstOrDefaultAsync(m => m.PluggyAccountMappingId == request.PluggyAccountMappingId
                                        && m.UsuarioId == usuarioId);

            // Filtering by both id and user makes another user's mapping return 404, just like a
            // missing one.
            if (mapping == null)
                return NotFound();

            var (hasAccess, plan, usage, max) = await CheckPluggyAccessAsync(usuarioId);
            var limits = await GetPluggyLimitsAsync();
            // Only plans other than TRIAL and NONE get the premium limits.
            var isUnlimitedPlan = plan == "TRIAL" || plan == "NONE";
            var isPremium        = !isUnlimitedPlan;

            // ✅ VALIDAÇÃO DE LIMITE POR TIPO: conta bancária vs cartão de crédito
            if (request.ContaId > 0)
            {
                var conta = await _context.Conta
                    .FirstOrDefaultAsync(c => c.ContaId == request.ContaId && c.UsuarioId == usuarioId && !c.IsDeleted);

                if (conta == null)
                    return NotFound("Conta não encontrada");

                var isCartaoCredito = conta.ContaTipo?.Trim() == "R";

                // The mapping being edited is excluded so that re-saving it does not count against
                // its own limit, and Distinct counts an account linked by several mappings once.
                var currentMappings = await _context.PluggyAccountMappings
                    .Where(m => m.UsuarioId == usuarioId
                             && m.ContaId.HasValue
                             && m.ContaId > 0
                             && m.PluggyAccountMappingId != request.PluggyAccountMappingId)
                    .Select(m => m.ContaId!.Value)
                    .Distinct()
                    .ToListAsync();

                // Deleted or foreign accounts drop out here, so their mappings never use up a
                // slot.
                var contasMapeadas = await _context.Conta
                    .Where(c => currentMappings.Contains(c.ContaId) && c.UsuarioId == usuarioId && !c.IsDeleted)
                    .Select(c => new { c.ContaId, c.ContaTipo })
                    .ToListAsync();

                // Any type other than "R", including null, counts as a bank account.
                var currentBankCount = contasMapeadas.Count(c => c.ContaTipo?.Trim() != "R");
                var currentCcCount   = contasMapeadas.Count(c => c.ContaTipo?.Trim() == "R");

                // A limit of zero or less disables that check in the conditions below.
                var maxBankAccounts = isPremium ? limits.BankPremium : limits.BankFree;
                var maxCcAccounts   = isPremium ? limits.CcPremium   : limits.CcFree;

                var planLabel = plan == "TRIAL" ? "teste" : (plan == "NONE" ? "plano gratuito" : "plano atual");
                var premiumNote = isUnlimitedPlan ? " Assinantes mapeiam sem esse limite." : "";

                // For example, on plan NONE with a card limit of 1 and one other mapped "R"
                // account, the count of 1 reaches the limit and LIMIT_CC is returned.
                if (isCartaoCredito && maxCcAccounts > 0 && currentCcCount >= maxCcAccounts)
                    return BadRequest(new { code = "LIMIT_CC", message = $"Seu {planLabel} permite mapear até {maxCcAccounts} cartão(ões) de crédito.{premiumNote}" });

                if (!isCartaoCredito && maxBankAccounts > 0 && currentBankCount >= maxBankAccounts)
                    return BadRequest(new { code = "LIMIT_BANK", message = $"Seu {planLabel} permite mapear até {maxBankAccounts} contas bancárias.{premiumNote}" });
            }

            // Atualiza o mapeamento existente (nunca cria novo)
            mapping.ContaId = request.ContaId;
            mapping.AutoMatched = false;

            // Atualiza saldo da conta mapeada
            if (request.ContaId > 0 && mapping.PluggyBalance.HasValue)
            {
                var contaParaSaldo = await _context.Conta
                    .FirstOrDefaultAsync(c => c.ContaId == request.ContaId && c.UsuarioId == usuarioId);
                // Accounts of type "R" keep their own balance and Pluggy fields.
                if (contaParaSaldo != null && contaParaSaldo.ContaTipo?.Trim() != "R")
                {
                    contaParaSaldo.ContaSaldoAtual = mapping.PluggyBalance!.Value;
                    contaParaSaldo.ContaPluggyId = mapping.PluggyAccountId;
                    contaParaSaldo.ContaPluggyUltimaAtualizacao = DateTimeHelper.Now;
                    contaParaSaldo.ContaPluggySts = 1;
                    contaParaSaldo.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    contaParaSaldo.SyncId = Guid.NewGuid();
                    _logger.LogInformation("[PLUGGY] 💰 Balance synced on mapping: Conta {ContaId} = {Balance:N2}", contaParaSaldo.ContaId, mapping.PluggyBalance.Value);
                }
            }

            // The mapping and any balance change are saved together before the import, so the
            // import runs against the stored link.
            await _context.SaveChangesAsync();

            // ✅ Importa os últimos 90 dias
            var transactionsImported = 0;
            // No import runs when the mapping is only being cleared.
            if (request.ContaId > 0)
            {
                transactionsImported = await ImportInitial90DaysAsync(mapping, usuarioId);
            }

            return Ok(new { success = true, transactionsImported });
        }
        catch (Exception ex)
        {
            // Any exception in the steps above, including from the import after the save, is
            // logged and returned as a generic 500.
            _logger.LogError(ex, "[PLUGGY] Error mapping account");
            return StatusCode(500, "Erro ao mapear conta");
        }
    }
}
