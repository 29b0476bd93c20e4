/*
 * Serves the caller's accounts and credit cards over HTTP: a list and a detail view with derived
 * balances, create, update and archive with plan limits, balance calibration through the anchor
 * service, a Pix key, card invoice days and bulk deletion of an account's transactions. Every
 * action first takes the caller's id from the "UsuarioId" claim, and each lookup of an existing
 * account uses the pair (contaId, usuarioId), so other users' rows are never reached by id alone.
 * Balances follow one precedence: type "R" cards sum their unpaid invoice periods, accounts synced
 * with Pluggy use the stored bank balance, and the rest add cleared movements up to today to
 * ContaSaldoInicial. The list then appends accounts shared with the caller, computed from the
 * owner's data. A static SaldoAtualAsync lets services that hold only the database context reuse
 * the single-account rule.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user, and the controller token makes the base route
    /// api/Contas.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class ContasController : ControllerBase
    {
        /// <summary>
        /// The only dependency the balance helpers touch, because the static SaldoAtualAsync builds
        /// an instance with nothing but this context.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly Microsoft.Extensions.Logging.ILogger<ContasController> _logger;
        /// <summary>
        /// Enabled decides whether share counts are queried, and GetSharedWithMeAsync supplies the
        /// accounts other users share with the caller.
        /// </summary>
        private readonly NorsaRo.API.Services.SharedAccount.ISharedAccountResolver _sharedResolver;
        /// <summary>
        /// Supplies the plan ceilings ContasMax and CartoesMax, which are checked both on creation
        /// and on unarchiving.
        /// </summary>
        private readonly NorsaRo.API.Services.Conversao.IEntitlementService _entitlements;
        /// <summary>
        /// Re-anchors an account's balance on a date; both SyncBalance and ajustar-saldo go through
        /// it instead of posting correction movements.
        /// </summary>
        private readonly NorsaRo.API.Services.IBalanceAnchorService _anchor;

        /// <summary>
        /// The static SaldoAtualAsync passes null for the logger, resolver, entitlements and
        /// anchor, so any code reachable from the private SaldoAtualAsync must use only _context.
        /// </summary>
        public ContasController(AlvaVanContext context,
            Microsoft.Extensions.Logging.ILogger<ContasController> logger,
            NorsaRo.API.Services.SharedAccount.ISharedAccountResolver sharedResolver,
            NorsaRo.API.Services.Conversao.IEntitlementService entitlements,
            NorsaRo.API.Services.IBalanceAnchorService anchor)
        {
            _context = context;
            _logger = logger;
            _sharedResolver = sharedResolver;
            _entitlements = entitlements;
            _anchor = anchor;
        }

        /// <summary>
        /// Returns 0 when the claim is missing, is not numeric or does not fit in a short. Some
        /// actions reject 0 with 401, while others pass it into their queries as is.
        /// </summary>
        private short GetUsuarioId()
        {
            var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            return short.TryParse(claim?.Value, out short userId) ? userId : (short)0;
        }

        // GET: api/Contas
        [HttpGet]
        public async Task<ActionResult<IEnumerable<object>>> GetConta([FromQuery] bool activeOnly = false)
        {
            // Builds one projection per own account, in ContaId order, then appends the shared
            // accounts in the order the resolver returns them. Both kinds carry IsShared, OwnerId,
            // Role, SaldoAtual and SaldoSource, so clients can tell them apart and still show one
            // balance figure.
            var usuarioId = GetUsuarioId();

            // Calculate current balance for each account:
            // For CREDIT CARDS ("R"): Balance = -1 * (Open Bill + Accumulated Bills)
            // For BANK ACCOUNTS: Balance = bank balance when synced, otherwise Initial Balance + All cleared transactions

            // Step 1: Fetch relevant accounts and necessary transaction data
            var query = _context.Conta
                .Include(c => c.Banco)
                    .ThenInclude(b => b.BancoImportacaos.OrderBy(bi => bi.BancoImportacaoId))
                .Where(c => c.UsuarioId == usuarioId);

            // Only archived own accounts are dropped here; shared accounts whose owner archived
            // them are skipped later whatever this flag says.
            if (activeOnly)
            {
                query = query.Where(c => !c.IsDeleted);
            }

            // The ContaId ordering fixes the order of own accounts in the response.
            var roster = await query.OrderBy(c => c.ContaId).ToListAsync();

            // These ids form the IN list for the movement and share queries; with an empty roster
            // both queries simply match nothing.
            var contaIds = roster.Select(c => c.ContaId).ToList();
            // Movements dated after today are left out below, so scheduled future entries do not
            // move the current balance.
            var today = DateTimeHelper.Today;

            // Signed per-account sum of live, non-template movements dated today or earlier whose
            // position is "C" or "M". Accounts with no such movement get no key and count as 0
            // later. Example: initial 1000 with qualifying movements +200 and -50 gives 1150 at
            // the CALCULATED branch.
            var balances = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId
                    && !m.IsDeleted
                    && m.ContaId.HasValue && contaIds.Contains(m.ContaId.Value)
                    && m.MovimentacaoDespfixa != true  // Modelos de despesa fixa não entram no saldo
                    && m.MovimentacaoData <= today
                    && (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M"))
                .GroupBy(m => m.ContaId)
                .Select(g => new { ContaId = g.Key!.Value, SaldoMovimentos = g.Sum(m => m.MovimentacaoValor) })
                .ToDictionaryAsync(k => k.ContaId, v => v.SaldoMovimentos);

            // Trim means a padded "R " still counts as a card, and a null type is never a card.
            var creditCards = roster.Where(c => c.ContaTipo?.Trim() == "R").ToList();
            var creditCardBalances = new Dictionary<short, decimal>();
            var creditCardCommitments = new Dictionary<short, decimal>();

            // Each card runs its two helpers one after the other on the same context; a DbContext
            // does not allow concurrent queries, so these awaits must stay sequential.
            if (creditCards.Any())
            {
                foreach (var cc in creditCards)
                {
                    // Uses the same closing-day normalisation as the detail action and
                    // saldo-atual, so all three report the same card figures.
                    var fechamento = NorsaRo.API.Services.FaturaRules.NormalizarFechamento(cc.ContaFechamentofatura);

                    // The helper negates the sum of unpaid invoice movements. If purchases are
                    // stored as negative values, 300 owed comes back as 300 and SaldoAtual shows
                    // -300.
                    var saldoDevedor = await CalcularSaldoDevedorCartao(usuarioId, cc.ContaId, fechamento);

                    creditCardBalances[cc.ContaId] = saldoDevedor * -1;

                    // Covers only invoice months after the current one, so it never overlaps the
                    // debt computed just above.
                    var faturasFuturas = await CalcularFaturasFuturasCartao(usuarioId, cc.ContaId, fechamento);

                    // Example: 300 open or accumulated plus 450 in later invoices gives a
                    // SaldoLimite of 750.
                    creditCardCommitments[cc.ContaId] = saldoDevedor + faturasFuturas;
                }
            }

            // Pluggy data for credit card accounts (JOIN through PluggyAccountMapping)
            var ccPluggy = creditCards.Any()
                ? await _context.PluggyAccountMappings
                    .Where(p => p.UsuarioId == usuarioId
                        && p.PluggyAccountType == "CREDIT"
                        && p.ContaId != null
                        && creditCards.Select(c => c.ContaId).Contains(p.ContaId.Value))
                    .GroupBy(p => p.ContaId!.Value)
                    .Select(g => new CcPluggyAgg
                    {
                        ContaId = g.Key,
                        PluggyBalance = g.Sum(x => x.PluggyBalance),
                        PluggyBalanceUpdatedAt = g.Max(x => x.PluggyBalanceUpdatedAt),
                        PluggyCreditLimit = g.Sum(x => x.PluggyCreditLimit),
                        PluggyAvailableLimit = g.Sum(x => x.PluggyAvailableLimit),
                        PluggyMinimumPayment = g.Sum(x => x.PluggyMinimumPayment),
                        PluggyBalanceCloseDate = g.Min(x => x.PluggyBalanceCloseDate),
                        PluggyBalanceDueDate = g.Min(x => x.PluggyBalanceDueDate),
                    })
                    .ToListAsync()
                : new List<CcPluggyAgg>();
            // Keys are unique because the query grouped by ContaId. Several CREDIT mappings on one
            // card have their balances and limits summed, take the latest update time and the
            // earliest close and due dates.
            var ccPluggyDict = ccPluggy.ToDictionary(x => x.ContaId);

            // How many active shares each own account has.
            var sharedOutCounts = new Dictionary<short, int>();
            // When sharing is disabled or there are no own accounts, every ShareOutCount stays 0.
            if (_sharedResolver.Enabled && contaIds.Count > 0)
            {
                sharedOutCounts = await _context.ContaCompartilhamentos
                    .Where(g => g.OwnerUsuarioId == usuarioId && !g.IsDeleted && contaIds.Contains(g.ContaId))
                    .GroupBy(g => g.ContaId)
                    .Select(g => new { ContaId = g.Key, N = g.Count() })
                    .ToDictionaryAsync(k => k.ContaId, v => v.N);
            }

            // Precedence is card first, then bank sync, then the calculated sum, so a card linked
            // to Pluggy still reports its invoice-based balance.
            var ownProjected = roster.Select(c =>
            {
                decimal saldo;
                string saldoSource;
                if (c.ContaTipo?.Trim() == "R")
                {
                    // Cards were picked from the roster with the same trimmed test, so each one
                    // has an entry here; the 0 fallback only guards the lookup.
                    saldo = creditCardBalances.ContainsKey(c.ContaId) ? creditCardBalances[c.ContaId] : 0M;
                    saldoSource = "INVOICE";
                }
                else if (c.ContaPluggySts >= 1 && c.ContaSaldoAtual.HasValue)
                {
                    // Taken only when the Pluggy status is 1 or more and a bank balance is
                    // actually stored; a synced account without a value falls through to the
                    // calculated branch.
                    saldo = c.ContaSaldoAtual.Value;  // Valor exato do banco
                    saldoSource = "PLUGGY";
                }
                else
                {
                    // An account with no qualifying movements is absent from balances and reports
                    // just its initial value.
                    saldo = c.ContaSaldoInicial + (balances.ContainsKey(c.ContaId) ? balances[c.ContaId] : 0M);  // Fallback: Inicial + SUM()
                    saldoSource = "CALCULATED";
                }

                // pluggy stays null for non-card accounts and for cards without a CREDIT mapping,
                // which makes every Cc field in the projection null.
                ccPluggyDict.TryGetValue(c.ContaId, out var pluggy);

                // Banco also carries BancoImportacaos, ordered by id through the filtered include
                // in the roster query.
                return new
                {
                    UsuarioId = c.UsuarioId,
                    IsShared = false,
                    OwnerId = c.UsuarioId,
                    OwnerNome = (string?)null,
                    Role = "Owner",
                    ShareOutCount = sharedOutCounts.ContainsKey(c.ContaId) ? sharedOutCounts[c.ContaId] : 0,
                    c.ContaId,
                    c.ContaDes,
                    c.ContaTipo,
                    c.ContaSaldoInicial,
                    IsActive = !c.IsDeleted,
                    c.IsDeleted,
                    c.BancoId,
                    c.ContaVencimentoFatura,
                    c.ContaFechamentofatura,
                    c.ContaAg,
                    c.ContaNum,
                    c.ContaCartaoFinalnum,
                    c.ContaLimite,
                    c.ContaChavePix,
                    Banco = c.Banco != null ? new
                    {
                        c.Banco.BancoId,
                        c.Banco.BancoNome,
                        c.Banco.LogoUrl,
                        c.Banco.BancoIcone,
                        c.Banco.BancoIconeGxi,
                        c.Banco.BancoStatus,
                        c.Banco.BancoPadrao,
                        c.Banco.BancoRanking,
                        c.Banco.BancoPluggyHabilitado,
                        c.Banco.BancoImportacaoTipo,
                        c.Banco.BancoImportacaos
                    } : null,
                    nomeDoBanco = c.Banco?.BancoNome,
                    logoUrl = c.Banco?.LogoUrl,
                    SaldoAtual = saldo,
                    SaldoSource = saldoSource,
                    // Cartões: fatura acumulada + em aberto MAIS as faturas futuras
                    SaldoLimite = creditCardCommitments.ContainsKey(c.ContaId) ? creditCardCommitments[c.ContaId] : (decimal?)null,
                    c.ContaPluggyId,
                    c.ContaPluggySts,
                    BalanceUpdatedAt = pluggy?.PluggyBalanceUpdatedAt ?? c.ContaPluggyUltimaAtualizacao,
                    CcPluggyBalance = pluggy?.PluggyBalance,
                    CcPluggyCreditLimit = pluggy?.PluggyCreditLimit,
                    CcPluggyAvailableLimit = pluggy?.PluggyAvailableLimit,
                    CcPluggyMinimumPayment = pluggy?.PluggyMinimumPayment,
                    CcPluggyCloseDate = pluggy?.PluggyBalanceCloseDate?.ToDateTime(TimeOnly.MinValue),
                    CcPluggyDueDate = pluggy?.PluggyBalanceDueDate?.ToDateTime(TimeOnly.MinValue)
                };
            }).ToList<object>();

            // Contas de outras pessoas compartilhadas COMIGO: saldo calculado a partir dos dados do dono.
            var sharedWithMe = await _sharedResolver.GetSharedWithMeAsync(usuarioId);
            // Each shared account issues its own queries, keyed by the owner's id, since the
            // caller owns none of these rows.
            foreach (var sa in sharedWithMe)
            {
                // Loading by both ContaId and OwnerUsuarioId keeps the lookup on the owner's row
                // and not on a same-numbered account of the caller.
                var c = await _context.Conta
                    .Include(x => x.Banco)
                        .ThenInclude(b => b.BancoImportacaos)
                    .FirstOrDefaultAsync(x => x.ContaId == sa.ContaId && x.UsuarioId == sa.OwnerUsuarioId);
                // Missing or archived owner accounts are skipped here whatever activeOnly says.
                if (c == null || c.IsDeleted) continue;

                decimal saldo;
                string saldoSource;
                decimal? saldoLimite = null;
                // The card helpers run with the owner's id, so the caller sees exactly the owner's
                // invoice figures.
                if (c.ContaTipo?.Trim() == "R")
                {
                    // Cartões: mesma conta da fatura das próprias (acumulada + em aberto, mais as futuras).
                    var cardFechamento = NorsaRo.API.Services.FaturaRules.NormalizarFechamento(c.ContaFechamentofatura);
                    // Same sign convention as own cards: the debt comes back positive and is shown
                    // negated.
                    var cardLedger = await CalcularSaldoDevedorCartao(sa.OwnerUsuarioId, c.ContaId, cardFechamento);
                    saldo = cardLedger * -1;
                    saldoSource = "INVOICE";
                    var cardFuturas = await CalcularFaturasFuturasCartao(sa.OwnerUsuarioId, c.ContaId, cardFechamento);
                    // Debt plus future invoices, matching SaldoLimite for own cards.
                    saldoLimite = cardLedger + cardFuturas;
                }
                else
                {
                    // Saldo sincronizado com o banco tem prioridade.
                    if (c.ContaPluggySts >= 1 && c.ContaSaldoAtual.HasValue)
                    {
                        saldo = c.ContaSaldoAtual.Value;
                        saldoSource = "PLUGGY";
                    }
                    else
                    {
                        // Same filter as the batched balance query but for one account of the
                        // owner. SumAsync over a nullable value gives null when no row matches,
                        // which the next line turns into 0.
                        var calc = await _context.Movimentacaos.Where(m => m.UsuarioId == sa.OwnerUsuarioId
                            && !m.IsDeleted && m.ContaId == c.ContaId
                            && m.MovimentacaoDespfixa != true  // Modelos de despesa fixa não entram no saldo
                            && m.MovimentacaoData <= today
                            && (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M"))
                            .SumAsync(m => (decimal?)m.MovimentacaoValor);
                        saldo = c.ContaSaldoInicial + (calc ?? 0M);
                        saldoSource = "CALCULATED";
                    }
                }

                // Conta de despesa (E): saldo com sinal invertido.
                var ehDespesa = c.ContaTipo?.Trim() == "E";
                // Applies to synced and calculated balances alike. Example: a computed 500 becomes
                // -500, and ContaSaldoInicial is negated in the projection too, so both figures
                // keep the same sign.
                if (ehDespesa) saldo = -saldo;

                // Shared entries expose no Pluggy card aggregates, and they hide the Pix key
                // unless the account is of type "E".
                ownProjected.Add(new
                {
                    UsuarioId = c.UsuarioId,
                    IsShared = true,
                    OwnerId = sa.OwnerUsuarioId,
                    OwnerNome = sa.OwnerNome,
                    Role = sa.Role.ToString(),
                    c.ContaId,
                    c.ContaDes,
                    c.ContaTipo,
                    ContaChavePix = ehDespesa ? c.ContaChavePix : null,
                    ContaSaldoInicial = ehDespesa ? -c.ContaSaldoInicial : c.ContaSaldoInicial,
                    IsActive = !c.IsDeleted,
                    c.IsDeleted,
                    c.BancoId,
                    c.ContaVencimentoFatura,
                    c.ContaFechamentofatura,
                    c.ContaAg,
                    c.ContaNum,
                    c.ContaCartaoFinalnum,
                    c.ContaLimite,
                    Banco = c.Banco != null ? new
                    {
                        c.Banco.BancoId,
                        c.Banco.BancoNome,
                        c.Banco.LogoUrl,
                        c.Banco.BancoIcone,
                        c.Banco.BancoIconeGxi,
                        c.Banco.BancoStatus,
                        c.Banco.BancoPadrao,
                        c.Banco.BancoRanking,
                        c.Banco.BancoPluggyHabilitado,
                        c.Banco.BancoImportacaoTipo,
                        c.Banco.BancoImportacaos
                    } : null,
                    nomeDoBanco = c.Banco?.BancoNome,
                    logoUrl = c.Banco?.LogoUrl,
                    SaldoAtual = saldo,
                    SaldoSource = saldoSource,
                    SaldoLimite = saldoLimite,
                    BalanceUpdatedAt = c.ContaPluggyUltimaAtualizacao,
                    CcPluggyBalance = (decimal?)null,
                    CcPluggyCreditLimit = (decimal?)null,
                    CcPluggyAvailableLimit = (decimal?)null,
                    CcPluggyMinimumPayment = (decimal?)null,
                    CcPluggyCloseDate = (DateTime?)null,
                    CcPluggyDueDate = (DateTime?)null
                });
            }

            // Own and shared entries come back in one flat list with no paging.
            return Ok(ownProjected);
        }

        // GET: api/Contas/5
        [HttpGet("{contaId}")]
        public async Task<ActionResult<object>> GetConta(short contaId)
        {
            // An id of 0 is not rejected here; the lookup then only finds rows stored under user
            // 0.
            var usuarioId = GetUsuarioId();

            // FindAsync takes the key values in the order (ContaId, UsuarioId), the same order
            // every lookup here uses. Archived accounts are still found and returned by this
            // action.
            var conta = await _context.Conta.FindAsync(contaId, usuarioId);

            if (conta == null)
            {
                return NotFound();
            }

            decimal? ccPluggyBalance = null;
            decimal? ccPluggyCreditLimit = null;
            decimal? ccPluggyAvailableLimit = null;

            // Uses the same mapping filters as the list, so the summed limit, available limit and
            // balance agree with the list view.
            if (conta.ContaTipo?.Trim() == "R")
            {
                // Para cartoes: Agrega dados Pluggy do mapeamento de contas (mesma fonte da lista)
                var pluggyAgg = await _context.PluggyAccountMappings
                    .Where(p => p.UsuarioId == usuarioId
                        && p.PluggyAccountType == "CREDIT"
                        && p.ContaId != null
                        && p.ContaId == contaId)
                    .GroupBy(p => p.ContaId!.Value)
                    .Select(g => new
                    {
                        Limit = g.Sum(x => x.PluggyCreditLimit),
                        Avail = g.Sum(x => x.PluggyAvailableLimit),
                        Bal = g.Sum(x => x.PluggyBalance),
                    })
                    .FirstOrDefaultAsync();

                // Without a mapping the three card fields stay null in the response.
                if (pluggyAgg != null)
                {
                    ccPluggyCreditLimit = pluggyAgg.Limit;
                    ccPluggyAvailableLimit = pluggyAgg.Avail;
                    ccPluggyBalance = pluggyAgg.Bal;
                }
            }

            // Cartões: fatura acumulada + em aberto MAIS as faturas futuras (mesma soma da lista)
            decimal? saldoLimite = null;
            // Only SaldoLimite is derived here; the response carries the stored ContaSaldoAtual
            // and not the invoice-based balance the list shows.
            if (conta.ContaTipo?.Trim() == "R")
            {
                // Normaliza fechamento (0/NULL -> 10) para o cálculo bater com o da lista
                int fechamento = NorsaRo.API.Services.FaturaRules.NormalizarFechamento(conta.ContaFechamentofatura);

                var saldoDevedor = await CalcularSaldoDevedorCartao(usuarioId, contaId, fechamento);
                var faturasFuturas = await CalcularFaturasFuturasCartao(usuarioId, contaId, fechamento);
                saldoLimite = saldoDevedor + faturasFuturas;
            }

            // Returns more columns than the list, including the investment fields, SyncId and
            // UpdatedAt.
            return Ok(new
            {
                conta.ContaId,
                conta.UsuarioId,
                conta.ContaDes,
                conta.ContaTipo,
                conta.ContaSaldoInicial,
                IsActive = !conta.IsDeleted,
                conta.IsDeleted,
                conta.BancoId,
                conta.ContaVencimentoFatura,
                conta.ContaFechamentofatura,
                conta.ContaAg,
                conta.ContaNum,
                conta.ContaCartaoFinalnum,
                conta.ContaLimite,
                conta.ContaPluggyId,
                conta.ContaPluggyUltimaAtualizacao,
                conta.ContaPluggySts,
                conta.ContaFaturaAtual,
                conta.ContaSaldoAtual,
                conta.ContaPluggyItemId,
                conta.ContaSenhadesbloqueioExtrato,
                conta.ContaChavePix,
                conta.InvestimentoIndexador,
                conta.InvestimentoTaxaPct,
                conta.InvestimentoTaxaPre,
                conta.InvestimentoProduto,
                conta.InvestimentoIsentoIR,
                conta.InvestimentoLiquidez,
                conta.InvestimentoVencimento,
                conta.InvestimentoDataInicio,
                conta.SyncId,
                conta.UpdatedAt,
                // Credit card specific fields (from PluggyAccountMapping)
                CcPluggyCreditLimit = ccPluggyCreditLimit,
                CcPluggyAvailableLimit = ccPluggyAvailableLimit,
                CcPluggyBalance = ccPluggyBalance,
                SaldoLimite = saldoLimite
            });
        }

        // PUT: api/Contas/5
        [HttpPut("{contaId}")]
        [Consumes("application/json")]
        public async Task<IActionResult> PutConta(short contaId, [FromBody] Conta conta)
        {
            // The caller's id comes from the token, and the body is matched to it only through the
            // lookup below.
            short usuarioId = GetUsuarioId();

            // Remove navigation properties from model validation
            // These are not submitted and not needed for updates
            if (ModelState.ContainsKey("Banco"))
                ModelState.Remove("Banco");
            if (ModelState.ContainsKey("Usuario"))
                ModelState.Remove("Usuario");
            // Both bare and "conta."-prefixed keys are removed, because the key prefix depends on
            // how binding named the parameter.
            if (ModelState.ContainsKey("conta.Banco"))
                ModelState.Remove("conta.Banco");
            if (ModelState.ContainsKey("conta.Usuario"))
                ModelState.Remove("conta.Usuario");

            // The START and SUCCESS markers bracket each request in the log.
            _logger.LogInformation("[PUT CONTA] ========== START ==========");
            _logger.LogInformation($"[PUT CONTA] Received request - UsuarioId: {usuarioId}, ContaId: {contaId}");
            _logger.LogInformation($"[PUT CONTA] Conta object - ContaId: {conta.ContaId}, ContaDes: {conta.ContaDes}, ContaTipo: {conta.ContaTipo}");
            _logger.LogInformation($"[PUT CONTA] Conta object - BancoId: {conta.BancoId}, IsDeleted: {conta.IsDeleted}");
            _logger.LogInformation($"[PUT CONTA] Conta object - Fechamento: {conta.ContaFechamentofatura}, Vencimento: {conta.ContaVencimentoFatura}");

            // Route id and body id must agree before any database work is done.
            if (contaId != conta.ContaId)
            {
                _logger.LogWarning($"[PUT CONTA] ID mismatch - Route ContaId: {contaId}, Body ContaId: {conta.ContaId}");
                return BadRequest("ID mismatch");
            }

            // Check if exists
            var existingConta = await _context.Conta.FindAsync(contaId, usuarioId);
            // 404 covers both a missing id and an id that belongs to another user.
            if (existingConta == null)
            {
                _logger.LogWarning($"[PUT CONTA] Conta not found - ContaId: {contaId}, UsuarioId: {usuarioId}");
                return NotFound();
            }

            _logger.LogInformation($"[PUT CONTA] Found existing conta - ContaDes: {existingConta.ContaDes}, IsDeleted: {existingConta.IsDeleted}");
            _logger.LogInformation($"[PUT CONTA] Existing - Fechamento: {existingConta.ContaFechamentofatura}, Vencimento: {existingConta.ContaVencimentoFatura}");

            // Desarquivar (IsDeleted true→false) respeita os tetos do plano, como na criação:
            // conta comum conta contra ContasMax, conta tipo "R" (cartão) contra CartoesMax.
            // Sem teto aplicável → segue o fluxo normal.
            if (existingConta.IsDeleted && !conta.IsDeleted)
            {
                // Only the archived-to-active transition is checked; edits to accounts that are
                // already active skip this block.
                var ent = await _entitlements.GetAsync(usuarioId);
                // Null becomes "" before Trim, so a null type counts as a non-card account.
                var ehCartaoReativado = (existingConta.ContaTipo ?? "").Trim() == "R";
                // int.MaxValue acts as "unlimited" and skips the count below.
                var teto = ehCartaoReativado ? ent.CartoesMax : ent.ContasMax;
                // Desktop dono: sem teto de desarquivamento.
                var edLocal = HttpContext.RequestServices.GetService<NorsaRo.API.Services.Desktop.IEditionService>();
                // If no IEditionService is registered, the account counts as not local and the
                // ceiling applies.
                var desktopNaoExpira = edLocal?.IsLocal ?? false;
                if (!desktopNaoExpira && teto != int.MaxValue)
                {
                    // Counts the caller's currently non-deleted accounts of the same kind: cards
                    // when reactivating a card, every other type otherwise. Example: ContasMax 2
                    // with two active non-card accounts gives 2 >= 2, so the request is refused.
                    var arquivadasDoTipo = await _context.Conta.CountAsync(c =>
                        c.UsuarioId == usuarioId && !c.IsDeleted && ((c.ContaTipo ?? "").Trim() == "R") == ehCartaoReativado);
                    if (arquivadasDoTipo >= teto)
                    {
                        _logger.LogInformation("[PUT CONTA] Desarquivamento bloqueado pelo limite do plano - UsuarioId: {UsuarioId}, teto: {Teto}", usuarioId, teto);
                        return BadRequest(new
                        {
                            code = ehCartaoReativado ? "CARD_LIMIT_REACHED" : "ACCOUNT_LIMIT_REACHED",
                            message = ehCartaoReativado
                                ? $"Seu plano permite {teto} cartão(ões) ativo(s). Arquive outro cartão ou assine para reativar este."
                                : $"Seu plano permite {teto} conta(s) ativa(s). Arquive outra conta ou assine para reativar esta."
                        });
                    }
                }
            }

            // Update allowed fields
            existingConta.ContaDes = conta.ContaDes;
            // The type can change through PUT, which also changes which balance rule the list
            // applies.
            existingConta.ContaTipo = conta.ContaTipo;
            // Só reancora o saldo inicial quando veio valor diferente de zero; a calibração usa /ajustar-saldo.
            if (conta.ContaSaldoInicial != 0m)
                existingConta.ContaSaldoInicial = conta.ContaSaldoInicial;
            // BancoId is copied as sent, including null.
            existingConta.BancoId = conta.BancoId;
            // The sanitised value is stored directly; a null result is kept here, whereas
            // dias-fatura rejects it.
            existingConta.ContaVencimentoFatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(conta.ContaVencimentoFatura);
            existingConta.ContaFechamentofatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(conta.ContaFechamentofatura);
            existingConta.ContaAg = conta.ContaAg;
            existingConta.ContaNum = conta.ContaNum;
            existingConta.ContaCartaoFinalnum = conta.ContaCartaoFinalnum;
            existingConta.ContaLimite = conta.ContaLimite;
            existingConta.ContaSenhadesbloqueioExtrato = conta.ContaSenhadesbloqueioExtrato;
            // PUT can archive as well as unarchive. Archiving here leaves shares untouched, while
            // DeleteConta revokes them.
            existingConta.IsDeleted = conta.IsDeleted;

            // Investment fields (optional, only populated for INVESTMENT accounts)
            existingConta.InvestimentoIndexador = conta.InvestimentoIndexador;
            // These investment fields are overwritten even with null; only the two coalesced below
            // keep the stored value.
            existingConta.InvestimentoTaxaPct = conta.InvestimentoTaxaPct;
            existingConta.InvestimentoTaxaPre = conta.InvestimentoTaxaPre;
            existingConta.InvestimentoProduto = conta.InvestimentoProduto;
            // The Web's PUTs don't carry these two, so a missing value keeps the stored one.
            existingConta.InvestimentoIsentoIR = conta.InvestimentoIsentoIR ?? existingConta.InvestimentoIsentoIR;
            existingConta.InvestimentoLiquidez = conta.InvestimentoLiquidez ?? existingConta.InvestimentoLiquidez;
            existingConta.InvestimentoVencimento = conta.InvestimentoVencimento;
            existingConta.InvestimentoDataInicio = conta.InvestimentoDataInicio;

            _logger.LogInformation($"[PUT CONTA] After update - ContaDes: {existingConta.ContaDes}, IsDeleted: {existingConta.IsDeleted}");
            _logger.LogInformation($"[PUT CONTA] After update - Fechamento: {existingConta.ContaFechamentofatura}, Vencimento: {existingConta.ContaVencimentoFatura}");
            // Logs whether EF sees the tracked entity as Modified before saving.
            _logger.LogInformation($"[PUT CONTA] Entity State: {_context.Entry(existingConta).State}");

            try
            {
                _logger.LogInformation("[PUT CONTA] Calling SaveChangesAsync...");
                // Stamped as Unix milliseconds just before the save, the same convention as every
                // other write in this controller.
                existingConta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The count is logged only.
                var changedCount = await _context.SaveChangesAsync();
                _logger.LogInformation($"[PUT CONTA] SaveChangesAsync completed - Changes saved: {changedCount}");
            }
            catch (DbUpdateConcurrencyException ex)
            {
                _logger.LogError(ex, "[PUT CONTA] DbUpdateConcurrencyException");
                // Rethrowing lets the framework produce the error response after the log entry is
                // written.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PUT CONTA] Exception during save");
                // Any other failure is logged and rethrown the same way.
                throw;
            }

            _logger.LogInformation("[PUT CONTA] ========== SUCCESS - Returning NoContent (204) ==========");
            return NoContent();
        }

        // POST: api/Contas
        [HttpPost]
        public async Task<ActionResult<Conta>> PostConta(Conta conta)
        {
            // Security: Ensure UsuarioId is taken from token, not body
            short usuarioId = GetUsuarioId();
            // Any UsuarioId in the body is overwritten, so an account is always created under the
            // caller.
            conta.UsuarioId = usuarioId;

            // Plan limits are read once and used for both the account and the card checks.
            var ent = await _entitlements.GetAsync(usuarioId);

            // Verifica limite apenas de contas do tipo Conta (não cartões)
            bool ehCartao = conta.ContaTipo == "R";
            
            // Counts live accounts whose type is not exactly "R". The type comparisons in this
            // action are exact, with no Trim, unlike the unarchive check in PUT.
            var currentAccountCount = await _context.Conta
                .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted && c.ContaTipo != "R")
                .CountAsync();

            var edicao = HttpContext.RequestServices.GetService<NorsaRo.API.Services.Desktop.IEditionService>();
            // A local edition skips both creation limits.
            var desktopNaoExpira = edicao?.IsLocal ?? false;

            // Example: ContasMax 3 with three live non-card accounts turns the fourth into
            // ACCOUNT_LIMIT_REACHED. A plan whose ceiling is int.MaxValue never reaches it.
            if (!desktopNaoExpira && !ehCartao && currentAccountCount >= ent.ContasMax)
            {
                _logger.LogWarning(
                    "User {UserId} (plano {Plano}) tentou criar conta #{N}. Limite {Limite}.",
                    usuarioId, ent.PlanoNome, currentAccountCount + 1, ent.ContasMax);

                return BadRequest(new
                {
                    message = ent.IsTrial
                        ? $"São no máximo {ent.ContasMax} contas bancárias — no teste e no plano gratuito, o mesmo teto, então nada muda quando o teste acabar. Assinantes têm contas ilimitadas."
                        : $"Seu plano permite no máximo {ent.ContasMax} contas bancárias. Assinantes têm contas ilimitadas.",
                    code = "ACCOUNT_LIMIT_REACHED",
                    currentAccounts = currentAccountCount,
                    maxAccounts = ent.ContasMax,
                    isPremium = ent.IsPremiumPago,
                    isTrial = ent.IsTrial,
                    upgradeUrl = "/Premium/Upgrade"
                });
            }

            // Verifica limite de cartões (conta tipo "R" = cartão de crédito)
            if (ehCartao && !desktopNaoExpira)
            {
                // Card creation is checked against CartoesMax on its own count.
                var currentCardCount = await _context.Conta
                    .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted && c.ContaTipo == "R")
                    .CountAsync();

                // Example: CartoesMax 1 with one live card refuses a second card.
                if (currentCardCount >= ent.CartoesMax)
                {
                    _logger.LogWarning(
                        "User {UserId} (plano {Plano}) tentou criar cartao #{N}. Limite {Limite}.",
                        usuarioId, ent.PlanoNome, currentCardCount + 1, ent.CartoesMax);

                    return BadRequest(new
                    {
                        message = ent.IsTrial
                            ? $"É no máximo {ent.CartoesMax} cartão de crédito — no teste e no plano gratuito, o mesmo teto, então nada muda quando o teste acabar. Assinantes têm cartões ilimitados."
                            : $"Seu plano permite no máximo {ent.CartoesMax} cartão de crédito. Assinantes têm cartões ilimitados.",
                        code = "CARD_LIMIT_REACHED",
                        currentCards = currentCardCount,
                        maxCards = ent.CartoesMax,
                        isPremium = ent.IsPremiumPago,
                        isTrial = ent.IsTrial,
                        upgradeUrl = "/Premium/Upgrade"
                    });
                }
            }

            // A ContaId of 0 means "allocate": the caller's highest id plus one. Ids 1, 2 and 5
            // give 6, and no accounts give 1. Two creations racing for the same id end in the
            // Conflict branch below.
            if (conta.ContaId == 0)
            {
                conta.ContaId = (short)((await _context.Conta
                    .Where(c => c.UsuarioId == conta.UsuarioId)
                    .MaxAsync(c => (short?)c.ContaId) ?? 0) + 1);
            }

            conta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A missing or empty SyncId gets a fresh Guid, so each stored account has a non-empty
            // SyncId.
            if (conta.SyncId == null || conta.SyncId == Guid.Empty)
                conta.SyncId = Guid.NewGuid();
            // The entity is added as sent, apart from the user, the id and the stamps set above.
            _context.Conta.Add(conta);
            try
            {
                // The logged total is the non-card count plus one, even when a card was created.
                await _context.SaveChangesAsync();
                _logger.LogInformation(
                    "User {UserId} created account {AccountId}. Total accounts: {Count}. Plano: {Plano}",
                    usuarioId, conta.ContaId, currentAccountCount + 1, ent.PlanoNome
                );
            }
            catch (DbUpdateException)
            {
                // If a row with the same (UsuarioId, ContaId) now exists, the failure is reported
                // as 409; any other database error propagates.
                if (ContaExists(conta.UsuarioId, conta.ContaId))
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }

            // Points the Location header at the single-account GET using the allocated id.
            return CreatedAtAction("GetConta", new { contaId = conta.ContaId }, conta);
        }

        // DELETE: api/Contas/5
        [HttpDelete("{contaId}")]
        public async Task<IActionResult> DeleteConta(short contaId)
        {
            // Security: Ensure only account owner can delete
            var usuarioId = GetUsuarioId();
            // Only the owner's own row can be archived; shared recipients get 404.
            var conta = await _context.Conta.FindAsync(contaId, usuarioId);
            if (conta == null)
            {
                return NotFound();
            }

            // Soft delete: the account is archived so it vanishes on sync like archived banks do.
            conta.IsDeleted = true;
            // The row is kept and only flagged; later reads filter it by IsDeleted.
            conta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Cascade to the sharing: revoke every active share of this account so the recipients stop
            // seeing it, exactly as if the owner had revoked each one. Kept as audit (Status REVOGADO / IsDeleted).
            var sharesOfThisAccount = await _context.ContaCompartilhamentos
                .Where(g => g.OwnerUsuarioId == usuarioId && g.ContaId == contaId && !g.IsDeleted)
                .ToListAsync();
            // Each active share of this account is revoked, in the same form as a revocation by
            // the owner.
            foreach (var g in sharesOfThisAccount)
            {
                g.Status = "REVOGADO";
                g.IsDeleted = true;
                // The response time is recorded in UTC, unlike DateTimeHelper used elsewhere.
                g.DataResposta = DateTime.UtcNow;
            }
            // One SaveChanges writes the archive flag and every revocation together.
            await _context.SaveChangesAsync();

            return NoContent();
        }

        // POST: api/Contas/SyncBalance
        public class SyncBalanceRequest
        {
            /// <summary>
            /// The caller's own account to calibrate.
            /// </summary>
            public short ContaId { get; set; }
            /// <summary>
            /// Desired balance as of today.
            /// </summary>
            public decimal TargetBalance { get; set; }
        }

        [HttpPost("SyncBalance")]
        public async Task<IActionResult> SyncBalance([FromBody] SyncBalanceRequest request)
        {
            var usuarioId = GetUsuarioId();
            // A token without a usable id is rejected before any lookup.
            if (usuarioId == 0) return Unauthorized();

            // Ownership is checked here; the anchor service receives only ids.
            var conta = await _context.Conta.FindAsync(request.ContaId, usuarioId);
            if (conta == null) return NotFound("Conta não encontrada.");

            // Anchors at today's date with source "MANUAL"; any adjustment amount comes back as
            // ValorPlug.
            var result = await _anchor.SetAnchorAsync(usuarioId, request.ContaId, DateTimeHelper.Today,
                request.TargetBalance, "MANUAL", "Calibração de saldo");
            // When the anchor is not applied, the service's reason goes straight to the client.
            if (!result.Applied)
                return BadRequest(new { message = result.SkippedReason });

            // targetBalance echoes ContaSaldoInicial from the entity this context loaded, and
            // adjustment is the plug the anchor service reported.
            return Ok(new
            {
                success = true,
                targetBalance = conta.ContaSaldoInicial,
                adjustment = result.ValorPlug
            });
        }

        // GET: api/Contas/5/saldo-atual
        [HttpGet("{contaId}/saldo-atual")]
        public async Task<ActionResult<decimal>> GetSaldoAtual(short contaId)
        {
            // Same lookup as the detail action, so archived accounts still get a balance.
            var usuarioId = GetUsuarioId();

            var conta = await _context.Conta.FindAsync(contaId, usuarioId);

            if (conta == null)
            {
                return NotFound();
            }

            // Delegates to the shared rule so this endpoint and the services agree on the figure.
            return Ok(await SaldoAtualAsync(usuarioId, conta));
        }

        /// <summary>O saldo de saldo-atual para os serviços que têm só o contexto (assistente, relatórios, simulações).</summary>
        internal static Task<decimal> SaldoAtualAsync(AlvaVanContext context, short usuarioId, Conta conta) =>
            new ContasController(context, null!, null!, null!, null!).SaldoAtualAsync(usuarioId, conta);

        /// <summary>
        /// Same precedence as the list for a single own account, but without the shared-account
        /// handling and without the "E" sign inversion.
        /// </summary>
        private async Task<decimal> SaldoAtualAsync(short usuarioId, Conta conta)
        {
            // Kept in a local so the query lambdas below capture a plain value.
            var contaId = conta.ContaId;
            decimal saldoAtual;

            // Trimmed test, as in the list.
            if (conta.ContaTipo?.Trim() == "R")
            {
                // Same normalisation as the list and detail views, so card balances match across
                // endpoints.
                int fechamento = NorsaRo.API.Services.FaturaRules.NormalizarFechamento(conta.ContaFechamentofatura);

                var saldoDevedor = await CalcularSaldoDevedorCartao(usuarioId, contaId, fechamento);

                // Shown negated, so an owed invoice appears as a negative balance.
                saldoAtual = saldoDevedor * -1;
            }
            else
            {
                // Check if account is synced with bank (Pluggy)
                bool isSyncedWithBank = conta.ContaPluggySts >= 1 && conta.ContaSaldoAtual.HasValue;

                // Same condition as the PLUGGY branch of the list.
                if (isSyncedWithBank)
                {
                    // Account synced with bank: use exact balance from sync
                    saldoAtual = conta.ContaSaldoAtual.Value;
                }
                else
                {
                    // Account not synced: calculate from movements + initial balance
                    var today = DateTimeHelper.Today;
                    // Same filter as the list's batched sum. SumAsync on a nullable value gives
                    // null for no rows, and the coalesce turns that into 0.
                    var saldoMovimentos = await _context.Movimentacaos.Where(m => m.UsuarioId == usuarioId && m.ContaId == contaId && !m.IsDeleted && m.MovimentacaoDespfixa != true  // Modelos de despesa fixa não entram no saldo
                        && m.MovimentacaoData <= today
                        && (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M")).SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0M;

                    // Example: initial 800 with qualifying movements summing to -120 gives 680.
                    saldoAtual = conta.ContaSaldoInicial + saldoMovimentos;
                }
            }

            return saldoAtual;
        }

        // PATCH: api/Contas/{contaId}/chave-pix
        // Salva (ou limpa) a chave/QR Pix da conta no servidor.
        // null/"" na chave grava NULL (limpa).
        public class ChavePixRequest { public string? Chave { get; set; } }

        [HttpPatch("{contaId}/chave-pix")]
        public async Task<IActionResult> SetChavePix(short contaId, [FromBody] ChavePixRequest request)
        {
            // A token without a usable id gets 401 before any lookup.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();
            var conta = await _context.Conta.FindAsync(contaId, usuarioId);
            // Archived accounts are treated as missing here, unlike the detail and saldo-atual
            // actions.
            if (conta == null || conta.IsDeleted) return NotFound(new { message = "Conta não encontrada." });
            // A null body or null key becomes an empty string, which clears the stored key below.
            var chave = (request?.Chave ?? "").Trim();
            // Keys longer than 140 characters are cut. A 150-character key keeps its first 140
            // characters.
            if (chave.Length > 140) chave = chave[..140];
            // Blank input stores NULL, not an empty string.
            conta.ContaChavePix = string.IsNullOrWhiteSpace(chave) ? null : chave;
            conta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // UpdatedAt changes with the key, as with every other write here.
            await _context.SaveChangesAsync();
            return Ok(new { message = "Chave Pix salva." });
        }

        // POST: api/Contas/5/ajustar-saldo
        // Reconciles the account against the confirmed statement via the balance anchor.
        public class AjusteSaldoRequest
        {
            /// <summary>
            /// Target balance as of DataAjuste.
            /// </summary>
            public decimal NovoSaldo { get; set; }
            public DateTime DataAjuste { get; set; } // Date the plug is posted
            public string? Descricao { get; set; } // Optional
        }

        /// <summary>
        /// ValorAjuste is always non-negative, and TipoAjuste carries the direction.
        /// </summary>
        public class AjusteSaldoResponse
        {
            public decimal SaldoAtual { get; set; }
            public decimal NovoSaldo { get; set; }
            public decimal ValorAjuste { get; set; }
            public string TipoAjuste { get; set; } = null!; // "CRÉDITO" ou "DÉBITO"
            public bool Sucesso { get; set; }
            public string Mensagem { get; set; } = null!;
        }

        [HttpPost("{contaId}/ajustar-saldo")]
        public async Task<ActionResult<AjusteSaldoResponse>> AjustarSaldo(short contaId, [FromBody] AjusteSaldoRequest request)
        {
            // Rejects a token without a usable id.
            var usuarioId = GetUsuarioId();

            if (usuarioId == 0)
            {
                return Unauthorized();
            }

            // The account must belong to the caller.
            var conta = await _context.Conta.FindAsync(contaId, usuarioId);

            if (conta == null)
            {
                return NotFound(new { message = "Conta não encontrada." });
            }

            // CURRENT balance = initial anchor + every non-deleted confirmed movement on/before today.
            var today = DateTimeHelper.Today;
            // Computed before the re-anchor, so the response reports the balance as it was. It
            // always uses initial plus movements, even for synced accounts and cards.
            var saldoAtual = conta.ContaSaldoInicial + (await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId
                    && m.ContaId == contaId
                    && !m.IsDeleted
                    && m.MovimentacaoDespfixa != true  // Modelos de despesa fixa não entram no saldo
                    && m.MovimentacaoData <= today
                    && (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M"))
                .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0M);

            // Re-anchor instead of stacking an adjustment movement.
            var anchorResult = await _anchor.SetAnchorAsync(usuarioId, contaId, request.DataAjuste,
                request.NovoSaldo, "MANUAL", request.Descricao);
            // An anchor that is not applied returns 400 with the service's reason and nothing is
            // logged.
            if (!anchorResult.Applied)
            {
                return BadRequest(new { message = anchorResult.SkippedReason });
            }
            // Signed plug: positive raises the balance and negative lowers it.
            var valorAjuste = anchorResult.ValorPlug;

            // The :C format follows the server's current culture.
            _logger.LogInformation($"[AJUSTE SALDO] Conta {contaId}: {saldoAtual:C} -> {request.NovoSaldo:C} (plug {valorAjuste:C} em {anchorResult.Data:yyyy-MM-dd})");

            // Example: a plug of -120 gives ValorAjuste 120 with DÉBITO. A plug of 0 is labelled
            // CRÉDITO.
            return Ok(new AjusteSaldoResponse
            {
                SaldoAtual = saldoAtual,
                NovoSaldo = request.NovoSaldo,
                ValorAjuste = Math.Abs(valorAjuste),
                TipoAjuste = valorAjuste >= 0 ? "CRÉDITO" : "DÉBITO",
                Sucesso = true,
                Mensagem = "Saldo ajustado com sucesso!"
            });
        }

        // DELETE: api/Contas/5/transactions
        // Delete ALL transactions from an account
        // Marks all movimentacoes and the movimentacoes of related despesas fixas as deleted
        public class DeleteAllTransactionsResponse
        {
            /// <summary>
            /// Number of movements marked deleted directly.
            /// </summary>
            public int MovimentacoesCount { get; set; }
            public int DespesasFixasCount { get; set; }
            /// <summary>
            /// The only response this controller builds sets this to 0.
            /// </summary>
            public int FaturasCount { get; set; }
            public bool Success { get; set; }
            public string Message { get; set; } = null!;
        }

        [HttpDelete("{contaId}/transactions")]
        public async Task<ActionResult<DeleteAllTransactionsResponse>> DeleteAllTransactions(short contaId)
        {
            // Rejection of an unknown account happens in the lookup below; there is no separate 0
            // check.
            var usuarioId = GetUsuarioId();

            // Verify ownership
            var conta = await _context.Conta.FindAsync(contaId, usuarioId);
            // Only the owner can clear an account's transactions.
            if (conta == null)
            {
                _logger.LogWarning($"[DELETE ALL TRANSACTIONS] Conta {contaId} não encontrada para usuário {usuarioId}");
                return NotFound(new { message = "Conta não encontrada." });
            }

            // Logged as a warning so bulk deletions stand out.
            _logger.LogWarning($"[DELETE ALL TRANSACTIONS] Usuário {usuarioId} iniciando exclusão de TODAS as transações da conta {contaId} ({conta.ContaDes})");

            try
            {
                // Mark all transactions as deleted
                var movimentacoes = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId && m.ContaId == contaId && !m.IsDeleted)
                    .ToListAsync();

                // No date, position or template filter, so future entries and fixed-expense
                // templates on the account are marked too.
                foreach (var mov in movimentacoes)
                {
                    mov.IsDeleted = true;
                    // Each movement gets its own timestamp from the clock when it is marked.
                    mov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }

                // Counted before the fixed-expense pass, so the two counts stay separate.
                var movimentacoesCount = movimentacoes.Count;
                _logger.LogInformation($"[DELETE ALL TRANSACTIONS] Marcando {movimentacoesCount} movimentações como deletadas");

                // Mark all related fixed expenses as deleted
                var despesasFixas = await _context.DespesaFiixas
                    .Include(df => df.Movimentacao)
                    .Where(df => df.UsuarioId == usuarioId && df.Movimentacao.ContaId == contaId && df.Movimentacao.IsDeleted == false)
                    .ToListAsync();

                // The filter runs in the database, where the marks above are not yet saved, so
                // these rows still match. EF returns the already tracked instances, so the loop
                // marks them again and the count includes every linked fixed expense.
                foreach (var despesa in despesasFixas)
                {
                    // Guards against a fixed expense whose movement failed to load.
                    if (despesa.Movimentacao != null)
                    {
                        despesa.Movimentacao.IsDeleted = true;
                        despesa.Movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    }
                }

                // Counts fixed-expense rows, not extra movements.
                var despesasFixasCount = despesasFixas.Count;
                _logger.LogInformation($"[DELETE ALL TRANSACTIONS] Marcando {despesasFixasCount} despesas fixas como deletadas");

                // Reset account balance (only for non-credit card accounts)
                // Credit cards calculate balance from transactions in real-time
                if (conta.ContaTipo?.Trim() != "R")
                {
                    // For bank accounts: just reset initial balance
                    // The API calculates the current balance as sum of movements
                    conta.ContaSaldoInicial = 0;
                    // For a Pluggy-synced account the shown balance still comes from
                    // ContaSaldoAtual, so only the calculated branch goes to zero.
                    conta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }

                // One save commits every mark together; a failure before this point leaves nothing
                // changed in the database.
                await _context.SaveChangesAsync();

                _logger.LogWarning($"[DELETE ALL TRANSACTIONS] CONCLUÍDO - Conta {contaId}: {movimentacoesCount} movimentações, {despesasFixasCount} despesas fixas deletadas");

                // Counts reflect what was marked, and the message echoes the same numbers.
                return Ok(new DeleteAllTransactionsResponse
                {
                    MovimentacoesCount = movimentacoesCount,
                    DespesasFixasCount = despesasFixasCount,
                    FaturasCount = 0,
                    Success = true,
                    Message = $"Exclusão concluída: {movimentacoesCount} movimentações e {despesasFixasCount} despesas fixas foram removidas."
                });
            }
            catch (Exception ex)
            {
                // The exception is logged and its message is returned in the 500 body.
                _logger.LogError(ex, $"[DELETE ALL TRANSACTIONS] Erro ao deletar transações da conta {contaId}");
                return StatusCode(500, new { message = "Erro ao processar a exclusão.", error = ex.Message });
            }
        }

        /// <summary>
        /// A synchronous query used only in the creation conflict path.
        /// </summary>
        private bool ContaExists(short usuarioId, short contaId)
        {
            return _context.Conta.Any(e => e.ContaId == contaId && e.UsuarioId == usuarioId);
        }

        // Helper para calcular o período da fatura de Cartão de Crédito
        private (DateTime dataIni, DateTime dataFim) GetPeriodoFaturaCC(int mesAno, int diaFechamento)
        {
            // mesAno is encoded as year*100+month, so 202403 gives year 2024 and month 3. A month
            // outside 1 to 12 makes DaysInMonth throw.
            int ano = mesAno / 100;
            int mes = mesAno % 100;

            int diasNoMes = DateTime.DaysInMonth(ano, mes);
            // Clamps the closing day to the month length: 31 in February 2024 becomes 29.
            int diaEfetivo = Math.Min(diaFechamento, diasNoMes);

            DateTime dataFim = new DateTime(ano, mes, diaEfetivo, 23, 59, 59);
            // The period starts the day after the previous month's close. Example: 202403 with
            // close 31 ends 2024-03-31 23:59:59; AddMonths(-1) lands on 2024-02-29, so the period
            // starts 2024-03-01.
            DateTime dataIni = dataFim.AddMonths(-1).AddDays(1);

            // Zera o tempo do início para cobrir o horário 00:00:00
            dataIni = new DateTime(dataIni.Year, dataIni.Month, dataIni.Day, 0, 0, 0);

            // Both ends are inclusive, starting at midnight and ending at 23:59:59.
            return (dataIni, dataFim);
        }

        // Método para calcular Saldo Devedor do Cartão (Fatura Aberta + Fatura Acumulada + Despesas Fixas)
        private async Task<decimal> CalcularSaldoDevedorCartao(short usuarioId, short contaId, int fechamento)
        {
            // Finds the invoice month still open today. Example: close 10 on 15 May points at
            // June, while 10 May itself still points at May. In December the rollover moves to
            // January of the next year.
            var now = DateTimeHelper.Now;
            DateTime dataFechamentoAtual = now;
            if (now.Day > fechamento)
            {
                dataFechamentoAtual = now.AddMonths(1);
            }
            // Every month up to and including this one is debt. CalcularFaturasFuturasCartao
            // starts strictly after the same value, so the two never overlap.
            int mesAnoBio = (dataFechamentoAtual.Year * 100) + dataFechamentoAtual.Month;

            // 1. Busca os meses/anos de fatura das movimentações dos últimos 12 meses
            var dozeMesesAtras = now.AddMonths(-12);
            // Invoice months of movements dated in the last 12 months. A null invoice month
            // becomes 0 and is filtered out below.
            var mesAnosMov = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId
                    && !m.IsDeleted
                    && m.ContaId == contaId
                    && m.MovimentacaoData >= dozeMesesAtras)
                .Select(m => m.MovimentacaoFaturaMesano ?? 0)
                .Distinct()
                .ToListAsync();

            // Meses com fatura registrada (ContaCredito) também entram, mesmo sem movimentações
            var ccBillMesAnos = await _context.ContaCreditos
                .Where(cc => cc.CcusuarioId == usuarioId
                    && cc.CccontaId == contaId
                    && cc.Ccmesano >= ((dozeMesesAtras.Year * 100) + dozeMesesAtras.Month))
                .Select(cc => cc.Ccmesano)
                .ToListAsync();

            // Merges movement months, recorded bill months and the current month, keeps only valid
            // months up to the current one, and sorts them. The current month is always checked,
            // even with no data.
            var mesAnosRelevantes = mesAnosMov.Union(ccBillMesAnos)
                .Union(new[] { mesAnoBio })
                .Where(m => m > 0 && m <= mesAnoBio)
                .Distinct()
                .OrderBy(m => m)
                .ToList();

            // Running total of every unpaid month in the window.
            var valorAgrupadoTotal = 0m;

            // Each month costs one bill lookup, one sum and the virtual fixed-expense pass.
            foreach (var mAno in mesAnosRelevantes)
            {
                // At most one bill record per user, card and month is read; a missing record means
                // the month is unpaid.
                var cc = await _context.ContaCreditos.FirstOrDefaultAsync(cc => cc.CcusuarioId == usuarioId && cc.CccontaId == contaId && cc.Ccmesano == mAno);
                // A month counts as paid only when its status is set and its payment date has a
                // year after 1753; otherwise its movements stay in the debt.
                bool isPago = cc != null && cc.Ccstatus && cc.CcDataPagamento.Year > 1753;
                if (!isPago)
                {
                    // The period bounds feed both the membership rule and the virtual
                    // fixed-expense generation.
                    var (dIni, dFim) = GetPeriodoFaturaCC(mAno, fechamento);

                    // FaturaRules decides which movements belong to this invoice and which ones
                    // make up its total; the sum stays signed as stored.
                    var rawSum = (await _context.Movimentacaos
                        .Where(m => m.UsuarioId == usuarioId
                            && !m.IsDeleted
                            && m.ContaId == contaId)
                        .Where(NorsaRo.API.Services.FaturaRules.PertenceAFatura(mAno, dIni, dFim))
                        .Where(NorsaRo.API.Services.FaturaRules.ComporFatura)
                        .SumAsync(m => (decimal?)m.MovimentacaoValor)) ?? 0m;

                    // Adds template occurrences in this period that have no real movement yet.
                    decimal virtualFixedSum = await CalcularVirtualFixedExpensesSum(usuarioId, contaId, mAno, fechamento, dIni, dFim);

                    rawSum += virtualFixedSum;

                    // Invert sign
                    var virtualAmount = rawSum * -1;
                    // Example: movements of -200 and -100 with no virtual items give rawSum -300,
                    // which adds 300 to the debt.
                    valorAgrupadoTotal += virtualAmount;
                }
            }

            return valorAgrupadoTotal;
        }

        // Métod para calcular o somatório de compromissos futuros do cartão (Faturas dos meses seguintes)
        // Ex: se o mês atual é Maio, calculamos o valor necessário por Jun, Jul, Ago
        private async Task<decimal> CalcularFaturasFuturasCartao(short usuarioId, short contaId, int fechamento)
        {
            // Must compute the current month exactly as CalcularSaldoDevedorCartao does, so that
            // debt and future invoices split at the same month.
            var now = DateTimeHelper.Now;
            DateTime dataFechamentoAtual = now;
            if (now.Day > fechamento)
            {
                dataFechamentoAtual = now.AddMonths(1);
            }
            int mesAnoBio = (dataFechamentoAtual.Year * 100) + dataFechamentoAtual.Month;

            // Buscar todos os mesAnos futuros que possuem movimentações
            var mesAnosFuturos = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId 
                    && !m.IsDeleted 
                    && m.ContaId == contaId
                    && m.MovimentacaoFaturaMesano != null
                    && m.MovimentacaoFaturaMesano > mesAnoBio)
                .Select(m => m.MovimentacaoFaturaMesano!.Value)
                .Distinct()
                .ToListAsync();

            // Future months come only from movements with an explicit invoice month. Bill records,
            // paid status and virtual fixed expenses are not considered here.
            decimal total = 0;
            foreach (var mesAno in mesAnosFuturos)
            {
                // The same period rule is applied to each future month.
                var (dIni, dFim) = GetPeriodoFaturaCC(mesAno, fechamento);
                // Same membership and composition filters as the debt calculation.
                var sumFaturas = (await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId 
                        && !m.IsDeleted 
                        && m.ContaId == contaId)
                    .Where(NorsaRo.API.Services.FaturaRules.PertenceAFatura(mesAno, dIni, dFim))
                    .Where(NorsaRo.API.Services.FaturaRules.ComporFatura)
                    .SumAsync(m => (decimal?)m.MovimentacaoValor)) ?? 0m;
                    
                // Negated like the debt, so future purchases add positively to the commitments.
                total += (sumFaturas * -1);
            }

            return total;
        }

        // Gera virtualmente o som das despesas fixas para o período da fatura que NÃO possuem registro físico
        private async Task<decimal> CalcularVirtualFixedExpensesSum(short usuarioId, short contaId, int mesAno, int fechamento, DateTime dataIni, DateTime dataFim)
        {
            // Loads every live template movement of the account in full, once for each unpaid
            // month checked.
            var masters = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId 
                    && !m.IsDeleted 
                    && m.ContaId == contaId 
                    && m.MovimentacaoDespfixa)
                .ToListAsync();

            decimal virtualSum = 0m;

            foreach (var master in masters)
            {
                // Templates that ended before the period starts add nothing.
                if (master.MovimentacaoDataFinalDespFixa.HasValue && master.MovimentacaoDataFinalDespFixa.Value < dataIni)
                    continue;

                var baseDate = master.MovimentacaoData;
                int diaBase = baseDate.Day;
                // Walks month starts from the period's first month to its end. A period usually
                // spans two calendar months, giving two candidate dates.
                var currDate = new DateTime(dataIni.Year, dataIni.Month, 1);

                while (currDate <= dataFim)
                {
                    int maxDays = DateTime.DaysInMonth(currDate.Year, currDate.Month);
                    // Example: template day 5 with period 2024-02-11 to 2024-03-10 gives
                    // 2024-02-05, which is outside, and 2024-03-05, which counts. Day 31 in
                    // February becomes 29.
                    var generatedDate = new DateTime(currDate.Year, currDate.Month, Math.Min(diaBase, maxDays));

                    // Occurrences before the template's own start date are not generated.
                    if (generatedDate >= dataIni && generatedDate <= dataFim && generatedDate >= master.MovimentacaoData.Date)
                    {
                        // Respects the template's end date, inclusive.
                        if (!master.MovimentacaoDataFinalDespFixa.HasValue || generatedDate <= master.MovimentacaoDataFinalDespFixa.Value)
                        {
                            // An occurrence counts as already real if a copy pointing to the
                            // template (which never counts itself) or a movement spawned from it exists for this invoice
                            // month, or spawned from it dated up to a month past the close. In
                            // that case adding the template value again would count it twice.
                            bool exists = await _context.Movimentacaos.AnyAsync(m =>
                                m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId == contaId &&
                                (m.MovimentacaoOrigemId == master.MovimentacaoId ||
                                 m.MovimentacaoOrigemTemplateId == master.MovimentacaoId) &&
                                (m.MovimentacaoFaturaMesano == mesAno ||
                                 (m.MovimentacaoOrigemTemplateId == master.MovimentacaoId
                                  && m.MovimentacaoData >= dataIni
                                  && m.MovimentacaoData <= dataFim.AddMonths(1))));

                            // The template's value is added with its stored sign, so the caller's
                            // negation treats it like a real purchase.
                            if (!exists)
                            {
                                virtualSum += master.MovimentacaoValor;
                            }
                        }
                    }
                    // Advancing from the first of the month keeps AddMonths from drifting on short
                    // months.
                    currDate = currDate.AddMonths(1);
                }
            }

            return virtualSum;
        }

        /// <summary>
        /// Define o dia do fechamento e/ou do vencimento de um cartão.
        /// </summary>
        [HttpPost("{contaId}/dias-fatura")]
        public async Task<IActionResult> DefinirDiasDaFatura(short contaId, [FromBody] DiasFaturaRequest request)
        {
            // Rejects a token without a usable id.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // The card must belong to the caller.
            var conta = await _context.Conta.FindAsync(contaId, usuarioId);
            if (conta == null)
                return NotFound(new { message = "Conta nao encontrada." });

            // Only credit cards accept invoice days.
            if (!NorsaRo.API.Services.FaturaRules.EhCartaoCredito(conta))
                return BadRequest(new { message = "Dia de fatura so faz sentido em cartao de credito." });

            // The closing day is required: a value the sanitiser turns into null gives 400 and
            // nothing is saved.
            var novoFechamento = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(request.Fechamento);
            if (novoFechamento == null)
                return BadRequest(new { message = "Informe um dia de fechamento entre 1 e 31." });

            // A new closing day changes every period computed by GetPeriodoFaturaCC, and so the
            // debt and future figures.
            conta.ContaFechamentofatura = novoFechamento;

            // The due day is optional: a missing or rejected value keeps the stored one.
            var novoVencimento = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(request.Vencimento);
            if (novoVencimento != null)
                conta.ContaVencimentoFatura = novoVencimento;

            conta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Closing day, due day and UpdatedAt are written in one save.
            await _context.SaveChangesAsync();

            _logger.LogInformation("[DIAS-FATURA] user={User} cartao={Conta}: fechamento={Fech} vencimento={Venc}",
                usuarioId, contaId, conta.ContaFechamentofatura, conta.ContaVencimentoFatura);

            // Echoes the stored values, including a due day that was left unchanged.
            return Ok(new { contaId, fechamento = conta.ContaFechamentofatura, vencimento = conta.ContaVencimentoFatura });
        }
    }
}
