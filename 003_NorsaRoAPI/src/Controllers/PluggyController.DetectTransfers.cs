/*
 * Exposes an authenticated GET endpoint that asks the transfer detection service for candidate
 * debit/credit transaction pairs belonging to the current user. It then loads, in one query, the
 * details of every account those pairs reference, limited to accounts the user owns and including
 * bank name, icon and logo. Each pair comes back as a flat JSON object with its account details,
 * amount, dates, descriptions, confidence score and matched rule.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// Detecta pares de transferências sugeridas para o usuário autenticado.
        /// GET /api/pluggy/transferencias/detectar
        /// </summary>
        [HttpGet("transferencias/detectar")]
        public async Task<IActionResult> DetectSuggestedTransfers()
        {
            // A zero id counts as no authenticated user, and the request is rejected before the
            // service or the database is touched.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();
            try
            {
                // Each returned pair carries nullable account ids for its debit side and its
                // credit side.
                var pairs = await _transferDetection.DetectAsync(usuarioId);
                // When nothing is detected, an empty JSON array is returned and the account query
                // is skipped.
                if (pairs.Count == 0) return Ok(Array.Empty<object>());

                // Collects every non-null account id from both sides with duplicates removed, so a
                // single query serves all pairs; for example, pairs (1→2) and (2→3) give [1, 2,
                // 3].
                var contaIds = pairs
                    .SelectMany(p => new[] { p.DebitContaId, p.CreditContaId })
                    .Where(id => id.HasValue)
                    .Select(id => id!.Value)
                    .Distinct()
                    .ToList();

                // Filtering on UsuarioId means an id belonging to another user is never looked up.
                // The results are keyed by ContaId so each side of a pair can be resolved with a
                // dictionary lookup.
                var contas = await _context.Conta
                    .AsNoTracking()
                    .Where(c => c.UsuarioId == usuarioId && contaIds.Contains(c.ContaId))
                    .Include(c => c.Banco)
                    .Select(c => new
                    {
                        c.ContaId,
                        Tipo = c.ContaTipo != null ? c.ContaTipo.Trim() : null,
                        c.ContaDes,
                        BancoNome = c.Banco != null ? c.Banco.BancoNome : null,
                        BancoIcone = c.Banco != null ? c.Banco.BancoIconeGxi : null,
                        LogoUrl = c.Banco != null ? c.Banco.LogoUrl : null,
                    })
                    .ToDictionaryAsync(c => c.ContaId);

                // An account detail object is null when its id is null or was not found among this
                // user's accounts, while the raw id fields are still sent.
                var result = pairs
                    .Select(p => new
                    {
                        debitTransactionId = p.DebitTransactionId,
                        creditTransactionId = p.CreditTransactionId,
                        debitContaId = p.DebitContaId,
                        creditContaId = p.CreditContaId,
                        debitConta = p.DebitContaId.HasValue && contas.ContainsKey(p.DebitContaId.Value)
                            ? new
                            {
                                id = p.DebitContaId.Value,
                                tipo = contas[p.DebitContaId.Value].Tipo,
                                des = contas[p.DebitContaId.Value].ContaDes,
                                bancoNome = contas[p.DebitContaId.Value].BancoNome,
                                bancoIcone = contas[p.DebitContaId.Value].BancoIcone,
                                logoUrl = contas[p.DebitContaId.Value].LogoUrl,
                            }
                            : null,
                        creditConta = p.CreditContaId.HasValue && contas.ContainsKey(p.CreditContaId.Value)
                            ? new
                            {
                                id = p.CreditContaId.Value,
                                tipo = contas[p.CreditContaId.Value].Tipo,
                                des = contas[p.CreditContaId.Value].ContaDes,
                                bancoNome = contas[p.CreditContaId.Value].BancoNome,
                                bancoIcone = contas[p.CreditContaId.Value].BancoIcone,
                                logoUrl = contas[p.CreditContaId.Value].LogoUrl,
                            }
                            : null,
                        valor = p.Amount,
                        debitDate = p.DebitDate,
                        creditDate = p.CreditDate,
                        debitDescricao = p.DebitDescription,
                        creditDescricao = p.CreditDescription,
                        confidence = p.Score,
                        matchedRule = p.Reason,
                    })
                    .ToList();

                // The list keeps the order the service returned the pairs in. confidence comes
                // from Score and matchedRule from Reason.
                return Ok(result);
            }
            catch (Exception ex)
            {
                // An exception from either the detection or the account query is logged with the
                // user id. The client receives only a generic 500 message, not the exception
                // details.
                _logger.LogError(ex, "[PLUGGY] Error detecting suggested transfers for user {UserId}", usuarioId);
                return StatusCode(500, "Erro ao detectar transferências sugeridas");
            }
        }
    }
}
