/*
 * Admin-only API endpoints for the back office, restricted to the Admin role. They cover dashboard
 * counts, the LLM usage panel and clearing its logs, and user management: toggling status,
 * resetting a password, reading details and updating a user. All endpoints share the injected
 * AlvaVanContext and persist through SaveChangesAsync on it. The two private helpers handle
 * external cleanup for a user: cancelling Mercado Pago preapprovals and deleting Pluggy items.
 * They edit tracked entities or only log, and never save, so a caller must call SaveChangesAsync
 * afterwards to keep their local changes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.MercadoPago;
using NorsaRo.API.Services.Llm;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorsaRo.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "Admin")]
    public partial class AdminController : ControllerBase
    {
        /// <summary>
        /// Shared by every endpoint and by the helpers. Entities the helpers modify stay tracked
        /// here until some later SaveChangesAsync writes them.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly IEmailService _emailService;
        private readonly IPluggyApiClient _pluggyClient;
        private readonly IOneSignalService _oneSignalService;
        private readonly Microsoft.Extensions.Logging.ILogger<AdminController> _logger;
        private readonly IMercadoPagoClient _mp;
        private readonly IDiscordNotificationService _discordService;
        private readonly IMarketingSegmentService _segmentService;
        private readonly IMarketingDispatchService _dispatchService;
        private readonly ILlmPainelService _llmPainel;

        public AdminController(
            AlvaVanContext context,
            IEmailService emailService,
            IPluggyApiClient pluggyClient,
            IOneSignalService oneSignalService,
            Microsoft.Extensions.Logging.ILogger<AdminController> logger,
            IMercadoPagoClient mp,
            IDiscordNotificationService discordService,
            IMarketingSegmentService segmentService,
            IMarketingDispatchService dispatchService,
            ILlmPainelService llmPainel)
        {
            _context = context;
            _emailService = emailService;
            _pluggyClient = pluggyClient;
            _oneSignalService = oneSignalService;
            _logger = logger;
            _mp = mp;
            _discordService = discordService;
            _segmentService = segmentService;
            _dispatchService = dispatchService;
            _llmPainel = llmPainel;
        }

        /// <summary>
        /// Cancela preapprovals MP via API server-side e retorna lista de
        /// assinaturas que precisam ser canceladas pelo usuário no portal
        /// (Apple/Google — subscrições compradas pelo app do usuário só
        /// podem ser canceladas pelo próprio cliente).
        ///
        /// Para MP, faz chamada real e também marca CANCELED localmente.
        /// </summary>
        private async Task<List<object>> CancelMercadoPagoAndCollectStorePendingsAsync(short userId)
        {
            // Collects one anonymous entry per subscription an administrator must still cancel by
            // hand. The method returns this list in place of throwing.
            var pending = new List<object>();
            // Loads subscriptions whose BillUsuarioStatus flag is true and whose LifecycleStatus
            // is not one of the three terminal values. Bill and Usuario are included so plan and
            // user names are available for the Discord message and the pending entries.
            var activeSubs = await _context.BillUsuarios
                .Include(b => b.Bill)
                .Include(b => b.Usuario)
                .Where(b => b.UsuarioId == userId
                    && b.BillUsuarioStatus
                    && b.LifecycleStatus != "CANCELED"
                    && b.LifecycleStatus != "EXPIRED"
                    && b.LifecycleStatus != "REVOKED")
                .ToListAsync();
            // Each subscription falls into one of three cases: Mercado Pago with an id is
            // cancelled remotely; Apple or Google variants are only listed; anything else,
            // including Mercado Pago with a blank id, is neither cancelled nor listed.
            foreach (var sub in activeSubs)
            {
                if (sub.Provider == "MERCADO_PAGO" && !string.IsNullOrWhiteSpace(sub.ProviderSubscriptionId))
                {
                    try
                    {
                        // The local fields below change only after this remote call returns. If it
                        // throws, the entity is left as loaded and goes to the pending list
                        // instead.
                        await _mp.CancelPreapprovalAsync(sub.ProviderSubscriptionId);
                        // Marks the row cancelled in memory only; nothing is saved in this method.
                        sub.LifecycleStatus = "CANCELED";
                        sub.AutoRenew = false;
                        sub.CanceledAt = DateTime.UtcNow;
                        sub.CancelReason = "Admin user purge/delete";
                        sub.UpdatedAt = DateTime.UtcNow;
                        _logger.LogInformation("[ADMIN-PURGE] Canceled MP preapproval {SubId} for user {UserId}.", sub.ProviderSubscriptionId, userId);
                        // Notifica Discord — usuário foi cancelado por admin durante exclusão

                        try
                        {
                            // Wrapped in its own try so a Discord failure is only logged. Without
                            // it, the outer catch would report a subscription that was actually
                            // cancelled as pending.
                            await _discordService.SendPremiumCancelledNotificationAsync(
                                sub.Usuario?.UsuarioNome ?? "(desconhecido)",
                                sub.Usuario?.UsuarioEmail ?? "(desconhecido)",
                                sub.Bill?.BillNombre ?? "Premium",
                                "Mercado Pago (Admin)",
                                sub.ExpirationDate);
                        }
                        catch (Exception dex)
                        {
                            _logger.LogError(dex, "[ADMIN-PURGE] Discord notify failed for MP cancel sub={SubId}", sub.ProviderSubscriptionId);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed remote cancel produces a pending entry that tells the admin to
                        // cancel manually in the Mercado Pago panel.
                        _logger.LogError(ex, "[ADMIN-PURGE] Failed to cancel MP preapproval {SubId} for user {UserId}.", sub.ProviderSubscriptionId, userId);
                        pending.Add(new
                        {
                            Provider = "MERCADO_PAGO",
                            PlanName = sub.Bill?.BillNombre ?? sub.BillUsuarioDescricao,
                            ExpiresAt = sub.ExpirationDate,
                            Note = "Falha ao cancelar via API MP — cancelar manualmente no painel Mercado Pago.",
                        });
                    }
                }
                else if (sub.Provider == "APPLE" || sub.Provider == "GOOGLE" || sub.Provider == "GOOGLE_LEGACY")
                {
                    // Store subscriptions cannot be cancelled from the server, so they are only
                    // reported back with their plan name and expiration.
                    pending.Add(new
                    {
                        Provider = sub.Provider,
                        PlanName = sub.Bill?.BillNombre ?? sub.BillUsuarioDescricao,
                        ExpiresAt = sub.ExpirationDate,
                        Note = "Não cancelável server-side — usuário precisa cancelar no App Store / Google Play.",
                    });
                }
            }
            return pending;
        }

        /// <summary>
        /// Percorre todos os PluggyConnections do usuário e remove cada Item
        /// na API Pluggy.
        /// Usa best-effort: loga falhas por conexão sem derrubar o endpoint.
        /// </summary>
        private async Task CleanupPluggyItemsAsync(short userId)
        {
            try
            {
                // Skips connections already marked DISCONNECTED. The local rows themselves are not
                // changed or removed here.
                var connections = await _context.PluggyConnections
                    .Where(c => c.UsuarioId == userId && c.Status != "DISCONNECTED")
                    .ToListAsync();

                foreach (var conn in connections)
                {
                    // Per-connection try: one failed delete is logged as a warning and the loop
                    // moves on to the remaining items.
                    try
                    {
                        await _pluggyClient.DeleteItemAsync(conn.PluggyItemId);
                        _logger.LogInformation("[PLUGGY CLEANUP] Deleted Item {ItemId} for user {UserId}", conn.PluggyItemId, userId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[PLUGGY CLEANUP] Failed to delete Item {ItemId} on Pluggy API for user {UserId}, continuing", conn.PluggyItemId, userId);
                    }
                }

                // Logs the summary only when at least one connection was processed, so users
                // without Pluggy links produce no log line.
                if (connections.Any())
                {
                    _logger.LogInformation("[PLUGGY CLEANUP] Processed {Count} Pluggy connections for user {UserId}", connections.Count, userId);
                }
            }
            catch (Exception ex)
            {
                // Catches failures of the query itself, so the caller's local cleanup can go ahead
                // regardless.
                _logger.LogWarning(ex, "[PLUGGY CLEANUP] Error during Pluggy cleanup for user {UserId}, continuing with local cleanup", userId);
            }
        }
        // =================================================================
        //  MONITORAMENTO IA
        // =================================================================

        private const int DesktopVinculosTeto = 20000;

        // ── Painel de LLM / migração ─────────────────────────────────
        [HttpGet("llm-usage/painel")]
        public async Task<ActionResult<AdminLlmPainelDTO>> GetLlmPainel(
            [FromQuery] DateTime? de,
            [FromQuery] DateTime? ate,
            [FromQuery] string? recurso = null,
            CancellationToken ct = default)
        {
            // Passes the optional period bounds and resource filter straight to the panel service,
            // nulls included. Filtering and aggregation happen there.
            var dto = await _llmPainel.MontarAsync(de, ate, recurso, ct);
            return Ok(dto);
        }

        [HttpDelete("llm-usage/clear")]
        public async Task<IActionResult> ClearLlmUsageLogs()
        {
            try
            {
                // Loads every log row into memory before removing it. The count in the message is
                // the number loaded, so an empty table reports 0 records.
                var logs = await _context.LlmUsageLogs.ToListAsync();
                _context.LlmUsageLogs.RemoveRange(logs);
                await _context.SaveChangesAsync();
                return Ok(new { message = $"{logs.Count} registros de LLM foram excluídos com sucesso." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao limpar logs LLM");
                return StatusCode(500, new { message = "Erro ao limpar logs" });
            }
        }

        [HttpGet("dashboard")]
        public async Task<ActionResult<AdminDashboardDTO>> GetDashboard()
        {
            // The month start keeps year and month and sets the day to 1 at midnight. A now on the
            // 17th, for example, counts new users from the 1st of that month.
            var now = DateTimeHelper.Now;
            var startOfMonth = new DateTime(now.Year, now.Month, 1);

            // Queries run one after another because a single context cannot run concurrent
            // queries. LastSystemLogin falls back to the default value of its type when no LOGIN
            // or LOGIN_EXTERNAL entry exists. RecentLogins takes the five newest such entries that
            // have a user. Trim drops the trailing space when the surname is null, so "Ana" plus
            // an empty surname gives "Ana".
            var dto = new AdminDashboardDTO
            {
                TotalUsers = await _context.Usuarios.CountAsync(),
                ActiveUsers = await _context.Usuarios.CountAsync(u => u.UsuarioStatus),
                NewUsersMonth = await _context.Usuarios.CountAsync(u => u.UsuarioDataCriacao >= startOfMonth),
                TotalTransactions = await _context.Movimentacaos.CountAsync(),

                LastSystemLogin = await _context.UsuarioLogs
                    .Where(l => l.UsuarioLogChave == "LOGIN" || l.UsuarioLogChave == "LOGIN_EXTERNAL")
                    .OrderByDescending(l => l.UsuarioLogDataHora)
                    .Select(l => l.UsuarioLogDataHora)
                    .FirstOrDefaultAsync(),

                RecentLogins = await _context.UsuarioLogs
                    .Include(l => l.Usuario)
                    .Where(l => (l.UsuarioLogChave == "LOGIN" || l.UsuarioLogChave == "LOGIN_EXTERNAL") && l.Usuario != null)
                    .OrderByDescending(l => l.UsuarioLogDataHora)
                    .Take(5)
                    .Select(l => new RecentLoginDTO
                    {
                        UsuarioNome = (l.Usuario.UsuarioNome + " " + (l.Usuario.UsuarioSobrenome ?? "")).Trim(),
                        UsuarioEmail = l.Usuario.UsuarioEmail,
                        DataHora = l.UsuarioLogDataHora
                    })
                    .ToListAsync()
            };

            return dto;
        }

        // =================================================================
        //  GERENCIAMENTO DE USUÁRIOS
        // =================================================================

        [HttpPost("users/{id}/toggle-status")]
        public async Task<IActionResult> ToggleStatus(short id)
        {
            // FindAsync looks in the tracked entities first and only then queries by primary key.
            var user = await _context.Usuarios.FindAsync(id);
            if (user == null) return NotFound();

            // Impede que o admin se bloqueie (opcional, mas recomendado)
            var adminId = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
            // Blocks an admin from toggling their own account. If the UsuarioId claim is missing
            // or not a valid short, the guard is skipped and the toggle proceeds.
            if (short.TryParse(adminId, out short aid) && aid == id)
            {
                return BadRequest(new { message = "Você não pode desativar seu próprio usuário." });
            }

            // Flips the current value, so calling this twice restores the original status.
            user.UsuarioStatus = !user.UsuarioStatus;
            await _context.SaveChangesAsync();

            return Ok(new { message = $"Usuário {(user.UsuarioStatus ? "Ativado" : "Desativado")} com sucesso.", status = user.UsuarioStatus });
        }

        [HttpPost("users/{id}/reset-password")]
        public async Task<IActionResult> ResetPassword(short id, [FromBody] AdminResetPasswordDTO model)
        {
            var user = await _context.Usuarios.FindAsync(id);
            if (user == null) return NotFound();

            // Rejects null, empty or whitespace-only input and anything shorter than six
            // characters. Only length is checked beyond that.
            if (string.IsNullOrWhiteSpace(model.NewPassword) || model.NewPassword.Length < 6)
            {
                return BadRequest(new { message = "A senha deve ter pelo menos 6 caracteres." });
            }

            // BCrypt embeds a random salt in the resulting hash, so the same password hashes
            // differently each time.
            user.SenhaHash = BCrypt.Net.BCrypt.HashPassword(model.NewPassword);
            await _context.SaveChangesAsync();

            return Ok(new { message = "Senha redefinida com sucesso." });
        }

        // =================================================================
        //  GERENCIAMENTO DE USUÁRIO (DETALHES E UPDATE)
        // =================================================================

        [HttpGet("users/{id}")]
        public async Task<ActionResult<AdminUserDetailDTO>> GetUserDetails(short id)
        {
            // The exclusion logs are included so the latest-reason lookups below run in memory on
            // the loaded collection.
            var user = await _context.Usuarios
                .Include(u => u.UsuarioExclusaoLogs)
                .FirstOrDefaultAsync(u => u.UsuarioId == id);

            if (user == null) return NotFound();

            // Deletion reason and description are filled only for inactive users, taken from the
            // log with the newest ExclusaoData. With no logs both stay null. Active users always
            // get null here.
            var dto = new AdminUserDetailDTO
            {
                UsuarioId = user.UsuarioId,
                UsuarioNome = user.UsuarioNome,
                UsuarioSobrenome = user.UsuarioSobrenome,
                UsuarioEmail = user.UsuarioEmail,
                UsuarioRole = user.UsuarioRole,
                UsuarioStatus = user.UsuarioStatus,
                EmailVerificado = user.EmailVerificado,
                UsuarioDataCriacao = user.UsuarioDataCriacao,
                DeletionReason = !user.UsuarioStatus
                    ? user.UsuarioExclusaoLogs.OrderByDescending(l => l.ExclusaoData).Select(l => l.ExclusaoMotivo).FirstOrDefault()
                    : null,
                DeletionDescription = !user.UsuarioStatus
                    ? user.UsuarioExclusaoLogs.OrderByDescending(l => l.ExclusaoData).Select(l => l.ExclusaoDescricao).FirstOrDefault()
                    : null
            };

            return dto;
        }

        [HttpPut("users/{id}")]
        public async Task<IActionResult> UpdateUser(short id, [FromBody] AdminUserUpdateDTO model)
        {
            var user = await _context.Usuarios.FindAsync(id);
            if (user == null) return NotFound();

            // Validar se o email já está em uso por outro usuário
            var emailExists = await _context.Usuarios.AnyAsync(u => u.UsuarioEmail == model.UsuarioEmail && u.UsuarioId != id);
            if (emailExists)
            {
                return BadRequest(new { message = "Este email já está em uso por outro usuário." });
            }

            // Atualizar campos
            user.UsuarioNome = model.UsuarioNome;
            // A null surname is stored as an empty string, matching how the dashboard trims names.
            user.UsuarioSobrenome = model.UsuarioSobrenome ?? "";
            user.UsuarioEmail = model.UsuarioEmail;
            user.UsuarioRole = model.UsuarioRole;
            user.UsuarioStatus = model.UsuarioStatus;
            user.EmailVerificado = model.EmailVerificado;

            // One save writes all six fields together. Status and role here are set directly from
            // the request body.
            await _context.SaveChangesAsync();
            return Ok(new { message = "Usuário atualizado com sucesso." });
        }
    }
}
