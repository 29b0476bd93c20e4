/*
 * Serves the user API under api/Usuarios: an admin-only listing, a read by the user or an Admin, a
 * partial update, a hard delete of the user row, an account-status summary, and two destructive
 * flows over the caller's own data. Reads go through one shared projection expression, so the
 * database returns only the DTO columns. After saving, the update can refresh a desktop profile
 * registry and try to grant a trial when an Admin switches a user from inactive to active.
 * Deactivation first cancels or lists open subscriptions, then in one transaction deletes
 * dependent rows, writes an exclusion log and marks the user inactive. The purge deletes the same
 * data, counts rows per table and leaves the account active.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Data;
using NorsaRo.API.Services.MercadoPago;
using NorsaRo.API.Services.Security;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Linq;
using System.Linq.Expressions;
using NorsaRo.API.Models.DTOs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// The class-level Authorize means every action needs an authenticated caller. The caller's
    /// identity comes from the custom "UsuarioId" claim. The id-route actions compare that claim as
    /// text against the route id, while the self-service actions parse it as a short.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class UsuariosController : ControllerBase
    {
        /// <summary>
        /// One EF Core context serves the whole request and tracks entities across calls. Because
        /// of that, an intermediate SaveChangesAsync inside the purge flushes everything marked so
        /// far, not only the step just before it.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly NorsaRo.API.Services.IEmailService _emailService;
        /// <summary>
        /// Called only after a successful Mercado Pago cancellation and after a committed
        /// deactivation. Both calls are wrapped so that a failure never changes the HTTP response.
        /// </summary>
        private readonly NorsaRo.API.Services.IDiscordNotificationService _discordService;
        /// <summary>
        /// Invoked at the start of both the deactivation and the purge transactions, while the
        /// Pluggy rows that this controller deletes afterwards still exist.
        /// </summary>
        private readonly NorsaRo.API.Services.IPluggyConnectionCleaner _pluggyCleaner;
        private readonly ILogger<UsuariosController> _logger;
        private readonly ISensitiveDataProtector _sensitiveDataProtector;
        /// <summary>
        /// CancelPreapprovalAsync is called once per active MERCADO_PAGO subscription during
        /// deactivation. If it throws, that subscription goes to the pending list instead of
        /// aborting the request.
        /// </summary>
        private readonly IMercadoPagoClient _mp;

        // Projecao do usuario para o DTO retornado pelos endpoints GET.
        private static readonly Expression<Func<Usuario, UsuarioDTO>> ProjetarUsuario =
            u => new UsuarioDTO
            {
                UsuarioId = u.UsuarioId,
                UsuarioNome = u.UsuarioNome,
                UsuarioSobrenome = u.UsuarioSobrenome,
                UsuarioEmail = u.UsuarioEmail,
                UsuarioTelefone = u.UsuarioTelefone,
                UsuarioCelular = u.UsuarioCelular,
                UsuarioDataNascimento = u.UsuarioDataNascimento,
                UsuarioGenero = u.UsuarioGenero,
                UsuarioCpf = u.UsuarioCpf,
                UsuarioGamGuid = u.UsuarioGamGuid,
                UsuarioRole = u.UsuarioRole,
                UsuarioStatus = u.UsuarioStatus,
                UsuarioPrimeiroAcesso = u.UsuarioPrimeiroAcesso,
                UsuarioDataCriacao = u.UsuarioDataCriacao,
                TwoFactorEnabled = u.TwoFactorEnabled
            };

        /// <summary>
        /// Every collaborator arrives through constructor injection. The desktop profile registry,
        /// trial service, step-up verifier and audit logger are not injected here; they are
        /// resolved per request inside the actions that use them.
        /// </summary>
        public UsuariosController(AlvaVanContext context, NorsaRo.API.Services.IEmailService emailService, NorsaRo.API.Services.IDiscordNotificationService discordService, NorsaRo.API.Services.IPluggyConnectionCleaner pluggyCleaner, ILogger<UsuariosController> logger, ISensitiveDataProtector sensitiveDataProtector, IMercadoPagoClient mp)
        {
            _context = context;
            _emailService = emailService;
            _discordService = discordService;
            _pluggyCleaner = pluggyCleaner;
            _logger = logger;
            _sensitiveDataProtector = sensitiveDataProtector;
            _mp = mp;
        }
        // GET: api/Usuarios
        [HttpGet]
        [Authorize(Roles = "Admin")] // Only Admin can list all users
        public async Task<ActionResult<IEnumerable<UsuarioDTO>>> GetUsuarios()
        {
            // AsNoTracking plus Select(ProjetarUsuario) lets EF translate the projection into SQL.
            // Only the DTO columns of every user row are loaded, and no entities are tracked.
            return await _context.Usuarios.AsNoTracking().Select(ProjetarUsuario).ToListAsync();
        }

        // GET: api/Usuarios/{id}
        [HttpGet("{id}")]
        public async Task<ActionResult<UsuarioDTO>> GetUsuario(short id)
        {
            // Authorization Check: Allow self or Admin
            var userIdClaim = User.FindFirst("UsuarioId");
            // Forbids when the claim is missing, or when its text differs from the route id and
            // the caller is not Admin. For example, claim "7" on route 7 passes for anyone, while
            // claim "7" on route 8 passes only for Admin. The match is textual, so a claim of "07"
            // does not equal id 7.
            if (userIdClaim == null || (userIdClaim.Value != id.ToString() && !User.IsInRole("Admin")))
            {
                return Forbid();
            }

            // Filtering before the projection keeps this a single-row SQL select.
            // FirstOrDefaultAsync yields null when no row has this id, and that null becomes the
            // 404 below.
            var usuario = await _context.Usuarios.AsNoTracking().Where(u => u.UsuarioId == id).Select(ProjetarUsuario).FirstOrDefaultAsync();

            if (usuario == null)
            {
                return NotFound();
            }

            // The implicit conversion of ActionResult<T> turns the DTO into a 200 response with it
            // as the body.
            return usuario;
        }

        // PUT: api/Usuarios/{id}
        [HttpPut("{id}")]
        public async Task<IActionResult> PutUsuario(short id, [FromBody] UsuarioUpdateDTO usuarioDto)
        {
            // The body id must equal the route id before authorization or lookup run, so a
            // mismatch is a 400 even for an Admin.
            if (id != usuarioDto.UsuarioId)
            {
                return BadRequest("ID mismatch");
            }

            // Authorization Check
            var userIdClaim = User.FindFirst("UsuarioId");
            // Same self-or-Admin rule as GetUsuario, applied after the id check.
            if (userIdClaim == null || (userIdClaim.Value != id.ToString() && !User.IsInRole("Admin")))
            {
                return Forbid();
            }

            // FindAsync returns a tracked entity, so the assignments below become an UPDATE of the
            // changed columns at SaveChangesAsync without any Update call.
            var existingUser = await _context.Usuarios.FindAsync(id);
            if (existingUser == null)
            {
                return NotFound();
            }

            // Map provided properties only
            if (usuarioDto.UsuarioNome != null) existingUser.UsuarioNome = usuarioDto.UsuarioNome;
            if (usuarioDto.UsuarioSobrenome != null) existingUser.UsuarioSobrenome = usuarioDto.UsuarioSobrenome;
            if (usuarioDto.UsuarioTelefone != null) existingUser.UsuarioTelefone = usuarioDto.UsuarioTelefone;
            if (usuarioDto.UsuarioCelular != null) existingUser.UsuarioCelular = usuarioDto.UsuarioCelular;
            // The strings above use null to mean "not sent", so an empty string still overwrites
            // the stored value. The date is nullable in the DTO, and HasValue plays the same role
            // for it.
            if (usuarioDto.UsuarioDataNascimento.HasValue) existingUser.UsuarioDataNascimento = usuarioDto.UsuarioDataNascimento.Value;

            // O status (Ativo/Inativo) só pode ser alterado por administradores.
            var podeAlterarStatus = User.IsInRole("Admin");

            // v50 (Trial): Captura transição de status ANTES de mutar, para detectar ATIVAÇÃO no update.
            var ativouAgora = podeAlterarStatus && usuarioDto.UsuarioStatus == true && existingUser.UsuarioStatus == false;

            // Permite atualizar o status (Ativo/Inativo).
            if (podeAlterarStatus && usuarioDto.UsuarioStatus.HasValue) existingUser.UsuarioStatus = usuarioDto.UsuarioStatus.Value;
            // Unlike the status, the first-access flag can be changed by the user themself as well
            // as by an Admin.
            if (usuarioDto.UsuarioPrimeiroAcesso.HasValue) existingUser.UsuarioPrimeiroAcesso = usuarioDto.UsuarioPrimeiroAcesso.Value;
            
            // ReferralSource is tested with IsNullOrEmpty rather than a null check, so an empty
            // string leaves the stored value as it was.
            if (!string.IsNullOrEmpty(usuarioDto.ReferralSource)) existingUser.ReferralSource = usuarioDto.ReferralSource;

            try
            {
                // One save covers all mapped fields. It runs before the registry refresh and the
                // trial grant, so both of those act on data that is already persisted.
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // On a concurrency conflict the row is checked again. If it no longer exists the
                // caller gets 404; otherwise the exception propagates and the request fails with a
                // server error.
                if (!UsuarioExists(id))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }

            // Desktop: the Perfis list (and its delete check) names a profile by the registry's copy of the name.
            var registro = HttpContext.RequestServices.GetService<NorsaRo.API.Services.Desktop.IProfileRegistry>();
            // The registry is optional: GetService returns null when it is not registered, and the
            // null-conditional test then skips it. A name is refreshed only for users already
            // registered, only when this request sent a name, and the stored copy is the trimmed
            // value just saved.
            if (usuarioDto.UsuarioNome != null && registro?.IsRegistered(id) == true) registro.Register(id, existingUser.UsuarioNome.Trim());

            // v50 (Trial): na ativação (Status false→true) via update, tenta conceder o trial.
            if (ativouAgora)
            {
                // ativouAgora was computed before the status was assigned, so it is true only when
                // an Admin sent true for a user stored as false. Sending true for an already
                // active user does not grant again. The helper catches its own errors, so the 204
                // below is unaffected.
                await ConcederTrialNaAtivacaoAdminAsync(existingUser);
            }

            // The 204 is returned whether or not the trial was actually granted.
            return NoContent();
        }

        // Concede o trial na ativação via PUT, gateado pelo master switch TRIAL_AUTO_SIGNUP.
        // Falhas são engolidas e só logadas — nunca derrubam o update.
        private async Task ConcederTrialNaAtivacaoAdminAsync(Usuario user)
        {
            // The parameter read, the service resolution and the grant are all inside the try, so
            // any exception from them is only logged as a warning.
            try
            {
                // The key is trimmed on the database side before comparison, so a stored id with
                // trailing spaces still matches. When no row exists the result is null.
                var enabled = await _context.Parametros.AsNoTracking()
                    .Where(p => p.ParametroId.Trim() == "TRIAL_AUTO_SIGNUP")
                    .Select(p => p.ParametroValor)
                    .FirstOrDefaultAsync();
                // Null is treated as "", and the value is trimmed, so only "1" (possibly padded
                // with spaces) lets the grant proceed. Values such as "0", "true" or a missing row
                // return silently.
                if ((enabled ?? "").Trim() != "1")
                {
                    return;
                }

                // Resolved from the request's service provider. When no ITrialService is
                // registered, the grant is skipped without any log entry.
                var trialService = HttpContext.RequestServices.GetService<NorsaRo.API.Services.Conversao.ITrialService>();
                if (trialService == null)
                {
                    return;
                }

                // The outcome is logged whether or not the grant succeeded. A refusal reported
                // through result is not an exception, so it never reaches the catch below.
                var result = await trialService.GrantAsync(user.UsuarioId, "ADMIN_ACTIVATION", default);
                _logger.LogInformation(
                    "[TRIAL] Ativacao por admin: usuario {UserId} granted={Granted} reason={Reason} openFinance={Of}.",
                    user.UsuarioId,
                    result.Granted,
                    result.Reason,
                    result.OpenFinanceGranted);
            }
            catch (Exception ex)
            {
                // PutUsuario has already saved by the time this runs and still returns 204 after
                // this warning.
                _logger.LogWarning(ex, "[TRIAL] Concessao na ativacao por admin falhou (nao-fatal).");
            }
        }

        // DELETE: api/Usuarios/{id}
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteUsuario(short id)
        {
             // Authorization Check
             var userIdClaim = User.FindFirst("UsuarioId");
             // Same self-or-Admin rule as the other id-based actions.
             if (userIdClaim == null || (userIdClaim.Value != id.ToString() && !User.IsInRole("Admin")))
             {
                 return Forbid();
             }

            // Only the Usuario row is removed here; dependent tables are not touched by this
            // action. Whether the delete succeeds therefore depends on the foreign-key behaviour
            // configured for those relations.
            var usuario = await _context.Usuarios.FindAsync(id);
            if (usuario == null)
            {
                return NotFound();
            }

            _context.Usuarios.Remove(usuario);
            // There is no try/catch, so a database error from the delete surfaces as a server
            // error.
            await _context.SaveChangesAsync();

            return NoContent();
        }

        private bool UsuarioExists(short id)
        {
            // Used only by the concurrency handler in PutUsuario. It runs a fresh synchronous
            // query instead of reading the tracked entity.
            return _context.Usuarios.Any(e => e.UsuarioId == id);
        }

        // GET: api/Usuarios/me/account-status
        [HttpGet("me/account-status")]
        public async Task<ActionResult<AccountStatusDTO>> GetMyAccountStatus()
        {
            var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            // The claim must parse as a short, the type of the key. A non-numeric or out-of-range
            // value such as "40000" yields 401, whereas the id-route actions answer 403.
            if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out var userId))
            {
                return Unauthorized();
            }

            var user = await _context.Usuarios.FindAsync(userId);
            if (user == null) return NotFound();

            // A subscription counts as active when BillUsuarioStatus is set and its lifecycle is
            // none of CANCELED, EXPIRED or REVOKED. Any other lifecycle value passes the filter.
            var activeSubscriptions = await _context.BillUsuarios
                .Include(b => b.Bill)
                .Where(b =>
                    b.UsuarioId == userId &&
                    b.BillUsuarioStatus &&
                    b.LifecycleStatus != "CANCELED" &&
                    b.LifecycleStatus != "EXPIRED" &&
                    b.LifecycleStatus != "REVOKED")
                .Select(b => new ActiveSubscriptionDTO
                {
                    BillId = b.BillId,
                    BillName = b.Bill != null ? b.Bill.BillNombre : b.BillUsuarioDescricao,
                    Provider = b.Provider ?? string.Empty,
                    LifecycleStatus = b.LifecycleStatus,
                    AutoRenew = b.AutoRenew,
                    ExpirationDate = b.ExpirationDate,
                    CanCancelHere = b.Provider == "MERCADO_PAGO"
                })
                .ToListAsync();

            // HasPassword is true only when a local hash is stored; DeactivateAccount uses the
            // same test to decide whether to ask for the password. CanCancelHere marks
            // MERCADO_PAGO rows, the only provider that DeactivateAccount cancels remotely.
            return Ok(new AccountStatusDTO
            {
                HasPassword = !string.IsNullOrEmpty(user.SenhaHash),
                ActiveSubscriptions = activeSubscriptions
            });
        }

        // POST: api/Usuarios/deactivate
        // Soft-deletes the user (UsuarioStatus=false), purges all personal data, and sends a Discord notification.
        [HttpPost("deactivate")]
        [EnableRateLimiting("auth")]
        public async Task<IActionResult> DeactivateAccount([FromBody] DeactivateAccountRequest request)
        {
            var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            // Same claim parsing as GetMyAccountStatus, so a missing or non-short claim ends in
            // 401 before any data is read.
            if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out var userId))
            {
                return Unauthorized();
            }

            var user = await _context.Usuarios.FindAsync(userId);
            if (user == null) return NotFound();

            // For local-password accounts: verify the supplied password before proceeding.
            if (!string.IsNullOrEmpty(user.SenhaHash))
            {
                // An empty password fails before BCrypt is called. Otherwise BCrypt.Verify checks
                // the plain text against the stored hash. Accounts without a hash never reach this
                // check.
                if (string.IsNullOrEmpty(request.Password) || !BCrypt.Net.BCrypt.Verify(request.Password, user.SenhaHash))
                {
                    _logger.LogWarning("[DEACTIVATE] User {UserId} failed password check.", userId);
                    // The error code lets a client tell a wrong password apart from a missing
                    // session, which gets a bare 401 above.
                    return Unauthorized(new { Error = "WRONG_PASSWORD", Message = "Senha incorreta. A conta não foi excluída." });
                }
            }
            else
            {
                _logger.LogInformation("[DEACTIVATE] User {UserId} has no local password (external login) — skipping re-auth.", userId);
            }

            // === Assinatura Premium ===
            // Canal web (Mercado Pago): cancela o preapproval aqui mesmo.
            // Canais nativos (Apple/Google): devolvemos a lista para o usuário cancelar na loja.
            var pendingStoreCancellations = new List<PendingStoreCancellationDTO>();

            // Uses the same active filter as GetMyAccountStatus. The rows are tracked, so the
            // cancellation fields set below are written by the SaveChangesAsync inside the
            // transaction further down.
            var subscriptionsToCancel = await _context.BillUsuarios
                .Include(b => b.Bill)
                .Where(b =>
                    b.UsuarioId == userId &&
                    b.BillUsuarioStatus &&
                    b.LifecycleStatus != "CANCELED" &&
                    b.LifecycleStatus != "EXPIRED" &&
                    b.LifecycleStatus != "REVOKED")
                .ToListAsync();

            // This loop runs before the transaction opens. A remote cancellation that succeeds is
            // therefore not undone if the purge later rolls back, while its local status change is
            // persisted only if the transaction commits.
            foreach (var sub in subscriptionsToCancel)
            {
                // Only MERCADO_PAGO rows with a non-blank provider id are cancelled remotely. A
                // MERCADO_PAGO row without an id also fails the store check below, so it is
                // neither cancelled nor listed.
                if (sub.Provider == "MERCADO_PAGO" && !string.IsNullOrWhiteSpace(sub.ProviderSubscriptionId))
                {
                    try
                    {
                        await _mp.CancelPreapprovalAsync(sub.ProviderSubscriptionId);
                        // The local row is marked CANCELED only after the remote call returns
                        // without throwing.
                        sub.LifecycleStatus = "CANCELED";
                        sub.AutoRenew = false;
                        sub.CanceledAt = DateTime.UtcNow;
                        sub.CancelReason = "Account deactivation";
                        sub.UpdatedAt = DateTime.UtcNow;
                        _logger.LogInformation("[DEACTIVATE] Canceled MP preapproval {SubId} for user {UserId}.", sub.ProviderSubscriptionId, userId);

                        // This inner try keeps a notification failure from being caught by the
                        // outer catch, which would wrongly report the subscription as not
                        // cancelled.
                        try
                        {
                            // Mercado Pago é o provedor exclusivo na Web
                            await _discordService.SendPremiumCancelledNotificationAsync(user.UsuarioNome, user.UsuarioEmail, sub.Bill?.BillNombre ?? "Premium", "Mercado Pago (Deactivate)", sub.ExpirationDate);
                        }
                        catch (Exception discordEx)
                        {
                            _logger.LogError(discordEx, "[DEACTIVATE] Discord notify failed for MP cancel sub={SubId}", sub.ProviderSubscriptionId);
                        }
                    }
                    catch (Exception mpEx)
                    {
                        _logger.LogError(mpEx, "[DEACTIVATE] Failed to cancel MP preapproval {SubId} for user {UserId}.", sub.ProviderSubscriptionId, userId);
                        // A failed remote cancellation is reported to the client as pending under
                        // MERCADO_PAGO. The row keeps its previous lifecycle.
                        pendingStoreCancellations.Add(new PendingStoreCancellationDTO
                        {
                            Provider = "MERCADO_PAGO",
                            BillName = sub.Bill?.BillNombre ?? sub.BillUsuarioDescricao,
                            ExpirationDate = sub.ExpirationDate
                        });
                    }
                    continue;
                }

                // Store subscriptions are only listed for the user; their rows stay as they are.
                // Providers other than these values and MERCADO_PAGO are skipped entirely.
                if (sub.Provider == "APPLE" || sub.Provider == "GOOGLE" || sub.Provider == "GOOGLE_LEGACY")
                {
                    pendingStoreCancellations.Add(new PendingStoreCancellationDTO
                    {
                        Provider = sub.Provider,
                        BillName = sub.Bill?.BillNombre ?? sub.BillUsuarioDescricao,
                        ExpirationDate = sub.ExpirationDate
                    });
                }
            }

            // using var disposes the transaction when the method exits. If neither CommitAsync nor
            // RollbackAsync has run by then, disposal rolls it back.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Called first, while the Pluggy connection rows still exist. The RemoveRange
                // calls below only load and mark entities; nothing is deleted until
                // SaveChangesAsync.
                await _pluggyCleaner.CleanupAsync(userId, "Account deactivation/purge");
                // Purge personal/financial data (LGPD-style hard purge)
                _context.MetaDepositos.RemoveRange(_context.MetaDepositos.Where(x => x.UsuarioId == userId));
                // Passing an IQueryable to RemoveRange enumerates it, so each of these lines runs
                // a SELECT now and marks the loaded rows Deleted. The order of these lines does
                // not fix the order of the DELETE statements, which EF Core derives from the
                // model's relationships at save time.
                _context.Metas.RemoveRange(_context.Metas.Where(x => x.UsuarioId == userId));
                _context.CarneLeoDeducaoVinculos.RemoveRange(_context.CarneLeoDeducaoVinculos.Where(x => x.UsuarioId == userId));
                _context.CarneLeoMensal.RemoveRange(_context.CarneLeoMensal.Where(x => x.UsuarioId == userId));
                _context.InvestimentoSimulacoes.RemoveRange(_context.InvestimentoSimulacoes.Where(x => x.UsuarioId == userId));
                _context.CategorizacaoRegras.RemoveRange(_context.CategorizacaoRegras.Where(x => x.UsuarioId == userId));
                // Sharing rows are removed whether this user is the owner or the guest, so other
                // users also lose shares that involve this account.
                _context.ContaCompartilhamentos.RemoveRange(
                    _context.ContaCompartilhamentos.Where(g => g.OwnerUsuarioId == userId || g.ConvidadoUsuarioId == userId));
                _context.MovimentacaoAutorias.RemoveRange(
                    _context.MovimentacaoAutorias.Where(a => a.OwnerUsuarioId == userId));
                // Authorship rows in other owners' accounts are kept; only the references to this
                // user are set to null. For example, a row owned by user 5, created by this user 9
                // and updated by 5 keeps updated-by 5 and gets created-by null.
                foreach (var outra in _context.MovimentacaoAutorias.Where(a => a.OwnerUsuarioId != userId && (a.CriadoPorUsuarioId == userId || a.AtualizadoPorUsuarioId == userId)))
                {
                    if (outra.CriadoPorUsuarioId == userId) outra.CriadoPorUsuarioId = null;
                    if (outra.AtualizadoPorUsuarioId == userId) outra.AtualizadoPorUsuarioId = null;
                }
                _context.Movimentacaos.RemoveRange(_context.Movimentacaos.Where(x => x.UsuarioId == userId));
                _context.MovDuplicadas.RemoveRange(_context.MovDuplicadas.Where(x => x.UsuarioId == userId));
                
                // Plans are loaded together with their categories and subcategories, so the child
                // collections are in memory to be removed explicitly in the loop below.
                var plans = await _context.Planejamentos
                    .Include(p => p.PlanejamentoCategoria)
                        .ThenInclude(pc => pc.PlanejamentoSubCategoria)
                    .Where(x => x.UsuarioId == userId)
                    .ToListAsync();
                    
                foreach (var p in plans)
                {
                    foreach (var pc in p.PlanejamentoCategoria)
                    {
                        _context.PlanejamentoSubCategoria.RemoveRange(pc.PlanejamentoSubCategoria);
                    }
                    _context.PlanejamentoCategoria.RemoveRange(p.PlanejamentoCategoria);
                    
                    // Monthly results are matched on both user and plan id, which means one query
                    // per plan.
                    _context.PlanejamentoResultadoMes.RemoveRange(
                        _context.PlanejamentoResultadoMes.Where(r => r.UsuarioId == userId && r.PlanejamentoId == p.PlanejamentoId));
                }
                _context.Planejamentos.RemoveRange(plans);
                _context.DespesaFiixas.RemoveRange(_context.DespesaFiixas.Where(x => x.UsuarioId == userId));
                
                // OFX transactions link to an import id rather than a user id, so the ids are
                // collected first. Contains becomes an SQL IN list, and the step is skipped when
                // the user has no imports.
                var ofxImportIds = await _context.OfxImports.Where(x => x.UsuarioId == userId).Select(x => x.OfxImportId).ToListAsync();
                if (ofxImportIds.Any())
                {
                    _context.OfxTransactions.RemoveRange(_context.OfxTransactions.Where(x => ofxImportIds.Contains(x.OfxImportId)));
                }
                _context.OfxImports.RemoveRange(_context.OfxImports.Where(x => x.UsuarioId == userId));
                
                _context.ContaSaldoHistoricos.RemoveRange(_context.ContaSaldoHistoricos.Where(x => x.UsuarioId == userId));
                _context.ContaSaldos.RemoveRange(_context.ContaSaldos.Where(x => x.UsuarioId == userId));
                // Credits are matched on CcusuarioId alone, so every credit row of this user is
                // removed regardless of which account it belongs to.
                _context.ContaCreditos.RemoveRange(_context.ContaCreditos.Where(x => x.CcusuarioId == userId));
                
                _context.PluggyTransactions.RemoveRange(_context.PluggyTransactions.Where(x => x.UsuarioId == userId));
                _context.PluggyAccountMappings.RemoveRange(_context.PluggyAccountMappings.Where(x => x.UsuarioId == userId));
                _context.PluggyCategoryMappings.RemoveRange(_context.PluggyCategoryMappings.Where(x => x.UsuarioId == userId));
                _context.PluggyUsageLogs.RemoveRange(_context.PluggyUsageLogs.Where(x => x.UsuarioId == userId));
                _context.PluggyConnections.RemoveRange(_context.PluggyConnections.Where(x => x.UsuarioId == userId));
                
                // The remaining per-user tables follow, each selected by its user column. That
                // column is named UserId on SupportDatabaseFiles and NotificacaoLogUsuarioId on
                // NotificacaoLogs.
                _context.Conta.RemoveRange(_context.Conta.Where(x => x.UsuarioId == userId));
                _context.Subcategoria.RemoveRange(_context.Subcategoria.Where(x => x.UsuarioId == userId));
                _context.Categoria.RemoveRange(_context.Categoria.Where(x => x.UsuarioId == userId));
                _context.CategoriaIndices.RemoveRange(_context.CategoriaIndices.Where(x => x.UsuarioId == userId));
                _context.AlertaUsuarios.RemoveRange(_context.AlertaUsuarios.Where(x => x.UsuarioId == userId));
                _context.ConfiguracaoAlertas.RemoveRange(_context.ConfiguracaoAlertas.Where(x => x.UsuarioId == userId));
                _context.NovidadeVisualizacoes.RemoveRange(_context.NovidadeVisualizacoes.Where(x => x.UsuarioId == userId));
                _context.UsuarioLogs.RemoveRange(_context.UsuarioLogs.Where(x => x.UsuarioId == userId));
                _context.DeviceUsuarios.RemoveRange(_context.DeviceUsuarios.Where(x => x.UsuarioId == userId));
                _context.Usuarionotificacaos.RemoveRange(_context.Usuarionotificacaos.Where(x => x.UsuarioId == userId));
                _context.NotificacaoLogs.RemoveRange(_context.NotificacaoLogs.Where(x => x.NotificacaoLogUsuarioId == userId));
                _context.Filtros.RemoveRange(_context.Filtros.Where(x => x.UsuarioId == userId));
                _context.Avisos.RemoveRange(_context.Avisos.Where(x => x.UsuarioId == userId));
                _context.SupportDatabaseFiles.RemoveRange(_context.SupportDatabaseFiles.Where(x => x.UserId == userId));
                _context.ProdutoUsuarios.RemoveRange(_context.ProdutoUsuarios.Where(x => x.UsuarioId == userId));
                _context.ServicoUsuarios.RemoveRange(_context.ServicoUsuarios.Where(x => x.UsuarioId == userId));
                _context.Venda1s.RemoveRange(_context.Venda1s.Where(x => x.UsuarioId == userId));
                _context.PropriedadeCustos.RemoveRange(_context.PropriedadeCustos.Where(x => x.UsuarioId == userId));
                _context.PropriedadeFotos.RemoveRange(_context.PropriedadeFotos.Where(x => x.UsuarioId == userId));
                _context.Propriedades.RemoveRange(_context.Propriedades.Where(x => x.UsuarioId == userId));

                // Log deletion reason
                var deletionLog = new NorsaRo.API.Models.UsuarioExclusaoLog
                {
                    UsuarioId = userId,
                    ExclusaoMotivo = !string.IsNullOrEmpty(request.Reason) ? request.Reason.Substring(0, Math.Min(request.Reason.Length, 50)) : "Unknown",
                    ExclusaoDescricao = !string.IsNullOrEmpty(request.Description) ? request.Description.Substring(0, Math.Min(request.Description.Length, 255)) : null,
                    // Stored as naive local DateTime (UTC-3).
                    ExclusaoData = DateTime.UtcNow.AddHours(-3),
                };
                // The reason is cut to its first 50 characters and the description to its first
                // 255; a 70-character reason, for example, keeps characters 0 to 49. An empty
                // reason is stored as "Unknown" and an empty description as null. The log row
                // joins the same transaction, so it exists only if the purge commits.
                _context.UsuarioExclusaoLogs.Add(deletionLog);

                // Soft-delete: mark inactive
                user.UsuarioStatus = false;

                // This one save sends every delete, the nulled authorship references, the
                // subscription cancellations, the log insert and the status change. The commit
                // right after makes them all land together.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                // Notify Discord inside try so a Discord failure doesn't affect the response
                try
                {
                    // The reason and description are combined, untruncated, for the notification;
                    // reason "Preço" with description "caro" gives "Preço (caro)". Without a
                    // reason the text starts with "Não informado".
                    var motivoStr = !string.IsNullOrEmpty(request.Reason) ? request.Reason : "Não informado";
                    if (!string.IsNullOrEmpty(request.Description)) motivoStr += $" ({request.Description})";
                    await _discordService.SendUserDeletedNotificationAsync(user.UsuarioNome, user.UsuarioEmail, motivoStr);
                }
                catch (Exception) { /* Discord is best-effort */ }

                // The 200 carries the subscriptions the user still has to cancel in a store, or
                // whose remote cancellation failed. An empty list means nothing is pending.
                return Ok(new
                {
                    Message = "Conta desativada e dados excluídos com sucesso.",
                    PendingStoreCancellations = pendingStoreCancellations
                });
            }
            catch (Exception ex)
            {
                // Rolls back every pending delete and the status change; remote cancellations
                // already done are not reverted. EF wraps database errors, so the inner message,
                // when there is one, names the actual failure.
                await transaction.RollbackAsync();
                var inner = ex.InnerException?.Message ?? ex.Message;
                _logger.LogError(ex, "[DEACTIVATE] User {UserId} failed: {Inner}", userId, inner);
                return StatusCode(500, new { Message = "Erro ao desativar conta. Tente novamente.", Detail = inner });
            }
        }
        
        // POST: api/Usuarios/purge-data
        // Hard delete de todos os dados pessoais vinculados ao usuario autenticado.
        // Nao desativa a conta — apenas apaga os registros.
        // A operacao ocorre em uma unica transacao; se algo falhar, nada e apagado.
        [HttpPost("purge-data")]
        [EnableRateLimiting("auth")]
        public async Task<IActionResult> PurgeMyData(
            [FromBody] PurgeDataRequest request,
            [FromServices] NorsaRo.API.Services.Conversao.IStepUpVerifier stepUp,
            [FromServices] NorsaRo.API.Services.IAppAuditLogger audit)
        {
            var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            // Same claim parsing as deactivation: an unparseable claim gives 401 and a missing
            // user gives 404, both before any step-up check.
            if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out var userId))
                return Unauthorized();

            var user = await _context.Usuarios.FindAsync(userId);
            if (user == null)
                return NotFound();

            // v44 (Compliance): operação destrutiva irreversível — exige reautenticação
            // antes de disparar o purge.
            var reauth = await stepUp.VerifyAsync(userId, request?.Password, request?.Totp);
            // The password and TOTP come from the body. If the body is null, the null-conditional
            // access passes nulls and leaves the decision to the verifier.
            if (!reauth.Ok)
            {
                _logger.LogWarning(
                    "[PURGE] User {UserId} reprovado na reautenticacao: {Erro}.",
                    userId,
                    reauth.Erro);
                // A failed check is both logged and audited before any data is touched, and the
                // caller receives the verifier's own error code and message.
                await audit.LogWarnAsync("EXPORT", "PURGE_STEP_UP_FAILED", "Purga de dados barrada por reautenticação.", userId);
                return Unauthorized(new { Erro = reauth.Erro, Mensagem = reauth.Mensagem });
            }
            // Success is audited with the verification method before the transaction starts. The
            // entry therefore exists even if the purge fails and rolls back later.
            await audit.LogAsync(new NorsaRo.API.Services.AppAuditEntry
            {
                Source = "EXPORT",
                Operation = "PURGE_DATA",
                Status = "OK",
                UsuarioId = userId,
                Action = reauth.Metodo
            });

            // Maps a table label to the number of rows removed. A label is added only when at
            // least one row matched, so counts.Count is the number of tables actually touched.
            var counts = new Dictionary<string, int>();

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Same cleaner call and reason text as deactivation, made before the Pluggy rows
                // are loaded for deletion.
                await _pluggyCleaner.CleanupAsync(userId, "Account deactivation/purge");
                // Unlike DeactivateAccount, each table is loaded into a list first so its Count
                // can be recorded. RemoveRange on the list then marks those entities Deleted.
                var depositos = await _context.MetaDepositos.Where(x => x.UsuarioId == userId).ToListAsync();
                if (depositos.Any())
                {
                    _context.MetaDepositos.RemoveRange(depositos);
                    counts["MetaDepositos"] = depositos.Count;
                }

                var metas = await _context.Metas.Where(x => x.UsuarioId == userId).ToListAsync();
                if (metas.Any())
                {
                    _context.Metas.RemoveRange(metas);
                    counts["Metas"] = metas.Count;
                }

                var deducaoVinculos = await _context.CarneLeoDeducaoVinculos.Where(x => x.UsuarioId == userId).ToListAsync();
                if (deducaoVinculos.Any())
                {
                    _context.CarneLeoDeducaoVinculos.RemoveRange(deducaoVinculos);
                    counts["CarneLeoDeducaoVinculos"] = deducaoVinculos.Count;
                }

                var carneLeo = await _context.CarneLeoMensal.Where(x => x.UsuarioId == userId).ToListAsync();
                if (carneLeo.Any())
                {
                    _context.CarneLeoMensal.RemoveRange(carneLeo);
                    counts["CarneLeoMensal"] = carneLeo.Count;
                }

                var simulacillos = await _context.InvestimentoSimulacoes.Where(x => x.UsuarioId == userId).ToListAsync();
                if (simulacillos.Any())
                {
                    _context.InvestimentoSimulacoes.RemoveRange(simulacillos);
                    counts["InvestimentoSimulacoes"] = simulacillos.Count;
                }

                var regras = await _context.CategorizacaoRegras.Where(x => x.UsuarioId == userId).ToListAsync();
                if (regras.Any())
                {
                    _context.CategorizacaoRegras.RemoveRange(regras);
                    counts["CategorizacaoRegras"] = regras.Count;
                }

                // Shares are removed whether this user is the owner or the guest, as in
                // deactivation.
                var grupos = await _context.ContaCompartilhamentos
                    .Where(g => g.OwnerUsuarioId == userId || g.ConvidadoUsuarioId == userId)
                    .ToListAsync();
                if (grupos.Any())
                {
                    _context.ContaCompartilhamentos.RemoveRange(grupos);
                    counts["ContaCompartilhamentos"] = grupos.Count;
                }

                var autoriasAsOwner = await _context.MovimentacaoAutorias
                    .Where(a => a.OwnerUsuarioId == userId)
                    .ToListAsync();
                if (autoriasAsOwner.Any())
                {
                    _context.MovimentacaoAutorias.RemoveRange(autoriasAsOwner);
                    counts["MovimentacaoAutorias"] = autoriasAsOwner.Count;
                }

                // Em outras contas (owner!=userId), zere a referencia deste usuario
                // caso ele tenha sido o criador/atualizador de alguma movimentacao
                // compartilhada. Melhor esforco — nao remove a movimentacao inteira.
                var autoriasReferentes = await _context.MovimentacaoAutorias
                    .Where(a => a.OwnerUsuarioId != userId &&
                                (a.CriadoPorUsuarioId == userId || a.AtualizadoPorUsuarioId == userId))
                    .ToListAsync();
                // References to this user in other owners' authorship rows are set to null, as in
                // deactivation. These updates do not add to counts.
                foreach (var ano in autoriasReferentes)
                {
                    if (ano.CriadoPorUsuarioId == userId) ano.CriadoPorUsuarioId = null;
                    if (ano.AtualizadoPorUsuarioId == userId) ano.AtualizadoPorUsuarioId = null;
                }

                var movs = await _context.Movimentacaos.Where(x => x.UsuarioId == userId).ToListAsync();
                if (movs.Any())
                {
                    _context.Movimentacaos.RemoveRange(movs);
                    counts["Movimentacoes"] = movs.Count;
                }

                var movsDup = await _context.MovDuplicadas.Where(x => x.UsuarioId == userId).ToListAsync();
                if (movsDup.Any())
                {
                    _context.MovDuplicadas.RemoveRange(movsDup);
                    counts["MovDuplicadas"] = movsDup.Count;
                }

                var plans = await _context.Planejamentos
                    .Include(p => p.PlanejamentoCategoria)
                        .ThenInclude(pc => pc.PlanejamentoSubCategoria)
                    .Where(x => x.UsuarioId == userId)
                    .ToListAsync();

                // The whole plan block, including the intermediate save below, runs only when the
                // user has at least one plan.
                if (plans.Any())
                {
                    int subC = 0, catC = 0, resC = 0;
                    foreach (var p in plans)
                    {
                        foreach (var pc in p.PlanejamentoCategoria)
                        {
                            subC += pc.PlanejamentoSubCategoria.Count;
                            _context.PlanejamentoSubCategoria.RemoveRange(pc.PlanejamentoSubCategoria);
                        }
                        catC += p.PlanejamentoCategoria.Count;
                        _context.PlanejamentoCategoria.RemoveRange(p.PlanejamentoCategoria);

                        var results = await _context.PlanejamentoResultadoMes
                            .Where(r => r.UsuarioId == userId && r.PlanejamentoId == p.PlanejamentoId)
                            .ToListAsync();
                        resC += results.Count;
                        _context.PlanejamentoResultadoMes.RemoveRange(results);
                    }
                    
                    // This intermediate save sends the subcategory, category and monthly-result
                    // deletions before the plans are marked, so the children leave the database
                    // first. It also flushes everything marked earlier in this method. A later
                    // failure still rolls all of it back through the transaction.
                    await _context.SaveChangesAsync();
                    _context.Planejamentos.RemoveRange(plans);
                    counts["PlanejamentoSubCategoria"] = subC;
                    counts["PlanejamentoCategoria"] = catC;
                    counts["PlanejamentoResultadoMes"] = resC;
                    counts["Planejamentos"] = plans.Count;
                }

                var fixas = await _context.DespesaFiixas.Where(x => x.UsuarioId == userId).ToListAsync();
                if (fixas.Any())
                {
                    _context.DespesaFiixas.RemoveRange(fixas);
                    counts["DespesasFixas"] = fixas.Count;
                }

                // Import ids are read first because OFX transactions reference imports, not users.
                // Transactions are counted only when some match.
                var ofxIds = await _context.OfxImports.Where(x => x.UsuarioId == userId).Select(x => x.OfxImportId).ToListAsync();
                if (ofxIds.Any())
                {
                    var ofxTx = await _context.OfxTransactions.Where(x => ofxIds.Contains(x.OfxImportId)).ToListAsync();
                    if (ofxTx.Any())
                    {
                        _context.OfxTransactions.RemoveRange(ofxTx);
                        counts["OfxTransactions"] = ofxTx.Count;
                    }
                }
                // The imports are queried again as entities after their transactions have been
                // marked.
                var imports = await _context.OfxImports.Where(x => x.UsuarioId == userId).ToListAsync();
                if (imports.Any())
                {
                    _context.OfxImports.RemoveRange(imports);
                    counts["OfxImports"] = imports.Count;
                }

                var saldoHist = await _context.ContaSaldoHistoricos.Where(x => x.UsuarioId == userId).ToListAsync();
                if (saldoHist.Any())
                {
                    _context.ContaSaldoHistoricos.RemoveRange(saldoHist);
                    counts["ContaSaldoHistoricos"] = saldoHist.Count;
                }

                var saldo = await _context.ContaSaldos.Where(x => x.UsuarioId == userId).ToListAsync();
                if (saldo.Any())
                {
                    _context.ContaSaldos.RemoveRange(saldo);
                    counts["ContaSaldos"] = saldo.Count;
                }

                // Accounts are loaded early because credits are filtered by user and by these
                // account ids. A credit row with this CcusuarioId but another account id is
                // therefore not removed here. The accounts themselves are marked only after the
                // Pluggy tables.
                var contas = await _context.Conta.Where(x => x.UsuarioId == userId).ToListAsync();
                if (contas.Any())
                {
                    var contaIds = contas.Select(c => c.ContaId).ToList();
                    var creditos = await _context.ContaCreditos
                        .Where(x => x.CcusuarioId == userId && contaIds.Contains(x.CccontaId))
                        .ToListAsync();
                    if (creditos.Any())
                    {
                        _context.ContaCreditos.RemoveRange(creditos);
                        counts["ContaCreditos"] = creditos.Count;
                    }
                }

                var pluggy = await _context.PluggyTransactions.Where(x => x.UsuarioId == userId).ToListAsync();
                if (pluggy.Any())
                {
                    _context.PluggyTransactions.RemoveRange(pluggy);
                    counts["PluggyTransactions"] = pluggy.Count;
                }
                var pluggyMap = await _context.PluggyAccountMappings.Where(x => x.UsuarioId == userId).ToListAsync();
                if (pluggyMap.Any())
                {
                    _context.PluggyAccountMappings.RemoveRange(pluggyMap);
                    counts["PluggyAccountMappings"] = pluggyMap.Count;
                }
                var pluggyCat = await _context.PluggyCategoryMappings.Where(x => x.UsuarioId == userId).ToListAsync();
                if (pluggyCat.Any())
                {
                    _context.PluggyCategoryMappings.RemoveRange(pluggyCat);
                    counts["PluggyCategoryMappings"] = pluggyCat.Count;
                }
                var pluggyLogs = await _context.PluggyUsageLogs.Where(x => x.UsuarioId == userId).ToListAsync();
                if (pluggyLogs.Any())
                {
                    _context.PluggyUsageLogs.RemoveRange(pluggyLogs);
                    counts["PluggyUsageLogs"] = pluggyLogs.Count;
                }
                var pluggyConn = await _context.PluggyConnections.Where(x => x.UsuarioId == userId).ToListAsync();
                if (pluggyConn.Any())
                {
                    _context.PluggyConnections.RemoveRange(pluggyConn);
                    counts["PluggyConnections"] = pluggyConn.Count;
                }
                // Accounts are marked after the Pluggy rows; EF orders the actual deletes at the
                // final save.
                if (contas.Any())
                {
                    _context.Conta.RemoveRange(contas);
                    counts["Contas"] = contas.Count;
                }

                var subs = await _context.Subcategoria.Where(x => x.UsuarioId == userId).ToListAsync();
                if (subs.Any())
                {
                    _context.Subcategoria.RemoveRange(subs);
                    counts["Subcategorias"] = subs.Count;
                }
                var cats = await _context.Categoria.Where(x => x.UsuarioId == userId).ToListAsync();
                if (cats.Any())
                {
                    _context.Categoria.RemoveRange(cats);
                    counts["Categorias"] = cats.Count;
                }
                var catIdx = await _context.CategoriaIndices.Where(x => x.UsuarioId == userId).ToListAsync();
                if (catIdx.Any())
                {
                    _context.CategoriaIndices.RemoveRange(catIdx);
                    counts["CategoriaIndices"] = catIdx.Count;
                }

                var alertas = await _context.AlertaUsuarios.Where(x => x.UsuarioId == userId).ToListAsync();
                if (alertas.Any())
                {
                    _context.AlertaUsuarios.RemoveRange(alertas);
                    counts["AlertaUsuarios"] = alertas.Count;
                }
                var cfgAlerta = await _context.ConfiguracaoAlertas.Where(x => x.UsuarioId == userId).ToListAsync();
                if (cfgAlerta.Any())
                {
                    _context.ConfiguracaoAlertas.RemoveRange(cfgAlerta);
                    counts["ConfiguracaoAlertas"] = cfgAlerta.Count;
                }
                var novVis = await _context.NovidadeVisualizacoes.Where(x => x.UsuarioId == userId).ToListAsync();
                if (novVis.Any())
                {
                    _context.NovidadeVisualizacoes.RemoveRange(novVis);
                    counts["NovidadeVisualizacoes"] = novVis.Count;
                }
                var userLogs = await _context.UsuarioLogs.Where(x => x.UsuarioId == userId).ToListAsync();
                if (userLogs.Any())
                {
                    _context.UsuarioLogs.RemoveRange(userLogs);
                    counts["UsuarioLogs"] = userLogs.Count;
                }
                var devices = await _context.DeviceUsuarios.Where(x => x.UsuarioId == userId).ToListAsync();
                if (devices.Any())
                {
                    _context.DeviceUsuarios.RemoveRange(devices);
                    counts["DeviceUsuarios"] = devices.Count;
                }
                var notifs = await _context.Usuarionotificacaos.Where(x => x.UsuarioId == userId).ToListAsync();
                if (notifs.Any())
                {
                    _context.Usuarionotificacaos.RemoveRange(notifs);
                    counts["Usuarionotificacoes"] = notifs.Count;
                }
                var notifLogs = await _context.NotificacaoLogs.Where(x => x.NotificacaoLogUsuarioId == userId).ToListAsync();
                if (notifLogs.Any())
                {
                    _context.NotificacaoLogs.RemoveRange(notifLogs);
                    counts["NotificacaoLogs"] = notifLogs.Count;
                }
                var filtros = await _context.Filtros.Where(x => x.UsuarioId == userId).ToListAsync();
                if (filtros.Any())
                {
                    _context.Filtros.RemoveRange(filtros);
                    counts["Filtros"] = filtros.Count;
                }
                var avisos = await _context.Avisos.Where(x => x.UsuarioId == userId).ToListAsync();
                if (avisos.Any())
                {
                    _context.Avisos.RemoveRange(avisos);
                    counts["Avisos"] = avisos.Count;
                }
                var supDb = await _context.SupportDatabaseFiles.Where(x => x.UserId == userId).ToListAsync();
                if (supDb.Any())
                {
                    _context.SupportDatabaseFiles.RemoveRange(supDb);
                    counts["SupportDatabaseFiles"] = supDb.Count;
                }
                var produtos = await _context.ProdutoUsuarios.Where(x => x.UsuarioId == userId).ToListAsync();
                if (produtos.Any())
                {
                    _context.ProdutoUsuarios.RemoveRange(produtos);
                    counts["ProdutoUsuarios"] = produtos.Count;
                }
                var servicos = await _context.ServicoUsuarios.Where(x => x.UsuarioId == userId).ToListAsync();
                if (servicos.Any())
                {
                    _context.ServicoUsuarios.RemoveRange(servicos);
                    counts["ServicoUsuarios"] = servicos.Count;
                }
                var vendas = await _context.Venda1s.Where(x => x.UsuarioId == userId).ToListAsync();
                if (vendas.Any())
                {
                    _context.Venda1s.RemoveRange(vendas);
                    counts["Vendas"] = vendas.Count;
                }
                var propCustos = await _context.PropriedadeCustos.Where(x => x.UsuarioId == userId).ToListAsync();
                if (propCustos.Any())
                {
                    _context.PropriedadeCustos.RemoveRange(propCustos);
                    counts["PropriedadeCustos"] = propCustos.Count;
                }
                var propFotos = await _context.PropriedadeFotos.Where(x => x.UsuarioId == userId).ToListAsync();
                if (propFotos.Any())
                {
                    _context.PropriedadeFotos.RemoveRange(propFotos);
                    counts["PropriedadeFotos"] = propFotos.Count;
                }
                var propriedades = await _context.Propriedades.Where(x => x.UsuarioId == userId).ToListAsync();
                if (propriedades.Any())
                {
                    _context.Propriedades.RemoveRange(propriedades);
                    counts["Propriedades"] = propriedades.Count;
                }

                // Remove tambem os registros de exclusao deste usuario
                var exclusaoLogs = await _context.UsuarioExclusaoLogs.Where(x => x.UsuarioId == userId).ToListAsync();
                // The purge also removes this user's exclusion log rows, the kind deactivation
                // writes, so no earlier deletion reason remains.
                if (exclusaoLogs.Any())
                {
                    _context.UsuarioExclusaoLogs.RemoveRange(exclusaoLogs);
                    counts["UsuarioExclusaoLogs"] = exclusaoLogs.Count;
                }

                // Final save and commit. If either one throws, the catch rolls back everything,
                // including the plan deletions flushed earlier.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                // The total sums the per-table counts; for example, 3 Metas and 12 Movimentacoes
                // give 15 rows in 2 tables. Authorship references that were only nulled are not
                // counted. The account stays active because UsuarioStatus is never changed in this
                // action.
                var totalDeletados = counts.Values.Sum();
                return Ok(new
                {
                    Message = $"Purge completo. {totalDeletados} registros deletados em {counts.Count} tabelas. Conta mantida ativa.",
                    TotalRegistros = totalDeletados,
                    Detalhes = counts
                });
            }
            catch (Exception ex)
            {
                // Unlike deactivation, this 500 response carries no exception detail; the error is
                // only logged.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Erro ao fazer purge para usuário {UserId}", userId);
                return StatusCode(500, new { Message = "Erro ao fazer purge. Tente novamente." });
            }
        }
    }
}
