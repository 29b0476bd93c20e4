/*
 * Admin endpoints for notifications, marketing and data anonymization. The single-user push first
 * stores a notification row and its user link through _context, and sends the OneSignal push only
 * after those rows are saved. The marketing endpoints pass recipient lists through
 * _segmentService.FilterEligibleAsync before any push or dispatch. Channel dispatch is then handed
 * to _dispatchService, which also serves campaign history, stats and analytics. The two HTML
 * builders only assemble strings, and the anonymization count runs one composed query against the
 * same context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Data;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        /// <summary>Envia push e grava na central de notificações para um usuário específico.</summary>
        [HttpPost("users/{id}/send-push")]
        public async Task<IActionResult> SendPush(short id, [FromBody] Models.DTOs.AdminPushNotificationDTO model)
        {
            // The lookup comes before input validation, so an unknown id answers 404 even when the
            // title or body is blank.
            var user = await _context.Usuarios.FindAsync(id);
            if (user == null) return NotFound();

            if (string.IsNullOrWhiteSpace(model.Title) || string.IsNullOrWhiteSpace(model.Body))
                return BadRequest(new { message = "Título e Mensagem são obrigatórios." });

            // 1) Salva na tabela notificacao (central de notificações)
            var notifId = Helpers.DateTimeHelper.Now.Ticks.ToString();
            // The id comes from the current tick count and is capped at 20 characters, and the
            // same string keys both the notification row and the user link row.
            if (notifId.Length > 20) notifId = notifId.Substring(0, 20);

            // The stored text is "Title: Body", with " [Link]" added only when a link is present.
            var notifDescricao = model.Title + ": " + model.Body;
            if (!string.IsNullOrEmpty(model.Link))
                notifDescricao += " [" + model.Link + "]";
            // The result never exceeds 100 characters: a 60-character title, ": " and a
            // 50-character body make 112, so the first 97 are kept and "..." is appended to reach
            // exactly 100.
            if (notifDescricao.Length > 100)
                notifDescricao = notifDescricao.Substring(0, 97) + "...";

            var nova = new Models.Notificacao
            {
                NotificacaoId = notifId,
                NotificacaoDes = notifDescricao
            };
            // Both entities are only tracked here, and the single SaveChangesAsync below writes
            // them together.
            _context.Notificacaos.Add(nova);

            var userNotif = new Models.UsuarioNotificacao
            {
                UsuarioId = id,
                NotificacaoId = notifId,
                UsuarionotificacaoData = Helpers.DateTimeHelper.Now
            };
            _context.Usuarionotificacaos.Add(userNotif);

            try
            {
                // The push is attempted only after the rows are stored, so a save failure sends
                // nothing. An exception from the push call lands in the same catch and also
                // answers 500, even though the rows are already saved.
                await _context.SaveChangesAsync();

                // 2) Envia push via OneSignal
                var pushEnviado = await _oneSignalService.EnviarNotificacaoAsync(
                    id, 
                    model.Title, 
                    model.Body, 
                    string.IsNullOrEmpty(model.Link) ? null : new Dictionary<string, string>
                    {
                        { "link", model.Link }
                    }
                );

                // A false result from the push service is reported as "no device registered", but
                // the response is still 200 because the notification itself was stored.
                var message = pushEnviado ? "Push enviado" : "Push não enviado (sem device registrado)";
                return Ok(new { message = "Notificação salva e " + message + "." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao salvar notificação admin");
                return StatusCode(500, new { message = "Erro ao salvar notificação" });
            }
        }

        // ====================================================================
        // MARKETING
        // ====================================================================

        /// <summary>Retorna os segmentos de marketing pré-definidos.</summary>
        [HttpGet("marketing/segments")]
        public async Task<ActionResult<List<Models.DTOs.MarketingSegmentSummaryDTO>>> GetMarketingSegments()
        {
            // The summaries come unchanged from the segment service.
            return await _segmentService.GetSegmentSummariesAsync();
        }

        /// <summary>Retorna a lista de usuários de um segmento.</summary>
        [HttpGet("marketing/segments/{key}")]
        public async Task<ActionResult<List<Models.DTOs.MarketingSegmentUserDTO>>> GetMarketingSegmentUsers(string key, [FromQuery] bool hasPush = false)
        {
            var users = await _segmentService.GetSegmentUsersAsync(key, hasPush);
            // A null list from the service means the key is not a known segment, which is
            // different from a known segment with no users.
            if (users == null) return NotFound(new { message = "Segmento desconhecido." });
            return users;
        }

        /// <summary>Envia uma notificação push (OneSignal) para um conjunto de usuários.</summary>
        [HttpPost("marketing/push")]
        public async Task<IActionResult> SendMarketingPush([FromBody] Models.DTOs.MarketingPushRequestDTO model)
        {
            // Both the empty-list and the blank-text checks run before any database or push call.
            if (model.UserIds == null || !model.UserIds.Any())
                return BadRequest(new { message = "Nenhum usuário selecionado." });
            if (string.IsNullOrWhiteSpace(model.Title) || string.IsNullOrWhiteSpace(model.Message))
                return BadRequest(new { message = "Título e mensagem do push são obrigatórios." });

            // Only ids that pass the segment service's eligibility filter are contacted, so the
            // counts below can cover fewer users than were requested.
            var eligible = await _segmentService.FilterEligibleAsync(model.UserIds);

            // With no Action the payload stays null and the push carries no extra data.
            Dictionary<string, string>? data = null;
            if (!string.IsNullOrWhiteSpace(model.Action))
            {
                data = new Dictionary<string, string> { { "action", model.Action.Trim() } };
                // The comparison uses the trimmed action and is case-sensitive. Only
                // "MARKETING_CONTENT" with a non-blank URL adds contentUrl and a deeplink.
                if (model.Action.Trim() == "MARKETING_CONTENT" && !string.IsNullOrWhiteSpace(model.ContentUrl))
                {
                    data["contentUrl"] = model.ContentUrl.Trim();
                    // EscapeDataString encodes the whole URL as one query value, so "a/b?c=1"
                    // becomes "a%2Fb%3Fc%3D1" and its own separators cannot break the outer query
                    // string.
                    data["deeplink"] = "wellavik://content?url=" + Uri.EscapeDataString(model.ContentUrl.Trim());
                }
            }

            int sent = 0;
            var errors = new List<string>();
            // Each send has its own try/catch, so one user's failure does not stop the loop for
            // the rest.
            foreach (var id in eligible)
            {
                try
                {
                    var ok = await _oneSignalService.EnviarNotificacaoAsync(id, model.Title, model.Message, data);
                    if (ok) sent++;
                    else errors.Add($"Sem device/push ativo: usuário {id}");
                }
                catch (Exception ex)
                {
                    errors.Add($"Erro ao enviar push para usuário {id}: {ex.Message}");
                }
            }

            // errors mixes users without an active device and users whose send threw, so its count
            // is the total of both kinds.
            return Ok(new { message = $"Push finalizado. Enviados: {sent}, Falhas/sem device: {errors.Count}", sent, errors });
        }

        /// <summary>
        /// Disparo unificado por CANAL: email, push ou both. A regra de ouro é aplicada no backend.
        /// </summary>
        [HttpPost("marketing/dispatch")]
        public async Task<IActionResult> DispatchMarketing([FromBody] Models.DTOs.MarketingDispatchRequestDTO model)
        {
            if (model.UserIds == null || !model.UserIds.Any())
                return BadRequest(new { message = "Nenhum usuário selecionado." });

            // A missing channel defaults to email, and matching ignores case, so "BOTH" sets both
            // flags.
            var channel = (model.Channel ?? "email").ToLowerInvariant();
            var doEmail = channel is "email" or "both";
            var doPush = channel is "push" or "both";
            if (!doEmail && !doPush)
                return BadRequest(new { message = "Canal inválido." });
            // Email fields are required only when the email channel is selected, and push fields
            // only when push is selected.
            if (doEmail && (string.IsNullOrWhiteSpace(model.Subject) || string.IsNullOrWhiteSpace(model.BodyContent)))
                return BadRequest(new { message = "Assunto e conteúdo do email são obrigatórios." });
            if (doPush && (string.IsNullOrWhiteSpace(model.PushTitle) || string.IsNullOrWhiteSpace(model.PushMessage)))
                return BadRequest(new { message = "Título e mensagem do push são obrigatórios." });

            var eligible = await _segmentService.FilterEligibleAsync(model.UserIds);
            if (!eligible.Any())
                return Ok(new { message = "Nenhum destinatário elegível após a regra de ouro.", emailsEnviados = (int?)null });

            Dictionary<string, string>? pushData = null;
            if (doPush)
            {
                pushData = new Dictionary<string, string>();
                // Unlike the push-only endpoint, a blank action here falls back to "MARKETING", so
                // pushData always carries an action when push is on.
                var act = string.IsNullOrWhiteSpace(model.PushAction) ? "MARKETING" : model.PushAction.Trim();
                pushData["action"] = act;
                if (act == "MARKETING_CONTENT" && !string.IsNullOrWhiteSpace(model.PushContentUrl))
                {
                    pushData["contentUrl"] = model.PushContentUrl.Trim();
                    pushData["deeplink"] = "wellavik://content?url=" + Uri.EscapeDataString(model.PushContentUrl.Trim());
                }
            }

            // Fields for a channel that is not selected are set to null, so the dispatch service
            // receives only the content that matches Channel.
            var request = new Services.MarketingDispatchRequest
            {
                SegmentKey = model.SegmentKey,
                SegmentLabel = model.SegmentLabel,
                Channel = channel,
                EligibleUserIds = eligible,
                EmailSubject = doEmail ? model.Subject : null,
                EmailHtml = doEmail ? BuildMarketingEmailHtml(model.BodyContent, model.ActionUrl, model.ActionText) : null,
                PushTitle = doPush ? model.PushTitle : null,
                PushMessage = doPush ? model.PushMessage : null,
                PushData = pushData
            };

            // The caller id comes from the "UsuarioId" claim and becomes null when the claim is
            // missing or does not parse as a short.
            short? userId = short.TryParse(User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value, out var _uid) ? _uid : null;
            // The campaign record returned by the service supplies every count and id in the
            // response.
            var campaign = await _dispatchService.DispatchAsync(request, userId);
            return Ok(new { message = "Campanha registrada e disparada.", campaignId = campaign.Id, emailsEnviados = campaign.RecipientCount, pushesEnviados = campaign.PushRecipientCount, pushId = campaign.PushNotificationId, notificationIds = campaign.EmailNotificationIds });
        }

        /// <summary>Histórico de campanhas de marketing.</summary>
        [HttpGet("marketing/campaigns")]
        public async Task<ActionResult<List<MarketingCampaignSummaryDTO>>> ListMarketingCampaigns()
        {
            // The fixed argument 50 is passed straight to the service.
            return await _dispatchService.ListCampaignsAsync(50);
        }

        /// <summary>Estatísticas de uma campanha.</summary>
        [HttpGet("marketing/campaigns/{id}/stats")]
        public async Task<ActionResult<MarketingCampaignStatsDTO>> GetMarketingCampaignStats(int id)
        {
            var stats = await _dispatchService.GetStatsAsync(id);
            // A null result from the service means no campaign has that id.
            if (stats == null)
                return NotFound(new { message = "Campanha não encontrada." });

            return stats;
        }

        /// <summary>Painel agregado de marketing.</summary>
        [HttpGet("marketing/analytics")]
        public async Task<ActionResult<MarketingAnalyticsDTO>> GetMarketingAnalytics()
        {
            // The same fixed argument 50 is passed here as in the campaign list.
            return await _dispatchService.GetAnalyticsAsync(50);
        }

        /// <summary>
        /// Builds the email body for a dispatch: the content is appended as raw HTML, and the
        /// action button is added only when both the URL and the text are non-blank.
        /// </summary>
        private static string BuildMarketingEmailHtml(string content, string? actionUrl, string? actionText)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(content);
            if (!string.IsNullOrWhiteSpace(actionUrl) && !string.IsNullOrWhiteSpace(actionText))
            {
                // The URL and the label are HTML-encoded so that quotes or angle brackets cannot
                // break the href attribute or the anchor markup.
                sb.Append($@"
<div style='text-align:center; margin:28px 0;'>
  <a href='{System.Net.WebUtility.HtmlEncode(actionUrl)}' style='background:#0d6efd; color:#fff; padding:12px 24px; border-radius:8px; text-decoration:none; font-weight:bold; font-family:sans-serif;'>{System.Net.WebUtility.HtmlEncode(actionText)}</a>
</div>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the content followed by a footer that holds an unsubscribe link for the given
        /// email address.
        /// </summary>
        private string GetMarketingTemplate(Models.DTOs.MarketingTemplateType type, string title, string content, string? actionUrl, string? actionText, string userName, string userEmail)
        {
            // Link de descadastro (Anti-SPAM)
            var unsubUrl = "https://finance-portal.example/marketing/unsubscribe?email=" + System.Net.WebUtility.UrlEncode(userEmail);

            // UrlEncode keeps characters such as '+' and '@' intact in the query, so "a+b@c"
            // becomes "a%2Bb%40c".
            var sb = new System.Text.StringBuilder();
            sb.Append(content);
            sb.Append($@"
<div style='text-align: center; margin-top: 40px; padding: 20px; font-family: sans-serif; font-size: 11px; color: #888; border-top: 1px solid #eee;'>
    <p style='margin: 0;'>Não quer mais receber estes e-mails? <a href='{unsubUrl}' style='color: #888; text-decoration: underline;'>Cancelar inscrição</a></p>
</div>");
            
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        // Anonimização (LGPD) — usuários desativados com exclusão registrada há 5+ anos
        // -----------------------------------------------------------------

        private IQueryable<Usuario> EligibleForAnonymizationQuery()
        {
            // The cutoff is five years before the current UTC time, and only an exclusion log at
            // or before that moment qualifies a user.
            var cutoff = DateTime.UtcNow.AddYears(-5);
            // The result stays an IQueryable, so callers such as CountAsync add to it and the
            // database runs everything as one query. It selects inactive users whose email does
            // not yet start with "deleted_" and who have at least one qualifying exclusion log.
            return _context.Usuarios
                .Where(u => !u.UsuarioStatus)
                .Where(u => !u.UsuarioEmail.StartsWith("deleted_"))
                .Where(u => _context.UsuarioExclusaoLogs.Any(l => l.UsuarioId == u.UsuarioId && l.ExclusaoData <= cutoff));
        }

        /// <summary>Contagem de usuários elegíveis para anonimização.</summary>
        [HttpGet("anonymize/eligible-count")]
        public async Task<IActionResult> GetAnonymizeEligibleCount()
        {
            // The count runs in the database and loads no user rows.
            var count = await EligibleForAnonymizationQuery().CountAsync();
            return Ok(new { count });
        }
    }
}
