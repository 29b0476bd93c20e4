/*
 * Two endpoints of the Pluggy controller work against the shared _context. GetMerchantInsights
 * loads the calling user's accepted transactions for one month and builds its summaries in memory.
 * AdminMapToConta links an existing account mapping to one of a user's Contas after checking that
 * their types match, and updates the Conta's Pluggy fields. It saves before it tries the initial
 * transaction import, then writes a usage log entry and sends an admin alert.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Security;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController
    {
        // GET api/Pluggy/MerchantInsights
        [HttpGet("MerchantInsights")]
        public async Task<IActionResult> GetMerchantInsights(int? ano, int? mes)
        {
            // A non-positive id means no usable user, so the request gets 401 before any query
            // runs.
            var usuarioId = GetUsuarioId();
            if (usuarioId <= 0) return Unauthorized();

            // Each parameter falls back to the current local date on its own. For example, mes=2
            // with no ano gives February of the current year. mes must be 1–12 for the DateTime
            // constructor.
            var year = ano ?? DateTime.Now.Year;
            var month = mes ?? DateTime.Now.Month;
            var startDate = new DateTime(year, month, 1);
            // endDate is the first day of the next month at midnight, because < endDate is used below.
            // For 03/2024 that is 01/04 00:00, so every time on 31/03 is included.
            var endDate = startDate.AddMonths(1);

            try
            {
                // The mapping is the only link to the owner, so rows without one are dropped. Only
                // ACCEPTED rows in the half-open month range are kept, and every aggregation below
                // runs over this in-memory list.
                var transactions = await _context.PluggyTransactions
                    .Include(t => t.PluggyAccountMapping)
                    .Where(t => t.PluggyAccountMapping != null
                        && t.PluggyAccountMapping.UsuarioId == usuarioId
                        && t.Status == "ACCEPTED"
                        && t.TransactionDate >= startDate
                        && t.TransactionDate < endDate)
                    .ToListAsync();

                // An empty month still returns the same list fields, but carries TotalAmount
                // instead of the TotalDebit and TotalCredit of the populated response.
                if (transactions.Count == 0)
                {
                    return Ok(new
                    {
                        Periodo = $"{startDate:MM/yyyy}",
                        TotalTransactions = 0,
                        TotalAmount = 0m,
                        TopMerchants = new List<object>(),
                        ByPaymentMethod = new List<object>(),
                        TopCounterparts = new List<object>()
                    });
                }

                // === Top Merchants (by CNPJ or MerchantName) ===
                var merchantTx = transactions.Where(t => !string.IsNullOrEmpty(t.MerchantName) || !string.IsNullOrEmpty(t.MerchantCnpj)).ToList();
                // The grouping key prefers the CNPJ, so one CNPJ under several names is a single
                // merchant. TotalAmount adds absolute values, while IsDebit looks at the signed
                // net. For example, -100 and +30 give TotalAmount 130 and IsDebit true. Only the
                // 15 largest merchants are kept.
                var merchants = merchantTx
                    .GroupBy(t => t.MerchantCnpj ?? t.MerchantName ?? "Desconhecido")
                    .Select(g =>
                    {
                        // Name, CNPJ and category come from the group's first transaction. The
                        // name falls back to ResolvedName when MerchantName is null.
                        var sample = g.First();
                        return new
                        {
                            Name = sample.MerchantName ?? sample.ResolvedName ?? "Desconhecido",
                            Cnpj = sample.MerchantCnpj,
                            Category = sample.MerchantCategory,
                            TotalAmount = g.Sum(t => Math.Abs(t.Amount)),
                            TransactionCount = g.Count(),
                            IsDebit = g.Sum(t => t.Amount) < 0
                        };
                    })
                    .OrderByDescending(m => m.TotalAmount)
                    .Take(15)
                    .ToList();

                // === By Payment Method ===
                var paymentMethods = transactions
                    .Where(t => !string.IsNullOrEmpty(t.PaymentMethod))
                    .GroupBy(t => t.PaymentMethod.ToUpper())
                    .Select(g => new
                    {
                        Method = g.Key,
                        TotalAmount = g.Sum(t => Math.Abs(t.Amount)),
                        Count = g.Count(),
                        Percentage = 0m // calculated after
                    })
                    .OrderByDescending(p => p.TotalAmount)
                    .ToList();

                // Percentages need the grand total of all groups, so they are filled in a second
                // pass. For example, PIX 300 out of 400 gives 75.0, rounded to one decimal. A zero
                // total yields 0 for every group instead of dividing by zero.
                var pmTotal = paymentMethods.Sum(p => p.TotalAmount);
                var paymentMethodsWithPct = paymentMethods.Select(p => new
                {
                    p.Method,
                    p.TotalAmount,
                    p.Count,
                    Percentage = pmTotal > 0 ? Math.Round(p.TotalAmount / pmTotal * 100, 1) : 0m
                }).ToList();

                // === Top Counterparts (PIX recipients/senders) ===
                var counterparts = transactions
                    .Where(t => !string.IsNullOrEmpty(t.CounterpartName)
                        && (string.IsNullOrEmpty(t.CounterpartDocType) || t.CounterpartDocType == "CPF"))
                    .GroupBy(t => t.CounterpartName)
                    .Select(g => new
                    {
                        Name = g.Key,
                        DocType = g.First().CounterpartDocType ?? "",
                        TotalSent = g.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount)),
                        TotalReceived = g.Where(t => t.Amount > 0).Sum(t => t.Amount),
                        Count = g.Count()
                    })
                    .OrderByDescending(c => c.TotalSent + c.TotalReceived)
                    .Take(10)
                    .ToList();

                // Zero-amount transactions count in TotalTransactions but in neither total. Debits
                // are reported as positive numbers.
                var totalDebit = transactions.Where(t => t.Amount < 0).Sum(t => Math.Abs(t.Amount));
                var totalCredit = transactions.Where(t => t.Amount > 0).Sum(t => t.Amount);

                // The merchant and counterpart lists are already capped at 15 and 10 entries. The
                // payment-method list is uncapped and ordered by amount.
                return Ok(new
                {
                    Periodo = $"{startDate:MM/yyyy}",
                    TotalTransactions = transactions.Count,
                    TotalDebit = totalDebit,
                    TotalCredit = totalCredit,
                    TopMerchants = merchants,
                    ByPaymentMethod = paymentMethodsWithPct,
                    TopCounterparts = counterparts
                });
            }
            catch (Exception ex)
            {
                // Any failure in the query or in the aggregation ends here and is logged with its
                // exception. The client only sees a generic 500 text.
                _logger.LogError(ex, "[PLUGGY] Error getting merchant insights");
                return StatusCode(500, "Erro ao buscar insights de merchants");
            }
        }

        /// <summary>
        /// ADMIN: Vincula um mapping PENDING a uma Conta existente do usuário. Não
        /// cria Conta nova (diferente de ConfirmMapping). Operacionaliza o workflow
        /// de "cirurgia manual" de forma assistida.
        /// </summary>
        [HttpPost("admin/users/{userId:int}/mappings/{mapId:int}/map-to-conta")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<ActionResult<NorsaRo.API.DTOs.AdminActionResultDTO>> AdminMapToConta(
            short userId, int mapId, [FromQuery] short contaId)
        {
            // The AdminOnly policy gates this action. The caller's own id is used only in the
            // usage log text.
            var adminId = GetUsuarioId();
            // contaId is read from the query string, so a missing value binds to 0 and is rejected
            // here.
            if (contaId <= 0)
                return BadRequest(new NorsaRo.API.DTOs.AdminActionResultDTO { Success = false, Detail = "contaId invalido" });

            // The mapping must belong to the user in the route, so a mapping id from another user
            // yields 404.
            var mapping = await _context.PluggyAccountMappings
                .FirstOrDefaultAsync(m => m.PluggyAccountMappingId == mapId && m.UsuarioId == userId);
            if (mapping == null)
                return NotFound(new NorsaRo.API.DTOs.AdminActionResultDTO { Success = false, Detail = "Mapping nao encontrado" });

            // The Conta must belong to the same user and must not be soft-deleted.
            var conta = await _context.Conta
                .FirstOrDefaultAsync(c => c.ContaId == contaId && c.UsuarioId == userId && !c.IsDeleted);
            if (conta == null)
                return NotFound(new NorsaRo.API.DTOs.AdminActionResultDTO { Success = false, Detail = "Conta nao encontrada ou deletada" });

            // Both sides are normalized before the table below. For example, SAVINGS_ACCOUNT can
            // go to "P", "C" or "CC", and CREDIT_CARD only to "R". An empty or unlisted subtype is
            // always incompatible.
            var contaTipo = (conta.ContaTipo ?? "").Trim().ToUpperInvariant();
            var subtype = (mapping.PluggyAccountSubtype ?? "").ToUpperInvariant();
            var compativel = subtype switch
            {
                "CREDIT_CARD" => contaTipo == "R",
                "CHECKING_ACCOUNT" => contaTipo == "C" || contaTipo == "CC",
                "SAVINGS_ACCOUNT" => contaTipo == "P" || contaTipo == "C" || contaTipo == "CC",
                _ => false
            };
            if (!compativel)
                return BadRequest(new NorsaRo.API.DTOs.AdminActionResultDTO { Success = false, Detail = "Tipos incompativeis: Pluggy " + subtype + " vs Conta " + contaTipo });

            // AutoMatched=false records that this link was set by hand.
            mapping.ContaId = conta.ContaId;
            mapping.AutoMatched = false;

            // A card Conta ("R") is linked without copying any balance. A non-card Conta takes the
            // balance and link only when PluggyBalance has a value; otherwise just UpdatedAt and
            // SyncId change.
            var isCartao = contaTipo == "R";
            if (!isCartao && mapping.PluggyBalance.HasValue)
            {
                conta.ContaSaldoAtual = mapping.PluggyBalance.Value;
                conta.ContaPluggyId = mapping.PluggyAccountId;
                conta.ContaPluggyUltimaAtualizacao = DateTimeHelper.Now;
                conta.ContaPluggySts = 1;
            }
            else if (isCartao)
            {
                conta.ContaPluggyId = mapping.PluggyAccountId;
                conta.ContaPluggyUltimaAtualizacao = DateTimeHelper.Now;
                conta.ContaPluggySts = 1;
            }
            // UpdatedAt is stored as Unix milliseconds. Each call assigns a fresh SyncId.
            conta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            conta.SyncId = Guid.NewGuid();

            // The link and the Conta changes are committed here, so a failed import below does not
            // undo them.
            await _context.SaveChangesAsync();

            var txImported = 0;
            try
            {
                // An import failure is only logged as a warning. txImported stays 0 and the
                // request still succeeds.
                txImported = await ImportInitial90DaysAsync(mapping, userId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[PLUGGY ADMIN] ImportInitial90Days failed for mapping {MapId}", mapId);
            }

            // The usage entry records the admin, mapping, Conta and import count. NotifyAsync is
            // called without await.
            await LogUsageAsync(userId, "ADMIN_SUPPORT_MAP_TO_CONTA", $"admin={adminId} mapping={mapId} conta={contaId} txImported={txImported}");
            _adminAlerts.NotifyAsync("Mapping -> Conta existente", GetAdminEmail(),
                $"userId={userId} mapping={mapId} -> ContaId={contaId} ({conta.ContaDes})", HttpContext);

            // Data repeats the Conta id, its description and the import count in machine-readable
            // form beside the Detail text.
            return Ok(new NorsaRo.API.DTOs.AdminActionResultDTO
            {
                Success = true,
                Detail = $"Mapping vinculado a Conta {conta.ContaDes} (id={contaId}). {txImported} transacoes importadas.",
                Data = new Dictionary<string, object>
                {
                    ["contaId"] = conta.ContaId,
                    ["contaDes"] = conta.ContaDes,
                    ["txImported"] = txImported
                }
            });
        }
    }
}
