/*
 * Serves a GET request for the caller's movimentações and builds one list from three sources. The
 * first is real rows from the database: the caller's own rows plus rows on (owner, account) pairs
 * that other users shared with the caller. The second is virtual monthly occurrences expanded from
 * fixed-expense templates, and the third is virtual invoice rows for the caller's accounts of type
 * "R". Real rows are filtered and ordered in SQL, then given creator names and counterparty
 * masking in memory. The virtual rows are appended afterwards, so the whole list is sorted again
 * before it is returned.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        /// <summary>
        /// Buscar movimentações com filtros avançados
        /// </summary>
        [HttpGet("filtro")]
        [HttpGet]
        public async Task<ActionResult<IEnumerable<MovimentacaoResponseDTO>>> GetMovimentacoesFiltradasGet([FromQuery] MovimentacaoFilterRequestDTO filter)
        {
            // A zero id is treated as no identified caller and ends the request before any query
            // runs.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // A DataFim with no time part is widened to the last tick of that day, so the
            // inclusive filter keeps the whole day. For example, the 31st at 00:00 becomes the
            // 31st at 23:59:59.9999999.
            if (filter.DataFim.HasValue && filter.DataFim.Value.TimeOfDay == TimeSpan.Zero)
            {
                filter.DataFim = filter.DataFim.Value.Date.AddDays(1).AddTicks(-1);
            }

            // Shared movimentacao access: owners explicitly shared their (usuario, conta) with this user.
            var accessible = await _sharedResolver.GetSharedWithMeAsync(usuarioId);
            // Each shared (owner, account) pair is packed into one long so a single
            // list-membership test can match both values. For example, owner 7 and account 12 give
            // 700012. Pairs stay distinct only while ContaId is below 100000.
            var sharedKeys = accessible.Select(s => s.OwnerUsuarioId * 100000L + s.ContaId).ToList();
            // Shared rows are included only if something is shared with the caller, and then only
            // if IncluirCompartilhadas is null or true, or a specific account is requested. With
            // IncluirCompartilhadas false and no ContaId, only the caller's own rows remain.
            var hasShared = sharedKeys.Count > 0 && ((filter.IncluirCompartilhadas ?? true) || filter.ContaId != null);

            // 1. Fetch Real Transactions
            var query = _context.Movimentacaos
                .Include(m => m.Categoria)
                .Include(m => m.Conta)
                .Include(m => m.SubCategoria)
                .Where(m => !m.IsDeleted && (m.UsuarioId == usuarioId || (hasShared && m.ContaId != null && sharedKeys.Contains(m.UsuarioId * 100000L + m.ContaId!.Value)))); 

            // This count covers only the caller's own non-deleted rows and ignores every filter
            // and shared row.
            var totalRecords = await _context.Movimentacaos.CountAsync(m => m.UsuarioId == usuarioId && !m.IsDeleted);

            // Both date bounds are inclusive. DataFim may already have been widened to the end of
            // its day above.
            if (filter.DataInicio.HasValue) query = query.Where(m => m.MovimentacaoData >= filter.DataInicio.Value);
            if (filter.DataFim.HasValue) query = query.Where(m => m.MovimentacaoData <= filter.DataFim.Value);

            // When SubcategoriaIds is given, rows without a subcategory are dropped.
            if (filter.CategoriaId.HasValue) query = query.Where(m => m.CategoriaId == filter.CategoriaId.Value);
            if (filter.SubcategoriaIds != null && filter.SubcategoriaIds.Any())
                query = query.Where(m => m.SubcategoriaId != null && filter.SubcategoriaIds.Contains(m.SubcategoriaId.Value));

            // The account filter targets the caller's own account unless OwnerUsuarioId names
            // another owner, which is how a shared account is selected.
            short contaFilterOwner = filter.OwnerUsuarioId ?? usuarioId;
            if (filter.ContaId.HasValue)
            {
                // The account is matched together with its owner, because the same ContaId value
                // can exist under different users.
                query = query.Where(m => m.ContaId == filter.ContaId.Value && m.UsuarioId == contaFilterOwner);
            }
            else
            {
            // Without an account filter, rows on type "R" accounts are hidden unless one of these
            // three flags is set. The padded "R " value is matched too. These are the same kind of
            // accounts that get projected invoice rows in step 4.
            var ocultarFatura = filter.OcultarProjetadoFatura == true;
            var somenteFixas = filter.SomenteDespesasFixas == true;
            var mostrarCartao = filter.MostrarDetalhesCartao == true;
            if (!somenteFixas && !ocultarFatura && !mostrarCartao)
                query = query.Where(m =>
                    m.Conta == null || (m.Conta.ContaTipo != "R" && m.Conta.ContaTipo != "R ")
                );
            }

            // Because && binds tighter than ||, this keeps rows that are neither tagged
            // TRANSFERENCIA nor in a category of type "T". It also always keeps rows whose
            // description mentions an invoice payment, even if they are marked as transfers.
            if (filter.ExcluirTransferencias == true)
                query = query.Where(m =>
                    m.MovimentacaoTag != "TRANSFERENCIA" &&
                    (m.Categoria == null || m.Categoria.CategoriaTipo != "T") ||
                    (m.MovimentacaoDesc.Contains("Pagto Fatura") || m.MovimentacaoDesc.Contains("Pagamento Fatura"))
                );

            // A row counts as a transfer if any one of four markers holds: the tag, the category
            // type, the description text, or the stored category name.
            if (filter.SomenteTransferencias == true)
                query = query.Where(m =>
                    m.MovimentacaoTag == "TRANSFERENCIA" ||
                    (m.Categoria != null && m.Categoria.CategoriaTipo == "T") ||
                    m.MovimentacaoDesc.Contains("Transferência") ||
                    m.MovimentacaoCategoria == "Transferência"
                );

            // The trimmed comparison also drops "C" values stored with padding.
            if (filter.Status == true)
                query = query.Where(m => m.MovimentacaoPosicao != "C" && m.MovimentacaoPosicao.Trim() != "C");

            if (!string.IsNullOrEmpty(filter.Descricao))
                query = query.Where(m => EF.Functions.Like(m.MovimentacaoDesc, "%" + filter.Descricao + "%"));

            // Fixed-expense templates never appear as real rows here. Step 3 brings them back as
            // one virtual row per month instead.
            query = query.Where(m => !m.MovimentacaoDespfixa); // Exclude parent fixed expense rows
            _logger.LogInformation("[API] Filtering templates: excluding ALL fixed expense templates from general list");

            try
            {
                // Building the message is wrapped so that a formatting failure cannot break the
                // request.
                var debugMsg = $"[DEBUG {NorsaRo.API.Helpers.DateTimeHelper.Now}] User={usuarioId} DataInicio={filter.DataInicio?.ToString() ?? "NULL"} DataFim={filter.DataFim?.ToString() ?? "NULL"} Status={filter.Status?.ToString() ?? "NULL"}\n";
                _logger.LogDebug("{DebugMsg}", debugMsg);
            }
            catch { }

            _logger.LogInformation("[MOVIMENTACOES] DEBUG: DataInicio={DataInicio} DataFim={DataFim} User={UserId}", 
                filter.DataInicio?.ToString() ?? "NULL", 
                filter.DataFim?.ToString() ?? "NULL", 
                usuarioId);
    

            // This ordering sets the order of real rows as they are read. The list is sorted again
            // in memory with the same keys at the end. LINQ's OrderBy is stable, so rows with
            // equal keys keep this order, and an unknown column falls back to date descending.
            if (!string.IsNullOrEmpty(filter.SortColumn))
            {
                var desc = "desc".Equals(filter.SortDirection, StringComparison.OrdinalIgnoreCase);
                // Only these column names are accepted, so the sort key never comes straight from
                // request text.
                query = filter.SortColumn.ToLower() switch
                {
                    "data" => desc ? query.OrderByDescending(m => m.MovimentacaoData) : query.OrderBy(m => m.MovimentacaoData),
                    "descricao" => desc ? query.OrderByDescending(m => m.MovimentacaoDesc) : query.OrderBy(m => m.MovimentacaoDesc),
                    "conta" => desc ? query.OrderByDescending(m => m.Conta != null ? m.Conta.ContaDes : m.MovimentacaoConta) : query.OrderBy(m => m.Conta != null ? m.Conta.ContaDes : m.MovimentacaoConta),
                    "categoria" => desc ? query.OrderByDescending(m => m.Categoria != null ? m.Categoria.CategoriaDes : m.MovimentacaoCategoria) : query.OrderBy(m => m.Categoria != null ? m.Categoria.CategoriaDes : m.MovimentacaoCategoria),
                    "valor" => desc ? query.OrderByDescending(m => m.MovimentacaoValor) : query.OrderBy(m => m.MovimentacaoValor),
                    _ => query.OrderByDescending(m => m.MovimentacaoData)
                };
            }
            else
            {
                query = query.OrderByDescending(m => m.MovimentacaoData);
            }

            // Names come from the related Conta, Categoria and SubCategoria when one is loaded,
            // and fall back to the text stored on the row otherwise. MovimentacaoStatus is always
            // true here, because deleted rows were filtered out. IsVirtual false marks these as
            // database rows.
            var incMovList = await query.Select(m => new MovimentacaoResponseDTO
            {
                MovimentacaoId = m.MovimentacaoId,
                UsuarioId = m.UsuarioId,
                MovimentacaoData = m.MovimentacaoData,
                MovimentacaoDesc = m.MovimentacaoDesc,
                MovimentacaoValor = m.MovimentacaoValor,
                MovimentacaoObs = m.MovimentacaoObs,
                MovimentacaoPosicao = m.MovimentacaoPosicao,
                MovimentacaoStatus = !m.IsDeleted,
                MovimentacaoTag = m.MovimentacaoTag,
                MovimentacaoDespfixa = m.MovimentacaoDespfixa,
                MovimentacaoDataFinalDespFixa = m.MovimentacaoDataFinalDespFixa,
                MovimentacaoConta = m.Conta != null ? m.Conta.ContaDes : m.MovimentacaoConta,
                MovimentacaoCategoria = m.Categoria != null ? m.Categoria.CategoriaDes : m.MovimentacaoCategoria,
                MovimentacaoSubcategoria = m.SubCategoria != null ? m.SubCategoria.SubcategoriaDes : m.MovimentacaoSubcategoria,
                MovimentacaoOrigemId = m.MovimentacaoOrigemId,
                MovimentacaoFaturaMesano = m.MovimentacaoFaturaMesano,
                MovimentacaoImpId = m.MovimentacaoImpId,
                MovimentacaoParcatual = (short?)m.MovimentacaoParcatual,
                MovimentacaoParcTot = (short?)m.MovimentacaoParcTot,
                MovimentacaoTrfContaOrigemId = (short?)(short)m.MovimentacaoTrfContaOrigemId,
                MovimentacaoAnexo = m.MovimentacaoAnexo,
                IsVirtual = false,
                ContaId = m.ContaId,
                Conta = m.Conta != null ? new ContaResponseDTO { ContaId = m.Conta.ContaId, ContaDes = m.Conta.ContaDes, ContaTipo = m.Conta.ContaTipo } : null,
                CategoriaId = m.CategoriaId,
                Categoria = m.Categoria != null ? new CategoriaResponseDTO { CategoriaId = m.Categoria.CategoriaId, CategoriaDes = m.Categoria.CategoriaDes, CategoriaTipo = m.Categoria.CategoriaTipo } : null
            }).ToListAsync();

            // The count is taken before any virtual rows are appended.
            _logger.LogInformation("[API] Real results found: {Count}", incMovList.Count);

            // Enrichment runs only when real rows exist, which avoids an authorship query with
            // empty id lists.
            if (incMovList.Count > 0)
            {
                // Owners and ids are filtered separately, so the query can return pairs that are
                // not in the list. The dictionary lookup below keeps only exact (owner, id)
                // matches.
                var ownerIdsInList = incMovList.Select(d => d.UsuarioId).Distinct().ToList();
                var movIdsInList = incMovList.Select(d => d.MovimentacaoId).Distinct().ToList();
                var autoriasQueryInc = _context.MovimentacaoAutorias.Where(a => !a.IsDeleted && ownerIdsInList.Contains(a.OwnerUsuarioId) && movIdsInList.Contains(a.MovimentacaoId));
                // This is a left join: authorship rows whose creator has no Usuarios match still
                // come back, with a null name.
                var autoriasWithNamesInc = await autoriasQueryInc.GroupJoin(
                    _context.Usuarios,
                    a => a.CriadoPorUsuarioId,
                    u => (short?)u.UsuarioId,
                    (a, uj) => new { a, uj }
                )
                .SelectMany(
                    h => h.uj.DefaultIfEmpty(),
                    (h, u) => new { h.a.OwnerUsuarioId, h.a.MovimentacaoId, CriadoNome = u != null ? u.UsuarioNome : null }
                )
                .ToListAsync();
                // When several authorship rows exist for one pair, the first one returned wins.
                var autoriasIncDict = autoriasWithNamesInc
                    .GroupBy(x => (x.OwnerUsuarioId, x.MovimentacaoId))
                    .ToDictionary(g => g.Key, g => g.First().CriadoNome);
                foreach (var d in incMovList)
                {
                    // Any row owned by someone other than the caller is flagged as shared.
                    d.IsShared = d.UsuarioId != usuarioId;
                    // A null or empty creator name leaves CriadoPorNome unset.
                    if (autoriasIncDict.TryGetValue((d.UsuarioId, d.MovimentacaoId), out var criadoNome) && !string.IsNullOrEmpty(criadoNome))
                        d.CriadoPorNome = criadoNome;

                    // Shared users must never see counterparty account info on transfer legs (matches dashboard mask).
                    var trfOrig = d.MovimentacaoTrfContaOrigemId.HasValue ? (int?)d.MovimentacaoTrfContaOrigemId.Value : null;
                    // When masking applies, the description is rewritten and the counterparty
                    // account id is cleared, so a shared viewer cannot see the other side of a
                    // transfer.
                    if (SharedAccountMasking.ShouldMaskCounterparty(d.IsShared, d.MovimentacaoTag, trfOrig, d.UsuarioId, sharedKeys))
                    {
                        d.MovimentacaoDesc = SharedAccountMasking.MaskDescription(d.MovimentacaoDesc);
                        d.MovimentacaoTrfContaOrigemId = null;
                    }
                }
            }

            // 2. Fetch accounts relevant to this user for fixed-expense projection
            var contasDoUsuario = await _context.Conta
                .Where(c => c.UsuarioId == usuarioId && (c.ContaTipo == "R" || c.ContaTipo == "R ") && !c.IsDeleted)
                .ToListAsync();

            // Only the caller's own non-deleted type "R" accounts are collected. They are used
            // twice: to skip non-transfer templates on these accounts in step 3, and as the
            // accounts iterated for invoice projection in step 4.
            var allFilteredAccountIds = contasDoUsuario.Select(c => c.ContaId).ToList();

            // 3. Fetch master Fixed Expenses
            IQueryable<Movimentacao> fixedQuery = _context.Movimentacaos
                .Include(m => m.Categoria)
                .Include(m => m.Conta)
                .Where(m => !m.IsDeleted && m.MovimentacaoDespfixa && (m.UsuarioId == usuarioId || (hasShared && m.ContaId != null && sharedKeys.Contains(m.UsuarioId * 100000L + m.ContaId!.Value))));
            // The fixed-expense templates get the same account, category, text and transfer
            // filters as the real rows, but no date filter, since their dates only mark when the series starts.
            if (filter.ContaId.HasValue)
                fixedQuery = fixedQuery.Where(m => m.ContaId == filter.ContaId.Value && m.UsuarioId == contaFilterOwner);
            // Subcategory, status and "R"-account filters are not applied to templates.
            if (filter.CategoriaId.HasValue)
                fixedQuery = fixedQuery.Where(m => m.CategoriaId == filter.CategoriaId.Value);
            if (!string.IsNullOrEmpty(filter.Descricao))
                fixedQuery = fixedQuery.Where(m => EF.Functions.Like(m.MovimentacaoDesc, "%" + filter.Descricao + "%"));
            // For templates, "transfer" is judged by the tag alone, which is narrower than the
            // four-way test used for real rows.
            if (filter.SomenteTransferencias == true)
                fixedQuery = fixedQuery.Where(m => m.MovimentacaoTag == "TRANSFERENCIA");
            // Here only the tag is checked, and there is no exemption for invoice-payment
            // descriptions.
            if (filter.ExcluirTransferencias == true)
                fixedQuery = fixedQuery.Where(m => m.MovimentacaoTag != "TRANSFERENCIA");
            // Templates are loaded as full entities with Categoria and Conta, because their names
            // and category type are read while projecting.
            var incFixedMasters = await fixedQuery.ToListAsync();

            _logger.LogInformation("[API] Fixed master records found: {Count}", incFixedMasters.Count);

            // Move expensive sub-queries here to prevent executing them repeatedly inside nested loops
            if (incFixedMasters.Any())
            {
                // With no DataInicio, the window starts on the first of the current month. With no
                // DataFim, it ends one month after the start.
                var mesInicio = filter.DataInicio ?? new DateTime(NorsaRo.API.Helpers.DateTimeHelper.Today.Year, NorsaRo.API.Helpers.DateTimeHelper.Today.Month, 1);
                var mesFim = filter.DataFim ?? mesInicio.AddMonths(1);
                
                // The existence check below works on whole months. For example, a window from the
                // 10th of month M to the 5th of month M+1 searches from the 1st of M up to, but
                // not including, the 1st of M+2.
                var mesInicioLimit = new DateTime(mesInicio.Year, mesInicio.Month, 1);
                var mesFimExcl = new DateTime(mesFim.Year, mesFim.Month, 1).AddMonths(1);

                // Only rows that point back to a template are loaded, either through
                // MovimentacaoOrigemId other than 0 or through MovimentacaoOrigemTemplateId. Every
                // per-month check then runs against this one in-memory list.
                var existingMovsForFixed = await _context.Movimentacaos
                    .Where(m => !m.IsDeleted && (m.UsuarioId == usuarioId || (hasShared && m.ContaId != null && sharedKeys.Contains(m.UsuarioId * 100000L + m.ContaId!.Value))) && m.MovimentacaoData >= mesInicioLimit && m.MovimentacaoData < mesFimExcl
                             && (m.MovimentacaoOrigemId != 0 || m.MovimentacaoOrigemTemplateId != null))
                    .Select(m => new { m.UsuarioId, m.MovimentacaoOrigemId, m.MovimentacaoOrigemTemplateId, m.MovimentacaoData.Month, m.MovimentacaoData.Year })
                    .ToListAsync();

                foreach (var fixedExp in incFixedMasters)
                {
                    // A transfer tag is recognised regardless of padding and case. A null tag
                    // counts as not a transfer.
                    bool isTransferFix = fixedExp.MovimentacaoTag?.Trim().Equals("TRANSFERENCIA", StringComparison.OrdinalIgnoreCase) ?? false;
                    // Without an account filter, non-transfer templates on the caller's "R"
                    // accounts produce no monthly rows here. Transfer templates and
                    // account-filtered requests are always expanded.
                    if (!isTransferFix && filter.ContaId == null)
                    {
                        if (fixedExp.ContaId != null && allFilteredAccountIds.Contains(fixedExp.ContaId.Value))
                            continue;
                    }

                    // The template's day of month is kept and clamped to each month's length. A
                    // template on the 31st falls on the 30th in a 30-day month.
                    var originalDay = fixedExp.MovimentacaoData.Day;
                    DateTime? current = new DateTime(mesInicio.Year, mesInicio.Month, Math.Min(originalDay, DateTime.DaysInMonth(mesInicio.Year, mesInicio.Month)));
                    // If that day is already before the window start, the first occurrence moves
                    // to the next month. For example, with day 10 and a window starting on the
                    // 15th, the first occurrence is the 10th of the following month.
                    if (current < mesInicio) current = ((DateTime)current).AddMonths(1);
                    
                    // Months before the template's own starting month are skipped. Each step
                    // re-clamps from the original day.
                    var fixedStart = new DateTime(fixedExp.MovimentacaoData.Year, fixedExp.MovimentacaoData.Month, 1);
                    while (current < fixedStart) 
                    {
                        var n = ((DateTime)current).AddMonths(1); current = new DateTime(n.Year, n.Month, Math.Min(originalDay, DateTime.DaysInMonth(n.Year, n.Month)));
                    }

                    // Occurrences are generated up to and including mesFim. Generation stops at
                    // the first date past MovimentacaoDataFinalDespFixa when that end date is set.
                    while (current <= mesFim)
                    {
                        if (fixedExp.MovimentacaoDataFinalDespFixa != null && current > fixedExp.MovimentacaoDataFinalDespFixa.Value) break;
                        
                        // Optimized existence check using memory loaded list
                        bool alreadyExists = existingMovsForFixed.Any(m => 
                            m.UsuarioId == fixedExp.UsuarioId && 
                            (m.MovimentacaoOrigemId == fixedExp.MovimentacaoId || m.MovimentacaoOrigemTemplateId == fixedExp.MovimentacaoId) && 
                            m.Month == current.Value.Month && 
                            m.Year == current.Value.Year);

                        if (!alreadyExists)
                        {
                            // Same test as isTransferFix above.
                            var isTransferFixed = fixedExp.MovimentacaoTag?.Trim().Equals("TRANSFERENCIA", StringComparison.OrdinalIgnoreCase) ?? false;

                            // The note distinguishes transfer, income (category type "E", trimmed
                            // and upper-cased) and expense projections.
                            var obsType = isTransferFixed ? "Previsão de transferência fixa" :
                                        (fixedExp.Categoria?.CategoriaTipo?.Trim().ToUpper() == "E" ? "Previsão de receita fixa" : "Previsão de despesa fixa");

                            var tagStr = fixedExp.MovimentacaoTag ?? "";
                            var contaStr = fixedExp.Conta?.ContaDes ?? fixedExp.MovimentacaoConta ?? "";

                            // The virtual row reuses the template's MovimentacaoId, so ids are not
                            // unique across the returned list. FixedExpenseTemplateId and
                            // MovimentacaoOrigemId point back to the template, and Posicao "A" is
                            // set for every projection.
                            incMovList.Add(new MovimentacaoResponseDTO
                            {
                                MovimentacaoId = fixedExp.MovimentacaoId,
                                UsuarioId = fixedExp.UsuarioId,
                                MovimentacaoData = current.Value,
                                MovimentacaoDesc = fixedExp.MovimentacaoDesc + " (Fixa)",
                                MovimentacaoValor = fixedExp.MovimentacaoValor,
                                MovimentacaoObs = obsType,
                                MovimentacaoPosicao = "A",
                                IsVirtual = true,
                                IsFixedExpenseInstance = true,
                                FixedExpenseTemplateId = fixedExp.MovimentacaoId,
                                MovimentacaoOrigemId = fixedExp.MovimentacaoId,
                                MovimentacaoConta = contaStr,
                                MovimentacaoCategoria = fixedExp.Categoria?.CategoriaDes ?? fixedExp.MovimentacaoCategoria,
                                ContaId = fixedExp.ContaId,
                                CategoriaId = fixedExp.CategoriaId,
                                MovimentacaoTag = tagStr,
                                IsShared = fixedExp.UsuarioId != usuarioId
                            });

                            // PROJECTION OF THE RECEIVING LEG OF THE FIXED TRANSFER
                            if (isTransferFixed && fixedExp.MovimentacaoTrfContaOrigemId > 0)
                            {
                                // MovimentacaoTrfContaOrigemId is read as the receiving account of
                                // the fixed transfer and cast to short.
                                short destContaId = (short)fixedExp.MovimentacaoTrfContaOrigemId;
                                // With an account filter, the receiving leg is added only when the
                                // filter names that receiving account.
                                bool matchesFilter = filter.ContaId == null || filter.ContaId.Value == destContaId;
                                
                                if (matchesFilter)
                                {
                                    string destContaDes = "";
                                    try
                                    {
                                        // The receiving account name is looked up among the
                                        // caller's accounts, once for each occurrence. No match or
                                        // any exception leaves the name empty.
                                        var destContaEntity = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == destContaId);
                                        destContaDes = destContaEntity?.ContaDes ?? "";
                                    }
                                    catch { }

                                    // The receiving leg always carries the absolute value, so it
                                    // is positive whatever the sign of the template. It is always
                                    // tagged and categorised as a transfer.
                                    incMovList.Add(new MovimentacaoResponseDTO
                                    {
                                        MovimentacaoId = fixedExp.MovimentacaoId,
                                        UsuarioId = fixedExp.UsuarioId,
                                        MovimentacaoData = (DateTime)current,
                                        MovimentacaoDesc = fixedExp.MovimentacaoDesc + " (Fixa)",
                                        MovimentacaoValor = Math.Abs(fixedExp.MovimentacaoValor),
                                        MovimentacaoObs = "Previsão de transferência fixa",
                                        MovimentacaoPosicao = "A",
                                        IsVirtual = true,
                                        IsFixedExpenseInstance = true,
                                        FixedExpenseTemplateId = fixedExp.MovimentacaoId,
                                        MovimentacaoOrigemId = fixedExp.MovimentacaoId,
                                        MovimentacaoConta = destContaDes,
                                        MovimentacaoCategoria = "Transferência",
                                        ContaId = destContaId,
                                        MovimentacaoTag = "TRANSFERENCIA",
                                    });
                                }
                            }
                        }

                        // Each step re-clamps from the original day, so a day-31 template goes
                        // from the 31st to the 28th or 29th in February and back to the 31st in
                        // March.
                        var nextM = ((DateTime)current).AddMonths(1);
                        current = new DateTime(nextM.Year, nextM.Month, Math.Min(originalDay, DateTime.DaysInMonth(nextM.Year, nextM.Month)));
                    }
                }
            }

            // 4. CALCULATE & PROJECT INVOICE (FATURA)
            var somenteFixas2 = filter.SomenteDespesasFixas == true;
            // Invoices are projected only when the caller has "R" accounts, none of these three
            // flags is set, no category filter is given, and the account filter does not target
            // another owner.
            var ocultarFatura2 = filter.OcultarProjetadoFatura == true;
            var mostrarCartao2 = filter.MostrarDetalhesCartao == true;
            var filterCategoria = filter.CategoriaId != null;
            // Inside the block this flag is always false, so the owner passed to
            // SumVirtualFixedExpensesForInvoice is always usuarioId.
            var contaFilterOwnerUsuario = contaFilterOwner != usuarioId;
            if (contasDoUsuario.Any() && !somenteFixas2 && !ocultarFatura2 && !mostrarCartao2 && !filterCategoria && !contaFilterOwnerUsuario)
            {
                // The window defaults are the same as in step 3: the current month's first day,
                // then one month later.
                var invMesInicio = filter.DataInicio ?? new DateTime(NorsaRo.API.Helpers.DateTimeHelper.Today.Year, NorsaRo.API.Helpers.DateTimeHelper.Today.Month, 1);
                var invMesFim = filter.DataFim ?? invMesInicio.AddMonths(1);
                // For example, a window starting in month M starts the invoice loop at month M-1.
                var currentMes = new DateTime(invMesInicio.Year, invMesInicio.Month, 1).AddMonths(-1); // a fatura do mês anterior pode vencer nesta janela
                while (currentMes <= invMesFim)
                {
                    // The invoice key is year times 100 plus month, so month 3 of year Y gives
                    // Y*100+3.
                    var mesano = currentMes.Year * 100 + currentMes.Month;
                    foreach (var cc in contasDoUsuario)
                    {
                    // With an account filter, only that account is projected.
                    if (filter.ContaId != null && filter.ContaId != cc.ContaId) continue;

                    var fechado = await _context.ContaCreditos
                        .Where(ccr => ccr.CcusuarioId == usuarioId && ccr.CccontaId == cc.ContaId && ccr.Ccmesano == mesano)
                        .OrderBy(ccr => ccr.Ccmesano)
                        .FirstOrDefaultAsync();

                    // A ContaCreditos row for this user, account and month with Ccstatus true
                    // skips the month.
                    if (fechado != null && fechado.Ccstatus) continue;

                    // The month is also skipped when a positive-valued row on this account and
                    // mesano matches FaturaRules.EhPagamentoDeFatura.
                    var compraAlreadyHasClosedFatura = await _context.Movimentacaos
                        .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId == cc.ContaId
                            && m.MovimentacaoFaturaMesano == mesano && m.MovimentacaoValor > 0)
                        .Where(FaturaRules.EhPagamentoDeFatura)
                        .AnyAsync();
                    if (compraAlreadyHasClosedFatura) continue;

                    // The invoice period comes from the account's closing day.
                    var (inicioFat, fimFat) = FaturaRules.GetPeriodoFaturaDaConta(mesano, cc.ContaFechamentofatura);

                    // A null sum from an empty set becomes 0, so accounts with no rows in the
                    // period add nothing.
                    decimal realGastos = (await _context.Movimentacaos
                        .Where(m => 
                            m.UsuarioId == usuarioId && 
                            !m.IsDeleted && 
                            m.ContaId == cc.ContaId)
                        .Where(FaturaRules.PertenceAFatura(mesano, inicioFat, fimFat))
                        .Where(FaturaRules.ComporFatura)
                        .SumAsync(m => (decimal?)m.MovimentacaoValor)) ?? 0m;

                    // Also sum virtual fixed expenses that fall in this fatura period for this user
                    decimal projectedGastos = await SumVirtualFixedExpensesForInvoice(
                        contaFilterOwnerUsuario ? contaFilterOwner : usuarioId,
                        cc.ContaId,
                        mesano,
                        FaturaRules.NormalizarFechamento(cc.ContaFechamentofatura));

                    // Real rows in the period are added to the projected fixed amounts from
                    // SumVirtualFixedExpensesForInvoice.
                    decimal gastos = realGastos + projectedGastos;

                    // Only a negative total produces an invoice row. For example, -300 real plus
                    // -50 projected gives one row of -350, while a zero or positive total gives
                    // none.
                    if (gastos < 0)
                    {
                        // An account without a due day uses day 10.
                        var vencDay = cc.ContaVencimentoFatura ?? (short)10;
                        DateTime venc = FaturaRules.CalcularPrevisaoVencimento(mesano, vencDay, FaturaRules.NormalizarFechamento(cc.ContaFechamentofatura));

                        // The projected due date must fall inside the requested window. This is
                        // why a month earlier than the window can still yield a row.
                        if (venc >= invMesInicio && venc <= invMesFim)
                        {
                            var nomeFatura = $"[PREVISÃO] Fatura Cartão: {cc.ContaDes}";
                            // The description filter is applied in memory, ignoring case, because
                            // this row never passed through the SQL text filter.
                            if (string.IsNullOrEmpty(filter.Descricao) || nomeFatura.Contains(filter.Descricao, StringComparison.OrdinalIgnoreCase))
                            {
                                // Projected invoices carry MovimentacaoId 0 and the mesano they
                                // were computed for.
                                incMovList.Add(new MovimentacaoResponseDTO
                                {
                                    MovimentacaoId = 0,
                                    UsuarioId = usuarioId,
                                    MovimentacaoData = venc,
                                    MovimentacaoDesc = nomeFatura,
                                    MovimentacaoValor = gastos,
                                    MovimentacaoObs = $"Projeção baseada nos gastos da fatura {mesano}",
                                    MovimentacaoPosicao = "A",
                                    IsVirtual = true,
                                    MovimentacaoConta = cc.ContaDes,
                                    ContaId = cc.ContaId,
                                    MovimentacaoFaturaMesano = mesano
                                });
                            }
                        }
                    }
                }
                    // The month advances once all accounts have been checked for the current
                    // mesano.
                    currentMes = currentMes.AddMonths(1);
                }
            }

            // The list is sorted again because virtual rows were appended after the SQL ordering.
            // Conta and categoria sort on the names already resolved into the DTOs, using the same
            // whitelist and fallback as above.
            if (!string.IsNullOrEmpty(filter.SortColumn))
            {
                bool desc = "desc".Equals(filter.SortDirection, StringComparison.OrdinalIgnoreCase);
                var sortedList = filter.SortColumn.ToLower() switch
                {
                    "data" => desc ? incMovList.OrderByDescending(m => m.MovimentacaoData) : incMovList.OrderBy(m => m.MovimentacaoData),
                    "descricao" => desc ? incMovList.OrderByDescending(m => m.MovimentacaoDesc) : incMovList.OrderBy(m => m.MovimentacaoDesc),
                    "conta" => desc ? incMovList.OrderByDescending(m => m.MovimentacaoConta) : incMovList.OrderBy(m => m.MovimentacaoConta),
                    "categoria" => desc ? incMovList.OrderByDescending(m => m.MovimentacaoCategoria) : incMovList.OrderBy(m => m.MovimentacaoCategoria),
                    "valor" => desc ? incMovList.OrderByDescending(m => m.MovimentacaoValor) : incMovList.OrderBy(m => m.MovimentacaoValor),
                    _ => incMovList.OrderByDescending(m => m.MovimentacaoData)
                };
                incMovList = sortedList.ToList();
            }
            else
            {
                incMovList = incMovList.OrderByDescending(m => m.MovimentacaoData).ToList();
            }

            _logger.LogInformation("[API] Returning {Count} total records", incMovList.Count);
            // Real, fixed-projection and invoice-projection rows are returned together. IsVirtual
            // tells them apart.
            return Ok(incMovList);
        }
    }
}
