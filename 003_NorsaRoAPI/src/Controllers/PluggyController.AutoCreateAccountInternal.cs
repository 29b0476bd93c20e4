/*
 * Turns a Pluggy account mapping into a new local Conta for the user, checking quotas before
 * anything is written. The Pluggy type and subtype choose the conta type and default description.
 * Two quota passes follow: tier limits from PluggyLimitsConfig over contas linked by other
 * mappings, then fixed non-premium caps over all of the user's contas. A failed check returns
 * early with an error code and makes no database change. On success the conta is saved, the
 * mapping points at it, and the initial 90-day import runs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services;
using NorsaRo.API.Models;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// Returns a success flag, an error code (LIMIT_CC, LIMIT_BANK, ACCOUNT_LIMIT or CC_LIMIT,
        /// null on success), the created Conta, and the import count, which is 0 on every failure
        /// path.
        /// </summary>
        private async Task<(bool power, string? errorCode, Conta? createdConta, int importada90Dias)> AutoCreateAccountInternalAsync(
            NorsaRo.API.Models.PluggyAccountMapping mapping,
            short usuarioId,
            short bancoId,
            string bancoNome,
            bool isPremium,
            string accessType,
            PluggyLimitsConfig limits)
        {
            // 1️⃣ Map Pluggy account type → ContaTipo
            string contaTipo;
            string descricaoBase;

            // The CREDIT type wins over any subtype. Anything that is neither CREDIT nor
            // SAVINGS_ACCOUNT becomes "C".
            if (mapping.PluggyAccountType == "CREDIT")
            {
                contaTipo = "R"; // Cartão de crédito
                descricaoBase = "Cartão de Crédito";
            }
            else if (mapping.PluggyAccountSubtype == "SAVINGS_ACCOUNT")
            {
                contaTipo = "P"; // Poupança
                descricaoBase = "Poupança";
            }
            else
            {
                contaTipo = "C"; // Conta Corrente (default)
                descricaoBase = "Conta Corrente";
            }

            // 2️⃣ Check quota limits over accounts already linked to other Pluggy mappings (Bank = C/P, CC = R)
            bool isTrialOrFree = (accessType == "TRIAL" || accessType == "NONE");
            bool isCreditCard = contaTipo == "R";

            // Excluding the current mapping stops a conta it already points to from counting
            // against itself. Distinct counts a conta shared by two mappings once.
            var currentMappings = await _context.PluggyAccountMappings
                .Where(m => m.UsuarioId == usuarioId && m.ContaId.HasValue && m.ContaId > 0 && m.PluggyAccountMappingId != mapping.PluggyAccountMappingId)
                .Select(m => m.ContaId!.Value)
                .Distinct()
                .ToListAsync();

            // Only this user's non-deleted contas are counted, so a mapping that points at a
            // deleted conta frees its slot.
            var linkedContas = await _context.Conta
                .Where(c => currentMappings.Contains(c.ContaId) && c.UsuarioId == usuarioId && !c.IsDeleted)
                .Select(c => new { c.ContaId, Tipo = c.ContaTipo })
                .ToListAsync();

            // Trim absorbs padded type values. A null type counts as a bank account, since null !=
            // "R".
            int bankCount = linkedContas.Count(c => c.Tipo?.Trim() != "R");
            int ccCount = linkedContas.Count(c => c.Tipo?.Trim() == "R");
            // TRIAL and NONE use the free limits and every other access type uses the premium
            // ones, independently of isPremium.
            int bankLimit = isTrialOrFree ? limits.BankFree : limits.BankPremium;
            int ccLimit = isTrialOrFree ? limits.CcFree : limits.CcPremium;

            // A limit of 0 or less disables the cap. Example: CcFree = 1 with one linked "R" conta
            // gives 1 >= 1, so the result is LIMIT_CC.
            if (isCreditCard && ccLimit > 0 && ccCount >= ccLimit)
            {
                return (false, "LIMIT_CC", null, 0);
            }

            if (!isCreditCard && bankLimit > 0 && bankCount >= bankLimit)
            {
                return (false, "LIMIT_BANK", null, 0);
            }

            // 3️⃣ Check individual limits (2 contas, 1 CC for free-tier)
            if (!isPremium)
            {
                // Non-premium: max 2 contas (non-credit-card) + 1 credit card = 3 total
                int nonCCCount = await _context.Conta
                    .Where(c => c.UsuarioId == (int)usuarioId && !c.IsDeleted && c.ContaTipo != "R")
                    .CountAsync();

                // Unlike step 2, these counts cover every non-deleted conta of the user, manual
                // ones included, and compare ContaTipo without trimming.
                int ccOnlyCount = await _context.Conta
                    .Where(c => c.UsuarioId == (int)usuarioId && !c.IsDeleted && c.ContaTipo == "R")
                    .CountAsync();

                // Example: a non-premium user with one checking and one savings conta gets
                // ACCOUNT_LIMIT for a third non-card account, while a first card still passes.
                if (!isCreditCard && nonCCCount >= 2)
                {
                    return (false, "ACCOUNT_LIMIT", null, 0);
                }

                if (isCreditCard && ccOnlyCount >= 1)
                {
                    return (false, "CC_LIMIT", null, 0);
                }
            }

            // 4️⃣ Generate new ContaId (sequential per user)
            var maxContaId = await _context.Conta
                .Where(c => c.UsuarioId == (int)usuarioId)
                .MaxAsync(c => (short?)c.ContaId) ?? 0;
            // With no contas the nullable max is null, so the first ContaId is 1. Deleted contas
            // are included, so their ids are never reused.
            var newContaId = (short)(maxContaId + 1);

            // 5️⃣ Create the account
            var contaDes = !string.IsNullOrWhiteSpace(mapping.PluggyAccountName)
                ? mapping.PluggyAccountName
                : $"{descricaoBase}";

            // Cards start with an initial balance of 0 and a null current balance. Other types
            // take the Pluggy balance, using 0 as the initial balance when it is missing.
            var novaConta = new Conta
            {
                ContaId = newContaId,
                UsuarioId = usuarioId,
                ContaDes = contaDes!,
                ContaTipo = contaTipo,
                BancoId = bancoId,
                ContaSaldoInicial = isCreditCard ? 0 : (mapping.PluggyBalance ?? 0),
                ContaSaldoAtual = isCreditCard ? (decimal?)null : mapping.PluggyBalance,
                IsDeleted = false,
                ContaNum = mapping.PluggyAccountNumber,
                ContaPluggyId = mapping.PluggyAccountId,
                ContaPluggyUltimaAtualizacao = DateTimeHelper.Now,
                ContaPluggySts = 1,
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SyncId = Guid.NewGuid(),
            };

            // 6️⃣ For credit cards, populate CC-specific fields
            if (isCreditCard)
            {
                // Cartão final 4 dígitos (from account number if available)
                if (!string.IsNullOrEmpty(mapping.PluggyAccountNumber) && mapping.PluggyAccountNumber.Length >= 4)
                {
                    // Keeps the last four characters, so "000123456789" gives "6789". Empty or
                    // shorter numbers leave the field unset.
                    novaConta.ContaCartaoFinalnum = mapping.PluggyAccountNumber.Substring(mapping.PluggyAccountNumber.Length - 4);
                }

                // Fechamento (from balanceCloseDate) — aplica FaturaRules.SanitizarDiaDaFatura()
                // pra nao persistir 31 e quebrar fevereiro/abril nas 5 camadas de fallback (API/Web/WebIOS/Android/AndroidRoom)
                novaConta.ContaFechamentofatura = FaturaRules.SanitizarDiaDaFatura(mapping.PluggyBalanceCloseDate?.Day);

                // Vencimento (aplica o mesmo sanitizador)
                novaConta.ContaVencimentoFatura = FaturaRules.SanitizarDiaDaFatura(mapping.PluggyBalanceDueDate?.Day);
            }

            _context.Conta.Add(novaConta);
            mapping.ContaId = newContaId;
            mapping.AutoMatched = false;

            // Saving first means the conta exists in the database before ImportInitial90DaysAsync
            // runs against the mapping.
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "[PLUGGY] ✅ Auto-created account: ContaId={ContaId}, Type={Type}, Banco={Banco}, PluggyMapping={MappingId} for user {UserId}",
                newContaId, contaTipo, bancoNome, mapping.PluggyAccountMappingId, usuarioId);

            // Importa 90 dias iniciais (baseline)
            var importada = await ImportInitial90DaysAsync(mapping, usuarioId);

            // The fourth element is the count returned by ImportInitial90DaysAsync.
            return (true, null, novaConta, importada);
        }
    }
}
