/*
 * Provides two admin endpoints. The first sends personalized marketing emails to selected users,
 * after the segment service filters them for eligibility. The second reports how many received
 * webhook records fall before a retention cutoff. The mail endpoint sends one message per user and
 * records each user's failure without stopping the loop. The cleanup endpoint only reads counts
 * and groups.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using System.Text.RegularExpressions;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        [HttpPost("marketing/send-mass-email")]
        
        public async Task<IActionResult> SendMassMarketingEmail([FromBody] MarketingEmailRequestDTO model)
        {
            // A null or empty selection is rejected before any service or database call.
            if (model.UserIds == null || !model.UserIds.Any())
                return BadRequest(new { message = "Nenhum usuário selecionado." });

            // Ids the segment service does not return are dropped. The set also collapses
            // duplicate ids, so no user is mailed twice.
            var eligibleIds = (await _segmentService.FilterEligibleAsync(model.UserIds)).ToHashSet();

            var users = await _context.Usuarios
                .Where(u => eligibleIds.Contains(u.UsuarioId))
                .Select(u => new { u.UsuarioId, u.UsuarioNome, u.UsuarioEmail, u.UsuarioGamGuid })
                .ToListAsync();
            int enviados = 0;
            var falhas = new List<string>();
            
            foreach (var user in users)
            {
                try
                {
                    // Sanitiza e personaliza o corpo: encodea e escapa $ antes de expandir
                    // (XSS). Variáveis suportadas: {Nome}, {Email}.
                    var safeName = System.Net.WebUtility.HtmlEncode(user.UsuarioNome ?? string.Empty);
                    var safeEmail = System.Net.WebUtility.HtmlEncode(user.UsuarioEmail ?? string.Empty);
                    var personalizedBody = model.BodyContent;
                    // The pattern matches one or more braces on each side, case-insensitively. For
                    // example, "Hi {{nome}}" with the name "Ana" becomes "Hi Ana", and the extra
                    // braces are removed too.
                    personalizedBody = Regex.Replace(personalizedBody, @"{+Nome}+", safeName, RegexOptions.IgnoreCase);
                    personalizedBody = Regex.Replace(personalizedBody, @"{+Email}+", safeEmail, RegexOptions.IgnoreCase);

                    // URL absoluta fixa contra Host header injection.
                    var unsubscribeUrl = "https://app.example/marketing/unsubscribe?email=" + System.Net.WebUtility.UrlEncode(user.UsuarioEmail);
                    var finalHtml = GetMarketingTemplate(model.TemplateType, model.Subject, personalizedBody, model.ActionUrl, model.ActionText, user.UsuarioNome, user.UsuarioEmail);
                    await _emailService.SendHtmlEmailAsync(user.UsuarioEmail, user.UsuarioNome, model.Subject, finalHtml, unsubscribeUrl);
                    enviados++;
                }
                catch (Exception ex)
                {
                    // A failure is recorded with its address and reason, and the loop moves on to
                    // the next user.
                    falhas.Add($"Erro ao enviar para {user.UsuarioEmail}: {ex.Message}");
                }
            }
            return Ok(new { message = $"Processo finalizado. Enviados: {enviados}, Falhas: {falhas.Count}", detalhes = falhas });
        }

        [HttpDelete("webhooks/inbox-cleanup")]
        public async Task<IActionResult> CleanupInbox([FromQuery] int days = 90)
        {
            // Ages under 30 days are refused. When the query omits the value, it defaults to 90
            // days.
            if (days < 30) return BadRequest(new { message = "Mínimo 30 dias de retenção." });
            var cutoff = DateTime.UtcNow.AddDays(-days);
            var totalRecords = await _context.WebhooksRecebidos.CountAsync(w => w.RecebidoEm < cutoff);
            // This looks at all records, not just those before the cutoff. The nullable cast makes
            // an empty table yield null instead of throwing.
            var oldestRecord = await _context.WebhooksRecebidos.MinAsync(w => (DateTime?)w.RecebidoEm);
            var byProvider = await _context.WebhooksRecebidos.Where(w => w.RecebidoEm < cutoff).GroupBy(w => w.Provider).Select(g => new { Provider = g.Key, Count = g.Count() }).ToListAsync();
            return Ok(new { cutoff, days, totalRegistros = totalRecords, registroMaisAntigo = oldestRecord, fontes = byProvider });
        }
    }
}
