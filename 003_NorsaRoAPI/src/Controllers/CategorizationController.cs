/*
 * Suggests categories for bank transaction descriptions from per-user pattern rules stored through
 * the EF Core context, and keeps those rules up to date from user feedback and batch training.
 * LearnFromTransaction, from a single user correction, and Train, from a scan of past transactions
 * for every active user, both run descriptions through NormalizeDescription and store them as
 * uppercase KEYWORD patterns. GetSuggestions matches a raw description against the caller's
 * qualifying rules. ApplySuggestion then records the user's choice and moves the rule's confidence
 * up or down, which changes suggestion ordering and the GetStats figures. Every endpoint except
 * Train resolves the caller through GetUsuarioId and treats a result of 0 as unauthenticated.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using System.Text.RegularExpressions;

namespace NorsaRo.API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class CategorizationController : ControllerBase
    {
        /// <summary>
        /// Scoped EF Core context shared by all actions; each action commits its tracked changes
        /// with a single SaveChangesAsync call at the end.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly ILogger<CategorizationController> _logger;

        public CategorizationController(AlvaVanContext context, ILogger<CategorizationController> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Prefers the custom "UsuarioId" claim and falls back to the standard name-identifier
        /// claim. Returns 0 when neither claim exists or the value is not a valid short, such as
        /// "abc" or "70000", which overflows; callers map 0 to 401.
        /// </summary>
        private short GetUsuarioId()
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value
                              ?? User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

            return short.TryParse(usuarioIdClaim, out var userId) ? userId : (short)0;
        }

        /// <summary>
        /// Get category suggestions for a transaction description
        /// </summary>
        [HttpPost("Suggest")]
        public async Task<ActionResult<List<CategorizacaoSuggestionDTO>>> GetSuggestions(
            [FromBody] CategorizacaoSuggestionRequestDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            try
            {
                _logger.LogInformation($"[CATEGORIZATION DEBUG] Suggesting for User {usuarioId}, Description: '{request.Descricao}'");
                // Only active rules applied at least twice qualify, so a rule just created by
                // LearnFromTransaction (TotalAplicacoes 1) is not suggested until one more learn
                // or apply raises it to 2. The Prioridade-then-Confianca order decides which
                // matches fill the three slots.
                var suggestions = new List<CategorizacaoSuggestionDTO>();

                // Get active rules for this user, ordered by priority and confidence
                var regras = await _context.CategorizacaoRegras
                    .Include(r => r.Categoria)
                    .Include(r => r.Subcategoria)
                    .Where(r => r.UsuarioId == usuarioId && r.Ativo && r.TotalAplicacoes >= 2)
                    .OrderByDescending(r => r.Prioridade)
                    .ThenByDescending(r => r.Confianca)
                    .ToListAsync();

                _logger.LogInformation($"[CATEGORIZATION DEBUG] Found {regras.Count} active rules for user {usuarioId}");

                // A null Descricao throws here, and the outer catch turns that into a 500. The
                // description is not passed through NormalizeDescription, so prefixes and dates
                // stay in it.
                var descricaoLower = request.Descricao.ToLower().Trim();

                // Rules are tested in the order given by the query, so the earliest matching rules
                // win the three slots.
                foreach (var regra in regras)
                {
                    // Stored patterns from Train and LearnFromTransaction are uppercase, so
                    // lowercasing both sides makes the comparison case-insensitive. For example,
                    // the pattern "MERCADO CENTRAL" becomes "mercado central", which is found
                    // inside "pix mercado central 08/10".
                    var padraoLower = regra.Padrao.ToLower().Trim();
                    bool match = false;
                    string razao = "";

                    // An unrecognized or differently spelled TipoPadrao matches none of the cases,
                    // so match stays false and the rule never produces a suggestion.
                    switch (regra.TipoPadrao.ToUpper())
                    {
                        case "EXACT":
                            // Because the request text is not normalized, "PIX PADARIA" does not
                            // exactly equal the pattern "PADARIA", although a KEYWORD rule with
                            // the same pattern would match it.
                            match = descricaoLower == padraoLower;
                            razao = match ? "Correspondência exata" : "";
                            break;

                        case "KEYWORD":
                            // Substring test: the pattern "padaria" matches "pix padaria do
                            // bairro" anywhere in the text.
                            match = descricaoLower.Contains(padraoLower);
                            razao = match ? $"Contém '{regra.Padrao}'" : "";
                            break;

                        case "MERCHANT":
                            // For merchant, match if either text contains the other
                            match = descricaoLower.Contains(padraoLower) ||
                                    padraoLower.Contains(descricaoLower);
                            // Containment in either direction lets a short description such as
                            // "uber" match the pattern "uber eats". A blank description trims to
                            // "", which every pattern contains, so all MERCHANT rules match it.
                            razao = match ? $"Comerciante reconhecido: {regra.Padrao}" : "";
                            break;

                        case "REGEX":
                            try
                            {
                                // Uses the original Padrao and Descricao with IgnoreCase rather
                                // than the lowercased copies. A pattern that fails to construct
                                // throws, and the catch's continue skips only that rule.
                                var regex = new Regex(regra.Padrao, RegexOptions.IgnoreCase);
                                match = regex.IsMatch(request.Descricao);
                                razao = match ? "Padrão regex correspondente" : "";
                            }
                            catch { continue; }
                            break;
                    }

                    // A matching rule whose Categoria navigation is null adds nothing and does not
                    // use up one of the three slots.
                    if (match && regra.Categoria != null)
                    {
                        suggestions.Add(new CategorizacaoSuggestionDTO
                        {
                            CategoriaId = regra.CategoriaId,
                            CategoriaNome = regra.Categoria.CategoriaDes ?? "",
                            CategoriaTipo = regra.Categoria.CategoriaTipo ?? "",
                            SubcategoriaId = regra.SubcategoriaId,
                            SubcategoriaNome = regra.Subcategoria?.SubcategoriaDes,
                            Confianca = regra.Confianca,
                            Razao = razao,
                            RegraId = regra.RegraId
                        });

                        // The limit is checked only after a match is added, so at most three
                        // suggestions are returned. No match yields an empty list with 200.
                        if (suggestions.Count >= 3) break;
                    }
                }

                _logger.LogInformation("[CATEGORIZATION] Found {Count} suggestions for '{Description}'",
                    suggestions.Count, request.Descricao);

                return Ok(suggestions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CATEGORIZATION] Error getting suggestions");
                return StatusCode(500, "Erro ao buscar sugestões de categorização");
            }
        }

        /// <summary>
        /// Get all categorization rules for the user
        /// </summary>
        [HttpGet("Rules")]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<List<CategorizacaoRegraDTO>>> GetRules()
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            try
            {
                // Includes soft-deleted rules. Descending order on the boolean Ativo lists active
                // rules first, and within each group the highest confidence comes first.
                var rules = await _context.CategorizacaoRegras
                    .Include(r => r.Categoria)
                    .Where(r => r.UsuarioId == usuarioId)
                    .OrderByDescending(r => r.Ativo)
                    .ThenByDescending(r => r.Confianca)
                    .Select(r => new CategorizacaoRegraDTO
                    {
                        RegraId = r.RegraId,
                        Padrao = r.Padrao,
                        TipoPadrao = r.TipoPadrao,
                        CategoriaId = r.CategoriaId,
                        CategoriaNome = r.Categoria != null ? r.Categoria.CategoriaDes ?? "" : "",
                        Confianca = r.Confianca,
                        TotalAplicacoes = r.TotalAplicacoes,
                        TotalConfirmacoes = r.TotalConfirmacoes,
                        TotalRejeicoes = r.TotalRejeicoes,
                        TaxaAcerto = r.TaxaAcerto,
                        UltimaAplicacao = r.UltimaAplicacao,
                        DataCriacao = r.DataCriacao,
                        Ativo = r.Ativo,
                        Prioridade = r.Prioridade
                    })
                    .ToListAsync();

                return Ok(rules);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CATEGORIZATION] Error getting rules");
                return StatusCode(500, "Erro ao buscar regras de categorização");
            }
        }


        /// <summary>
        /// Delete a rule
        /// </summary>
        [HttpDelete("Rules/{id}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DeleteRule(int id)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            try
            {
                // Scoping by user means another user's rule id returns 404 rather than being
                // altered.
                var rule = await _context.CategorizacaoRegras
                    .FirstOrDefaultAsync(r => r.RegraId == id && r.UsuarioId == usuarioId);

                if (rule == null) return NotFound();

                // Soft delete
                rule.Ativo = false;
                // The row is kept: it leaves GetSuggestions and the active stats, but still
                // appears in GetRules and in GetStats' TotalRegras. Repeating the call on the same
                // id finds the row again and returns 204 again.
                rule.DataAtualizacao = DateTimeHelper.Now;
                await _context.SaveChangesAsync();

                _logger.LogInformation("[CATEGORIZATION] Rule {RuleId} deactivated by user {UserId}", id, usuarioId);

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CATEGORIZATION] Error deleting rule {RuleId}", id);
                return StatusCode(500, "Erro ao deletar regra");
            }
        }

        /// <summary>
        /// Get categorization statistics for the user
        /// </summary>
        [HttpGet("Stats")]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<CategorizacaoStatsDTO>> GetStats()
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Every user's rules are loaded into memory once, so the global distinct-user count
            // and the per-user figures below all come from the same list.
            try
            {
                // 1. Fetch ALL rules from DB (for metrics over all users)
                var allRegras = await _context.CategorizacaoRegras
                    .Include(r => r.Categoria)
                    .ToListAsync();

                // 2. Filter for Current User (for user-specific stats)
                var userRegras = allRegras.Where(r => r.UsuarioId == usuarioId).ToList();
                // Conflicts group active rules by trimmed, case-insensitive pattern and count a
                // group only when it spans more than one CategoriaId. "PADARIA" under category 5
                // and "padaria " under category 7 form one conflict with TotalRegras 2, while the
                // same pattern with a different subcategory only is not a conflict. Null
                // TipoPadrao values are counted under "UNKNOWN". The uncategorized count applies
                // the 4-character floor to the raw description length.
                var activeUserRegras = userRegras.Where(r => r.Ativo).ToList();

                // 3. Calculate Conflicts (Same pattern, multiple categories) - User Specific
                var conflicts = activeUserRegras
                    .GroupBy(r => r.Padrao.ToLower().Trim())
                    .Where(g => g.Select(r => r.CategoriaId).Distinct().Count() > 1)
                    .Select(g => new CategorizacaoConflictDTO
                    {
                        Padrao = g.First().Padrao,
                        CategoriasConflitantes = g.Select(r => r.Categoria?.CategoriaDes ?? $"ID:{r.CategoriaId}").Distinct().ToList(),
                        TotalRegras = g.Count()
                    })
                    .ToList();

                // 4. Calculate Top Patterns - User Specific
                var topPatterns = activeUserRegras
                    .OrderByDescending(r => r.TotalAplicacoes)
                    .Take(10)
                    .Select(r => new CategorizacaoTopPatternDTO
                    {
                        Padrao = r.Padrao,
                        CategoriaNome = r.Categoria?.CategoriaDes ?? "",
                        TotalAplicacoes = r.TotalAplicacoes,
                        Confianca = r.Confianca,
                        TaxaAcerto = r.TaxaAcerto
                    })
                    .ToList();

                // 5. Calculate Pattern Type Distribution - User Specific
                var typeDistribution = activeUserRegras
                    .GroupBy(r => r.TipoPadrao ?? "UNKNOWN")
                    .ToDictionary(g => g.Key, g => g.Count());

                // 6. Calculate Uncategorized Transactions (Proxy count - where CategoriaId is null)
                var uncategorizedCount = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId && 
                               !m.CategoriaId.HasValue && 
                               !string.IsNullOrEmpty(m.MovimentacaoDesc) &&
                               m.MovimentacaoDesc.Length >= 4)
                    .CountAsync();

                // 7. Total Users with Rules (global count)
                var distinctUsers = allRegras.Select(r => r.UsuarioId).Distinct().Count();

                // Any() guards keep Average from throwing on an empty set, giving 0 instead, and
                // UltimoTreinamento is null when the user has no rules. Thresholds: below 30
                // counts as low confidence and 80 or more as high, so a fresh LearnFromTransaction
                // rule at 30 is in neither band. RegrasEmConflito sums every rule in every
                // conflicting group.
                var stats = new CategorizacaoStatsDTO
                {
                    TotalRegras = userRegras.Count,
                    RegrasAtivas = activeUserRegras.Count,
                    TotalUsuariosComRegras = distinctUsers,
                    TransacoesSemCategoria = uncategorizedCount,
                    ConfiancaMedia = activeUserRegras.Any() ? activeUserRegras.Average(r => r.Confianca) : 0,
                    TotalAplicacoes = userRegras.Sum(r => r.TotalAplicacoes),
                    TaxaAcertoGeral = activeUserRegras.Any() ? activeUserRegras.Average(r => r.TaxaAcerto) : 0,
                    UltimoTreinamento = userRegras.Any() ? userRegras.Max(r => r.DataAtualizacao) : null,
                    
                    RegrasEmConflito = conflicts.Sum(c => c.TotalRegras),
                    RegrasSemUso = userRegras.Count(r => r.Ativo && r.TotalAplicacoes == 0),
                    RegrasUsoUnico = userRegras.Count(r => r.Ativo && r.TotalAplicacoes == 1),
                    RegrasBaixaConfianca = activeUserRegras.Count(r => r.Confianca < 30),
                    RegrasAltaConfianca = activeUserRegras.Count(r => r.Confianca >= 80),
                    
                    TotalConfirmacoes = userRegras.Sum(r => r.TotalConfirmacoes),
                    TotalRejeicoes = userRegras.Sum(r => r.TotalRejeicoes),
                    
                    Conflitos = conflicts,
                    TopPatterns = topPatterns,
                    DistribuicaoTipo = typeDistribution
                };

                return Ok(stats);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CATEGORIZATION] Error getting stats");
                return StatusCode(500, "Erro ao buscar estatísticas");
            }
        }

        /// <summary>
        /// Apply a suggestion to a transaction (called when user selects a category)
        /// </summary>
        [HttpPost("Apply")]
        public async Task<IActionResult> ApplySuggestion([FromBody] CategorizacaoApplyRequestDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            try
            {
                // Update the transaction's category
                var movimentacao = await _context.Movimentacaos
                    .FirstOrDefaultAsync(m => m.MovimentacaoId == request.MovimentacaoId && m.UsuarioId == usuarioId);

                // The transaction must belong to the caller; otherwise the result is 404 and
                // nothing is changed.
                if (movimentacao == null)
                    return NotFound("Movimentação não encontrada");

                // Only CategoriaId is set; the transaction's SubcategoriaId is left as it was.
                movimentacao.CategoriaId = request.CategoriaId;

                // If this came from a rule suggestion, update the rule's confidence
                if (request.RegraId.HasValue)
                {
                    // A rule id that does not exist or belongs to another user is ignored, and the
                    // category change is still saved.
                    var regra = await _context.CategorizacaoRegras
                        .FirstOrDefaultAsync(r => r.RegraId == request.RegraId.Value && r.UsuarioId == usuarioId);

                    if (regra != null)
                    {
                        // TotalAplicacoes grows on rejection as well as confirmation, so either
                        // outcome moves a rule toward the two-application threshold in
                        // GetSuggestions.
                        regra.TotalAplicacoes++;
                        regra.UltimaAplicacao = DateTimeHelper.Now;
                        regra.DataAtualizacao = DateTimeHelper.Now;

                        if (request.Confirmado)
                        {
                            regra.TotalConfirmacoes++;
                            // A confirmation adds 2, capped at 100: 99 becomes 100.
                            regra.Confianca = Math.Min(100, regra.Confianca + 2);
                        }
                        else
                        {
                            regra.TotalRejeicoes++;
                            // A rejection subtracts 5, floored at 0: 3 becomes 0. Reaching 0 here
                            // leaves the rule active; only LearnFromTransaction deactivates rules
                            // at 0.
                            regra.Confianca = Math.Max(0, regra.Confianca - 5);
                        }
                    }
                }

                // One save commits the transaction's category and the rule counters together.
                await _context.SaveChangesAsync();

                _logger.LogInformation("[CATEGORIZATION] Applied category {CategoryId} to transaction {TransactionId}, confirmed: {Confirmed}",
                    request.CategoriaId, request.MovimentacaoId, request.Confirmado);

                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CATEGORIZATION] Error applying suggestion");
                return StatusCode(500, "Erro ao aplicar sugestão");
            }
        }

        /// <summary>
        /// Train the AI by scanning past transactions to create rules (GLOBAL for ALL users)
        /// </summary>
        [HttpPost("Train")]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<CategorizacaoTrainResultDTO>> Train([FromBody] CategorizacaoTrainRequestDTO? request = null)
        {
            // Runs for all active users and never reads the caller's id; access is limited by the
            // Admin role attribute.
            _logger.LogInformation("[CATEGORIZATION] GLOBAL Train start");
            
            var result = new CategorizacaoTrainResultDTO
            {
                DataTreinamento = DateTimeHelper.Now,
                Mensagens = new List<string>()
            };

            // Without a request body the window is the last six months up to now, and a
            // description/category pair must appear at least twice.
            var dataInicio = request?.DataInicio ?? DateTimeHelper.Now.AddMonths(-6); // Longer lookback for global train
            var dataFim = request?.DataFim ?? DateTimeHelper.Now;
            var minOccurrences = request?.MinOccurrences ?? 2;

            // Get all active users
            var allUsers = await _context.Usuarios.Where(u => u.UsuarioStatus).Select(u => u.UsuarioId).ToListAsync();
            result.Mensagens.Add($"Iniciado globalmente para {allUsers.Count} usuários.");
            result.Mensagens.Add($"Período: {dataInicio:dd/MM/yyyy} a {dataFim:dd/MM/yyyy}");

            // Each user has their own try block, so a failure is logged and the loop moves on.
            // Rules already added to the context for that user stay tracked and are still saved at
            // the end.
            foreach (var usuarioId in allUsers)
            {
                try 
                {
                    // Get categorized transactions by description pattern
                    var categorizedPatterns = await _context.Movimentacaos
                        .Where(m => m.UsuarioId == usuarioId &&
                                   m.MovimentacaoData >= dataInicio &&
                                   m.MovimentacaoData <= dataFim &&
                                   m.CategoriaId != null &&
                                   !string.IsNullOrEmpty(m.MovimentacaoDesc))
                        .GroupBy(m => new { m.MovimentacaoDesc, m.CategoriaId, m.SubcategoriaId })
                        .Select(g => new
                        {
                            Descricao = g.Key.MovimentacaoDesc!,
                            CategoriaId = g.Key.CategoriaId,
                            SubcategoriaId = g.Key.SubcategoriaId,
                            Count = g.Count()
                        })
                        .Where(x => x.Count >= minOccurrences)
                        .ToListAsync();

                    // Groups are exact (description, category, subcategory) triples, so one
                    // description filed under two categories yields two separate groups. The
                    // minimum-occurrence filter runs in the database.
                    var frequentPatterns = categorizedPatterns;
                    // Counts only transactions in groups that passed the occurrence filter, not
                    // every transaction in the window.
                    result.TransacoesAnalisadas += frequentPatterns.Sum(t => t.Count);

                    if (frequentPatterns.Count == 0) continue;

                    foreach (var grupo in frequentPatterns)
                    {
                        if (grupo.CategoriaId == null || string.IsNullOrEmpty(grupo.Descricao)) continue;

                        // Normalize the description
                        var normalizedDesc = NormalizeDescription(grupo.Descricao);
                        // Skips descriptions that normalize to almost nothing: "PIX ABC" becomes
                        // "ABC", three characters, and is skipped.
                        if (normalizedDesc.Length < 4) continue;

                        // Check if rule already exists for THIS user
                        var existingRule = await _context.CategorizacaoRegras
                            .FirstOrDefaultAsync(r => r.UsuarioId == usuarioId && 
                                                     r.Padrao == normalizedDesc && 
                                                     r.CategoriaId == grupo.CategoriaId &&
                                                     r.SubcategoriaId == grupo.SubcategoriaId)
                            ?? _context.CategorizacaoRegras.Local.FirstOrDefault(r => r.UsuarioId == usuarioId &&
                                                     r.Padrao == normalizedDesc &&
                                                     r.CategoriaId == grupo.CategoriaId &&
                                                     r.SubcategoriaId == grupo.SubcategoriaId);

                        // The lookup checks the database and then the context's Local tracked
                        // entities, because new rules are saved only once at the end. Without the
                        // Local check, "PIX PADARIA X" and "PADARIA X" with the same category
                        // would both normalize to "PADARIA X" and add two rules in one run.
                        if (existingRule != null)
                        {
                            // An existing rule gains 5 points per occurrence, capped at 100, so 40
                            // with count 3 becomes 55. TotalAplicacoes takes the larger value, so
                            // re-running over the same window raises confidence again while the
                            // count stays the same.
                            existingRule.Confianca = Math.Min(100, existingRule.Confianca + (grupo.Count * 5));
                            existingRule.TotalAplicacoes = Math.Max(existingRule.TotalAplicacoes, grupo.Count);
                            existingRule.DataAtualizacao = DateTimeHelper.Now;
                            result.RegrasAtualizadas++;
                        }
                        else
                        {
                            // The category must belong to the same user; otherwise the group is
                            // skipped with a warning instead of creating a rule.
                            var exists = await _context.Categoria.AnyAsync(c => c.UsuarioId == usuarioId && c.CategoriaId == grupo.CategoriaId);
                            if (!exists) 
                            {
                                _logger.LogWarning("[CATEGORIZATION] Skipping rule — Categoria {CatId} not found for user {UserId}", grupo.CategoriaId.Value, usuarioId);
                                continue;
                            }

                            // A new rule starts at 10 points per occurrence, capped at 100: 4
                            // occurrences give 40, and 12 give 100. TotalAplicacoes equals the
                            // count, so with the default minimum of 2 a new rule qualifies for
                            // GetSuggestions at once.
                            var newRule = new CategorizacaoRegra
                            {
                                UsuarioId = usuarioId,
                                Padrao = normalizedDesc,
                                TipoPadrao = "KEYWORD",
                                CategoriaId = grupo.CategoriaId.Value,
                                SubcategoriaId = grupo.SubcategoriaId,
                                Confianca = Math.Min(100, grupo.Count * 10),
                                TotalAplicacoes = grupo.Count,
                                Ativo = true,
                                Prioridade = 0,
                                DataCriacao = DateTimeHelper.Now,
                                SyncId = Guid.NewGuid()
                            };
                            _context.CategorizacaoRegras.Add(newRule);
                            result.RegrasNovas++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing categorization training for user {UserId}", usuarioId);
                }
            }

            // One save commits every user's new and updated rules. It sits outside the per-user
            // try blocks, so an error here is not caught in this method.
            await _context.SaveChangesAsync();
            
            result.Mensagens.Add("Processamento concluído com êxito.");

            _logger.LogInformation("[CATEGORIZATION] Global Training completed. {New} new rules, {Updated} updated.", result.RegrasNovas, result.RegrasAtualizadas);

            return Ok(result);
        }

        /// <summary>
        /// Learn a categorization rule from user's manual edit
        /// Called when user corrects a transaction category
        /// </summary>
        [HttpPost("LearnFromTransaction")]
        public async Task<IActionResult> LearnFromTransaction([FromBody] NorsaRo.API.Models.DTOs.LearnFromTransactionRequestDTO request)
        {
            try
            {
                var usuarioId = GetUsuarioId();
                if (usuarioId == 0) return Unauthorized();

                // Both the description and the category are required; the subcategory may be null
                // and is matched as given.
                if (string.IsNullOrEmpty(request.Descricao) || !request.CategoriaId.HasValue)
                    return BadRequest("Descrição e Categoria são obrigatórios");

                // Normalize description
                var normalized = NormalizeDescription(request.Descricao);
                // A too-short normalized description is not treated as an error: the response is
                // 200 with a "Skipped" message and nothing is saved.
                if (normalized.Length < 4) 
                {
                    _logger.LogInformation("[LEARN] SKIP: Description too short: '{Normalized}'", normalized);
                    return Ok(new { success = true, message = "Skipped (too short)" });
                }

                // Check for existing rule
                var existingRule = await _context.CategorizacaoRegras
                    .FirstOrDefaultAsync(r => r.UsuarioId == usuarioId && 
                                             r.Padrao == normalized && 
                                             r.CategoriaId == request.CategoriaId.Value &&
                                             r.SubcategoriaId == request.SubcategoriaId);

                // The lookup does not filter on Ativo, so a soft-deleted rule can be found here.
                // Its counters and confidence (+5, capped at 100) are updated, but it stays
                // inactive. A second correction lifts TotalAplicacoes to 2, which makes an active
                // rule suggestible.
                if (existingRule != null)
                {
                    // Update existing rule
                    existingRule.Confianca = Math.Min(100, existingRule.Confianca + 5);
                    existingRule.TotalAplicacoes++;
                    existingRule.UltimaAplicacao = DateTimeHelper.Now;
                    existingRule.DataAtualizacao = DateTimeHelper.Now;
                    
                    _logger.LogInformation("[CATEGORIZATION] Updated rule {RuleId} for '{Description}', new confidence: {Confidence}", 
                        existingRule.RegraId, normalized, existingRule.Confianca);
                }
                else
                {
                    // Check if category exists for THIS user
                    var exists = await _context.Categoria.AnyAsync(c => c.UsuarioId == usuarioId && c.CategoriaId == request.CategoriaId.Value);
                    // When no matching rule exists, the category must belong to the caller, or the
                    // request fails with 400.
                    if (!exists)
                    {
                        return BadRequest(new { error = "Categoria não encontrada." });
                    }

                    // Create new rule
                    var newRule = new CategorizacaoRegra
                    {
                        UsuarioId = usuarioId,
                        Padrao = normalized,
                        TipoPadrao = "KEYWORD",
                        CategoriaId = request.CategoriaId.Value,
                        SubcategoriaId = request.SubcategoriaId,
                        Confianca = 30, // Start moderate, user explicitly chose this
                        Ativo = true,
                        Prioridade = 0,
                        TotalAplicacoes = 1,
                        UltimaAplicacao = DateTimeHelper.Now,
                        SyncId = Guid.NewGuid()
                    };
                    
                    // The new rule is only tracked at this point; it is saved together with the
                    // penalties below.
                    _context.CategorizacaoRegras.Add(newRule);
                    _logger.LogInformation("[CATEGORIZATION] Created new rule for '{Description}' -> Category {CategoryId}, Subcategory {SubcategoryId}", 
                        request.Descricao, request.CategoriaId, request.SubcategoriaId);
                }

                // PENALIZE CONFLICTING RULES: Find other rules with same pattern but DIFFERENT category
                var conflictingRules = await _context.CategorizacaoRegras
                    .Where(r => r.UsuarioId == usuarioId && 
                               r.Padrao == normalized && 
                               r.Ativo &&
                               (r.CategoriaId != request.CategoriaId.Value || r.SubcategoriaId != request.SubcategoriaId))
                    .ToListAsync();

                // The conflict query reads the database before the save, so a rule just added is
                // not in its results, and the rule matching the request is excluded by its
                // category/subcategory test. A difference in subcategory alone counts as a
                // conflict. Each correction costs a conflicting rule 3 points: 7 drops to 4, then
                // 1, then 0, and at 0 it is deactivated.
                foreach (var conflictRule in conflictingRules)
                {
                    conflictRule.Confianca = Math.Max(0, conflictRule.Confianca - 3);
                    conflictRule.DataAtualizacao = DateTimeHelper.Now;
                    
                    // If confidence drops to 0 or below, deactivate the rule
                    if (conflictRule.Confianca <= 0)
                    {
                        conflictRule.Ativo = false;
                        _logger.LogInformation("[CATEGORIZATION] Auto-deactivated conflicting rule {RuleId} for '{Pattern}' (confidence dropped to 0)", 
                            conflictRule.RegraId, conflictRule.Padrao);
                    }
                    else
                    {
                        _logger.LogInformation("[CATEGORIZATION] Penalized conflicting rule {RuleId} for '{Pattern}', new confidence: {Confidence}", 
                            conflictRule.RegraId, conflictRule.Padrao, conflictRule.Confianca);
                    }
                }

                // A single save commits the learned rule and all penalties.
                await _context.SaveChangesAsync();
                return Ok(new { success = true, message = "Regra aprendida com sucesso" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CATEGORIZATION] Error learning from transaction");
                return StatusCode(500, "Erro ao aprender da transação");
            }
        }

        /// <summary>
        /// Builds the pattern stored by Train and LearnFromTransaction. It uppercases and trims,
        /// strips one known prefix, removes numeric fragments, and collapses spaces. For example,
        /// "pix mercado central 08/10" becomes "PIX MERCADO CENTRAL 08/10", then "MERCADO CENTRAL
        /// 08/10", and finally "MERCADO CENTRAL".
        /// </summary>
        private string NormalizeDescription(string description)
        {
            // Null or whitespace input is returned unchanged rather than normalized.
            if (string.IsNullOrWhiteSpace(description)) return description;

            // Remove common prefixes and normalize
            var normalized = description
                .ToUpper()
                .Trim();

            // Remove common prefixes
            var prefixesToRemove = new[] { "PAY ", "PIX TRANSF ", "PIX ", "PAG BOLETO ", "PAG ", "PAGAMENTO ", "SISPAG ", "TED ", "DOC ", "TRANSF ", "TRANSFERENCIA " };
            // Only the first prefix that matches, in array order, is removed. Longer forms are
            // listed before their shorter stems, so "PIX TRANSF LOJA ABC" loses the whole "PIX
            // TRANSF " and becomes "LOJA ABC". Each prefix needs its trailing space, so a bare
            // "PIX" is left as is.
            foreach (var prefix in prefixesToRemove)
            {
                if (normalized.StartsWith(prefix))
                {
                    normalized = normalized.Substring(prefix.Length);
                    break;
                }
            }

            // Remove dates (8/10, 08/10, etc.)
            normalized = Regex.Replace(normalized, @"\b\d{1,2}\s*/?\s*\d{1,2}\b", "");

            // Remove parcel numbers (PARC 1, PARC 01, PARCELA 1, etc.)
            normalized = Regex.Replace(normalized, @"\bPARC\s*\d{1,2}\b", "");
            // The date pattern above removes any standalone run of two to four digits, with or
            // without a slash, such as "08/10", "2024" or "123". Only single-digit parcel numbers
            // therefore reach here: "MERCADO X PARCELA 1" becomes "MERCADO X". The PARC pattern
            // cannot match "PARCELA" because it needs a digit right after optional spaces.
            normalized = Regex.Replace(normalized, @"\bPARCELA\s*\d{1,2}\b", "");
            
            // Remove trailing numbers (just "1", "01" at the end)
            normalized = Regex.Replace(normalized, @"\s+\d+\s*$", "");

            // Clean up extra whitespace
            normalized = Regex.Replace(normalized, @"\s+", " ");
            // Trimming after the whitespace collapse removes gaps left where digits were removed
            // at either end.
            normalized = normalized.Trim();

            return normalized;
        }
    }
}
