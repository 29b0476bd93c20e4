/*
 * Reconciles, edits, creates, converts and terminates the signed-in user's financial entries
 * (Movimentacao rows), and keeps recurring entries, their future occurrences, credit masters and
 * goal deposits in line with each other. Endpoints load rows through GetUsuarioId, change them on
 * the shared _context, save, and then call the private helpers, chiefly
 * EnsureRecurrenceTemplateForMovAsync, which materialises the next monthly occurrence of a
 * recurring template and relinks its descendants. Rows point to their template through
 * MovimentacaoOrigemTemplateId, falling back to MovimentacaoOrigemId when that is null, and
 * installment groups share GrupoParcelamentoId. Month comparisons use keys of year*100+month, and
 * "today" is UTC shifted by minus three hours. Most terminations are soft deletes (IsDeleted plus
 * MovimentacaoExcluida = "S"); a few paths remove rows outright together with their transfers and
 * financial rows.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public partial class MovimentacoesController : ControllerBase
    {
        // Helper: templates fixas sempre repetem; esporádicas expiram se o regime atual
        // terminou (Padrão A) ou se já passou o mês atual (Padrão B).
        private async Task EnsureRecurrenceTemplateForMovAsync(Movimentacao template, short usuarioId)
        {
            // Entry guard: only a recurring (MovimentacaoFixaMensal) template that is not
            // soft-deleted can spawn occurrences; anything else leaves the database untouched.
            // Callers pass rows that may be templates or plain occurrences, so this check is what
            // makes calling the helper after every save harmless for ordinary entries.
            if (!template.MovimentacaoFixaMensal || template.IsDeleted) return;

            // "Today" is UTC minus three hours, truncated to the date, so every period key below
            // follows that clock and not the server's local time.
            var today = DateTime.UtcNow.AddHours(-3).Date;

            // Short-circuit when a next occurrence already exists. For a sporadic template it
            // counts any live child dated in the current month; for a fixed one, any live child
            // dated today or later. Example: a fixed template with a child on the 10th of next
            // month returns here, so nothing is generated twice.
            var hasNext = await _context.Movimentacaos.AnyAsync(m =>
                m.UsuarioId == usuarioId &&
                !m.IsDeleted &&
                m.MovimentacaoOrigemTemplateId == template.MovimentacaoId &&
                (
                    (template.MovimentacaoIsEsporadica &&
                     m.MovimentacaoData.Year == today.Year && m.MovimentacaoData.Month == today.Month)
                    ||
                    (!template.MovimentacaoIsEsporadica && m.MovimentacaoData >= today)
                )
            );

            if (hasNext) return;

            decimal currentPeriodKey;

            // A sporadic template only repeats in its own month: if the template's year and month
            // differ from today's, the method stops. When it continues, the template's key and
            // today's key are equal, so currentPeriodKey is the current month either way.
            if (template.MovimentacaoIsEsporadica)
            {
                // Padrão B: expira se já passou o mês atual (ex: esporádica de Março só repete em Março).
                if (!(today.Year == template.MovimentacaoData.Year && today.Month == template.MovimentacaoData.Month))
                    return;

                currentPeriodKey = template.MovimentacaoData.Year * 100 + template.MovimentacaoData.Month;
            }
            else
            {
                // Fixed templates measure from the current month, e.g. month 7 of year 2030 gives
                // key 203007.
                currentPeriodKey = today.Year * 100 + today.Month;
            }

            // All live descendants, either linked by MovimentacaoOrigemTemplateId or, for rows
            // whose template link is still null, by MovimentacaoOrigemId. This list drives both
            // the latest-month calculation and the skip-existing-month test in the generation
            // loop.
            var allHistory = await _context.Movimentacaos.Where(m =>
                m.UsuarioId == usuarioId &&
                !m.IsDeleted &&
                (m.MovimentacaoOrigemTemplateId == template.MovimentacaoId ||
                 (m.MovimentacaoOrigemTemplateId == null && m.MovimentacaoOrigemId == template.MovimentacaoId))
            ).ToListAsync();

            decimal maxPeriodKey;

            if (template.MovimentacaoIsEsporadica)
            {
                // For a sporadic template maxPeriodKey is only assigned; the start date below is
                // taken from currentPeriodKey instead.
                maxPeriodKey = template.MovimentacaoData.Year * 100 + template.MovimentacaoData.Month;
            }
            else
            {
                // Uses the same predicate as allHistory, so templateHistory holds the same rows;
                // its maximum month key is the newest occurrence already stored.
                var templateHistory = allHistory.Where(m =>
                    m.MovimentacaoOrigemTemplateId == template.MovimentacaoId ||
                    (m.MovimentacaoOrigemTemplateId == null && m.MovimentacaoOrigemId == template.MovimentacaoId)).ToList();

                if (templateHistory.Count == 0)
                {
                    maxPeriodKey = currentPeriodKey;
                }
                else
                {
                    // The newest stored month is floored at the current month so generation never
                    // restarts in the past. Example: history up to key 202405 while today is
                    // 202403 keeps 202405; history ending at 202401 becomes 202403.
                    maxPeriodKey = templateHistory.Max(m => m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month);
                    if (maxPeriodKey < currentPeriodKey) maxPeriodKey = currentPeriodKey;
                }
            }

            DateTime startDate;
            if (template.MovimentacaoIsEsporadica)
            {
                // Padrão B: gera do mês atual até template.MovimentacaoMesesFixos meses à frente.
                startDate = new DateTime((int)(currentPeriodKey / 100), (int)(currentPeriodKey % 100), 1);
            }
            else
            {
                // Next month after maxPeriodKey, wrapping December into January of the following
                // year: key 202412 gives nextM 13, which becomes month 1 of 2025.
                int nextM = (int)(maxPeriodKey % 100) + 1;
                int nextY = (int)(maxPeriodKey / 100);
                if (nextM > 12) { nextM = 1; nextY++; }
                startDate = new DateTime(nextY, nextM, 1);
            }

            // Candidates are built in memory first; only the earliest surviving one is inserted
            // below, so savedNextTemplateId stays -1 until that insert gets its database id.
            var newNextList = new List<Movimentacao>();
            decimal savedNextTemplateId = -1;

            // Scans at most twelve months from startDate and skips any month in which some
            // descendant already exists, whatever that descendant's flags are.
            for (int i = 0; i < 12; i++)
            {
                DateTime nextDate = startDate.AddMonths(i);
                decimal nKey = nextDate.Year * 100 + nextDate.Month;

                var exists = allHistory.Any(m => m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month == nKey);
                if (exists) continue;

                // The new occurrence copies the template's money, account, card, category, goal
                // and installment fields, is itself recurring and open (position "A"), and points
                // back to the template through MovimentacaoOrigemTemplateId.
                var nextTemplate = new Movimentacao
                {
                    UsuarioId = usuarioId,
                    MovimentacaoTipo = template.MovimentacaoTipo,
                    MovimentacaoTipoDetalhe = template.MovimentacaoTipoDetalhe,
                    MovimentacaoValor = template.MovimentacaoValor,
                    MovimentacaoData = new DateTime(nextDate.Year, nextDate.Month, Math.Min(template.MovimentacaoData.Day, DateTime.DaysInMonth(nextDate.Year, nextDate.Month))),
                    MovimentacaoFormaPgto = template.MovimentacaoFormaPgto,
                    ContaId = template.ContaId,
                    CartaoId = template.CartaoId,
                    MovimentacaoTrfContaOrigemId = template.MovimentacaoTrfContaOrigemId,
                    MovimentacaoTrfCartaoOrigemId = template.MovimentacaoTrfCartaoOrigemId,
                    CategoriaId = template.CategoriaId,
                    MovimentacaoDesc = template.MovimentacaoDesc,
                    MovimentacaoFixaMensal = true,
                    MovimentacaoIsEsporadica = template.MovimentacaoIsEsporadica,
                    MovimentacaoMesesFixos = template.MovimentacaoMesesFixos,
                    MovimentacaoQtdParcelas = template.MovimentacaoQtdParcelas,
                    MovimentacaoParcTot = template.MovimentacaoParcTot,
                    MovimentacaoParcela = template.MovimentacaoParcela,
                    MovimentacaoPosicao = "A",
                    MovimentacaoOrigemTemplateId = template.MovimentacaoId,
                    GrupoParcelamentoId = template.GrupoParcelamentoId,
                    MetaId = template.MetaId,
                    CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };

                // Occurrences paid by "CREDITO" or "CRÉDITO" are always stored as a single
                // installment 1 of 1, whatever the template holds. This matters below: it means
                // firstNext never has MovimentacaoParcTot above 1.
                if (nextTemplate.MovimentacaoFormaPgto == "CREDITO" || nextTemplate.MovimentacaoFormaPgto == "CRÉDITO")
                {
                    nextTemplate.MovimentacaoParcTot = 1;
                    nextTemplate.MovimentacaoParcela = 1;
                }

                newNextList.Add(nextTemplate);
            }

            if (newNextList.Count > 0)
            {
                // Fixed templates keep only candidates after the current month, so the current
                // month is never materialised here; sporadic candidates start in the current month
                // and are kept as built.
                if (!template.MovimentacaoIsEsporadica)
                {
                    newNextList = newNextList.Where(n => n.MovimentacaoData.Year * 100 + n.MovimentacaoData.Month > currentPeriodKey).ToList();
                }
            }

            if (newNextList.Count > 0)
            {
                // Only the first candidate is added and saved; the rest of the list is discarded.
                // The save is needed before the relinking below because savedNextTemplateId must
                // hold the database-generated id.
                _context.Movimentacaos.Add(newNextList.First());
                await _context.SaveChangesAsync();
                savedNextTemplateId = newNextList.First().MovimentacaoId;

                List<decimal> mastersToRenumber = new();

                var firstNext = newNextList.First();
                // The template's own parent template, if it has one; no row matches when
                // MovimentacaoOrigemTemplateId is null. It decides which master the credit logic
                // measures from and which masters get renumbered.
                var parent = await _context.Movimentacaos.FirstOrDefaultAsync(p => p.MovimentacaoId == template.MovimentacaoOrigemTemplateId);

                if (firstNext.MovimentacaoFormaPgto == "CREDITO" || firstNext.MovimentacaoFormaPgto == "CRÉDITO")
                {
                    // The reference master is the new occurrence, unless the parent is also a
                    // credit entry in an earlier month than the new occurrence, in which case the
                    // parent is used. fatuKey is then the reference master's month key.
                    var referenceMaster = firstNext;
                    if (parent != null && (parent.MovimentacaoFormaPgto == "CREDITO" || parent.MovimentacaoFormaPgto == "CRÉDITO"))
                    {
                        decimal pKey = parent.MovimentacaoData.Year * 100 + parent.MovimentacaoData.Month;
                        decimal fhKey = firstNext.MovimentacaoData.Year * 100 + firstNext.MovimentacaoData.Month;
                        if (fhKey > pKey) referenceMaster = parent;
                    }

                    decimal fatuKey = referenceMaster.MovimentacaoData.Year * 100 + referenceMaster.MovimentacaoData.Month;
                    // Every live credit row on the reference master's account with the same
                    // payment string, loaded in full; both shortening branches below filter this
                    // list in memory.
                    var futureCardMasters = await _context.Movimentacaos.Where(m =>
                        m.UsuarioId == usuarioId &&
                        !m.IsDeleted &&
                        m.ContaId == referenceMaster.ContaId &&
                        m.MovimentacaoFormaPgto == referenceMaster.MovimentacaoFormaPgto &&
                        (m.MovimentacaoFormaPgto == "CREDITO" || m.MovimentacaoFormaPgto == "CRÉDITO")
                    ).ToListAsync();

                    // Since firstNext always has MovimentacaoParcTot of 1, this block can only run
                    // when the parent was chosen as reference master and the parent spans more
                    // than one installment.
                    if (referenceMaster.MovimentacaoParcTot > 1)
                    {
                        if (referenceMaster.MovimentacaoIsEsporadica)
                        {
                            // PADRÃO B: encurta os masters futuros ao marcar "Não" (set FALSE).
                            var masterFutureCardBlock = futureCardMasters.Where(m => !m.MovimentacaoIsEsporadica && (m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month) > fatuKey).ToList();

                            foreach (var m in masterFutureCardBlock)
                            {
                                _context.Movimentacaos.Remove(m);

                                var ParcelasTrailing = await _context.Movimentacaos.Where(c =>
                                    c.UsuarioId == usuarioId &&
                                    !c.IsDeleted &&
                                    c.GrupoParcelamentoId == referenceMaster.MovimentacaoId &&
                                    c.MovimentacaoOrigemTemplateId == m.MovimentacaoId
                                ).ToListAsync();

                                foreach (var p in ParcelasTrailing)
                                {
                                    _context.Movimentacaos.Remove(p);
                                    _context.Transferencias.RemoveRange(_context.Transferencias.Where(t =>
                                        (t.MovimentacaoOrigemId == p.MovimentacaoId) ||
                                        (t.MovimentacaoDestinoId == p.MovimentacaoId)));
                                }
                            }
                        }
                        else
                        {
                            // PADRÃO A: encurta os parceladeados cujas parcelas ainda extrapolam o fim da nova vigência.
                            var futureCardBlock = futureCardMasters.Where(m => !m.MovimentacaoIsEsporadica && (m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month) > fatuKey).ToList();

                            foreach (var m in futureCardBlock)
                            {
                                // The last generated non-sporadic installment of this master
                                // inside the reference group, found by the highest
                                // MovimentacaoParcela; without one the master is left untouched.
                                var lastInst = await _context.Movimentacaos.Where(c =>
                                    c.UsuarioId == usuarioId &&
                                    !c.IsDeleted &&
                                    c.GrupoParcelamentoId == referenceMaster.MovimentacaoId &&
                                    (c.MovimentacaoOrigemTemplateId == m.MovimentacaoId || c.MovimentacaoOrigemId == m.MovimentacaoId) &&
                                    !c.MovimentacaoIsEsporadica
                                ).OrderByDescending(c => c.MovimentacaoParcela).FirstOrDefaultAsync();

                                if (lastInst != null)
                                {
                                    // Sporadic installments hanging off this master are deleted
                                    // with their transfers before the installment count is
                                    // reconsidered.
                                    var ParcelasTrailing = await _context.Movimentacaos.Where(c =>
                                        c.UsuarioId == usuarioId &&
                                        !c.IsDeleted &&
                                        c.GrupoParcelamentoId == referenceMaster.MovimentacaoId &&
                                        (c.MovimentacaoOrigemTemplateId == m.MovimentacaoId || c.MovimentacaoOrigemId == m.MovimentacaoId) &&
                                        c.MovimentacaoIsEsporadica
                                    ).ToListAsync();

                                    foreach (var p in ParcelasTrailing)
                                    {
                                        _context.Movimentacaos.Remove(p);
                                        _context.Transferencias.RemoveRange(_context.Transferencias.Where(t =>
                                            (t.MovimentacaoOrigemId == p.MovimentacaoId) ||
                                            (t.MovimentacaoDestinoId == p.MovimentacaoId)));
                                    }

                                    // difference is how many installments the master declares
                                    // beyond the last one actually generated. Example: ParcTot 10
                                    // with last installment 7 gives 3 still pending.
                                    var totalGenerated = (int)lastInst.MovimentacaoParcela;
                                    var difference = (int)m.MovimentacaoParcTot - totalGenerated;

                                    if (difference > 0)
                                    {
                                        int cancelableCount = 0;
                                        var checkDate = lastInst.MovimentacaoData;

                                        // Walks month by month from the last installment, counting
                                        // only months whose key is after fatuKey, until difference
                                        // such months are counted; checkDate ends on the last
                                        // counted month. The AddMonths conditional yields 1 in
                                        // both branches, so each pass advances exactly one month,
                                        // and the due day is clamped to the month length as above.
                                        while (cancelableCount < difference)
                                        {
                                            checkDate = new DateTime(checkDate.Year, checkDate.Month, 1).AddMonths(1 - m.MovimentacaoData.Day == 31 || DateTime.DaysInMonth(checkDate.Year, checkDate.Month) < m.MovimentacaoData.Day ? 1 : 1);
                                            var checkDueDate = new DateTime(checkDate.Year, checkDate.Month, Math.Min(m.MovimentacaoData.Day, DateTime.DaysInMonth(checkDate.Year, checkDate.Month)));
                                            decimal mockKey = checkDueDate.Year * 100 + checkDueDate.Month;

                                            if (mockKey > fatuKey)
                                            {
                                                cancelableCount++;
                                            }
                                        }
                                        if (cancelableCount > 0)
                                        {
                                            // If no non-sporadic credit row of the group exists on
                                            // or after the first day of the last counted month,
                                            // the master's total is cut down to the installments
                                            // already generated; otherwise its declared total
                                            // stays.
                                            var cancelableMonths = await _context.Movimentacaos.Where(c =>
                                                c.UsuarioId == usuarioId &&
                                                !c.IsDeleted &&
                                                c.GrupoParcelamentoId == referenceMaster.MovimentacaoId &&
                                                c.MovimentacaoData >= new DateTime(checkDate.Year, checkDate.Month, 1) &&
                                                (c.MovimentacaoFormaPgto == "CREDITO" || c.MovimentacaoFormaPgto == "CRÉDITO") &&
                                                !c.MovimentacaoIsEsporadica
                                            ).AnyAsync();

                                            if (!cancelableMonths)
                                            {
                                                m.MovimentacaoParcTot = (short)totalGenerated;
                                                _context.Movimentacaos.Update(m);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Finds the card-purchase link (MovimentacaoCartaoCompra) for the new credit
                    // occurrence. First choice: the parent's link, used only when the parent is a
                    // credit entry in an earlier month; -1 means none found.
                    decimal parentCC = -1;
                    if (parent != null && (parent.MovimentacaoFormaPgto == "CREDITO" || parent.MovimentacaoFormaPgto == "CRÉDITO"))
                    {
                        decimal pKey = parent.MovimentacaoData.Year * 100 + parent.MovimentacaoData.Month;
                        decimal fhKey = firstNext.MovimentacaoData.Year * 100 + firstNext.MovimentacaoData.Month;
                        if (fhKey > pKey)
                        {
                            parentCC = parent.MovimentacaoCartaoCompra ?? -1;
                        }
                    }
                    if (parentCC == -1)
                    {
                        // Second choice: the newest earlier credit row on the same account,
                        // excluding the new row itself. The month-key alternative compares a row's
                        // key with itself, so it holds for every row and the filter admits any
                        // earlier credit row on that account.
                        var latestPrevious = await _context.Movimentacaos.Where(m =>
                            m.UsuarioId == usuarioId &&
                            (m.MovimentacaoFormaPgto == "CREDITO" || m.MovimentacaoFormaPgto == "CRÉDITO") &&
                            !m.IsDeleted &&
                            m.ContaId == firstNext.ContaId &&
                            m.MovimentacaoId != firstNext.MovimentacaoId &&
                            m.MovimentacaoData < firstNext.MovimentacaoData &&
                            (m.MovimentacaoIsEsporadica ||
                             m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month >= m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month)
                        ).OrderByDescending(m => m.MovimentacaoData).FirstOrDefaultAsync();
                        if (latestPrevious != null)
                        {
                            parentCC = latestPrevious.MovimentacaoCartaoCompra ?? -1;
                        }
                    }
                    // Only a positive link is copied; a null or -1 link falls through to the
                    // previous-month lookup.
                    if (parentCC > 0)
                    {
                        firstNext.MovimentacaoCartaoCompra = parentCC;
                    }
                    else
                    {
                        decimal fhKey2 = firstNext.MovimentacaoData.Year * 100 + firstNext.MovimentacaoData.Month;
                        // Last resort: the key of the month before the new occurrence. Subtracting
                        // 1 works inside a year; for January 89 is subtracted, since a key ending
                        // in 01 minus 89 ends in 12 of the year before.
                        decimal virtualPrevKey = fhKey2 == 202603 ? 202602 : (fhKey2 % 100 == 1 ? fhKey2 - 89 : fhKey2 - 1);
                        // A non-sporadic credit master on the same account in that previous month,
                        // read without tracking; it is used only when it already carries a
                        // positive card-purchase link.
                        var lastPrevMaster = await _context.Movimentacaos.AsNoTracking().Where(m =>
                            m.UsuarioId == usuarioId &&
                            (m.MovimentacaoFormaPgto == "CREDITO" || m.MovimentacaoFormaPgto == "CRÉDITO") &&
                            !m.IsDeleted &&
                            m.ContaId == firstNext.ContaId &&
                            !m.MovimentacaoIsEsporadica &&
                            (m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month) == virtualPrevKey
                        ).FirstOrDefaultAsync();
                        if (lastPrevMaster != null && lastPrevMaster.MovimentacaoCartaoCompra > 0)
                        {
                            bool isContinuousChain = true;
                            decimal checkKey = fhKey2 == 202603 ? 202601 : (fhKey2 % 100 == 1 ? fhKey2 - 89 : fhKey2 - 1);
                            // Walks checkKey down while it is above virtualPrevKey and requires a
                            // "CREDITO" row on the account in each such month; one empty month
                            // breaks the chain and the new occurrence stays unlinked.
                            while (checkKey > virtualPrevKey)
                            {
                                bool hasInstInMonth = await _context.Movimentacaos.AnyAsync(m =>
                                    m.UsuarioId == usuarioId &&
                                    m.MovimentacaoFormaPgto == "CREDITO" &&
                                    !m.IsDeleted &&
                                    m.ContaId == firstNext.ContaId &&
                                    (m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month) == checkKey
                                );
                                if (!hasInstInMonth)
                                {
                                    isContinuousChain = false;
                                    break;
                                }
                                checkKey = checkKey == 202603 ? 202601 : (checkKey - 1);
                            }
                            if (isContinuousChain)
                            {
                                // On an unbroken chain the new occurrence points at the previous
                                // master's own id, not at that master's link value.
                                firstNext.MovimentacaoCartaoCompra = lastPrevMaster.MovimentacaoId;
                                _context.Movimentacaos.Update(firstNext);
                            }
                        }
                    }
                }
                else if (parent != null)
                {
                    // For non-credit occurrences the parent's card-purchase link is copied as is,
                    // including null.
                    firstNext.MovimentacaoCartaoCompra = parent.MovimentacaoCartaoCompra;
                }

                if (!template.MovimentacaoIsEsporadica)
                {
                    // Masters whose installment numbering must be recomputed. For credit, the
                    // later non-sporadic credit masters on the same account and payment string;
                    // otherwise just the occurrence inserted above.
                    List<decimal> targetParcelas;
                    if (firstNext.MovimentacaoFormaPgto == "CREDITO" || firstNext.MovimentacaoFormaPgto == "CRÉDITO")
                    {
                        var subsequentMasters = await _context.Movimentacaos.Where(m =>
                            m.UsuarioId == usuarioId &&
                            !m.IsDeleted &&
                            m.ContaId == firstNext.ContaId &&
                            m.MovimentacaoFormaPgto == firstNext.MovimentacaoFormaPgto &&
                            (m.MovimentacaoFormaPgto == "CREDITO" || m.MovimentacaoFormaPgto == "CRÉDITO") &&
                            (m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month) > (firstNext.MovimentacaoData.Year * 100 + firstNext.MovimentacaoData.Month)
                        ).ToListAsync();

                        targetParcelas = subsequentMasters.Where(m => !m.MovimentacaoIsEsporadica)
                                                          .Select(m => m.MovimentacaoId)
                                                          .ToList();
                    }
                    else
                    {
                        targetParcelas = new List<decimal> { savedNextTemplateId };
                    }

                    // Live non-sporadic descendants of the template. Each one missing the template
                    // link is backfilled with it, and each of their non-sporadic children is moved
                    // to hang off the new occurrence instead.
                    var allFutureFixed = await _context.Movimentacaos.Where(m =>
                        m.UsuarioId == usuarioId &&
                        !m.IsDeleted &&
                        (m.MovimentacaoOrigemTemplateId == template.MovimentacaoId ||
                         (m.MovimentacaoOrigemTemplateId == null && m.MovimentacaoOrigemId == template.MovimentacaoId)) &&
                        !m.MovimentacaoIsEsporadica
                    ).ToListAsync();

                    foreach (var fut in allFutureFixed)
                    {
                        if (fut.MovimentacaoOrigemTemplateId == null)
                        {
                            fut.MovimentacaoOrigemTemplateId = template.MovimentacaoId;
                            _context.Movimentacaos.Update(fut);
                        }

                        var futLinks = await _context.Movimentacaos.Where(l =>
                            l.UsuarioId == usuarioId &&
                            !l.IsDeleted &&
                            l.MovimentacaoOrigemTemplateId == fut.MovimentacaoId &&
                            !l.MovimentacaoIsEsporadica
                        ).ToListAsync();

                        foreach (var fl in futLinks)
                        {
                            fl.MovimentacaoOrigemTemplateId = savedNextTemplateId;
                            _context.Movimentacaos.Update(fl);
                        }
                    }

                    // Defensivo: Padrão B no limbo (filhos órfãos referenciando este template).
                    var orphanSporadic = await _context.Movimentacaos.Where(m =>
                        m.UsuarioId == usuarioId &&
                        !m.IsDeleted &&
                        m.MovimentacaoIsEsporadica &&
                        ((m.MovimentacaoOrigemTemplateId == null && m.MovimentacaoOrigemId == template.MovimentacaoId) ||
                         (m.MovimentacaoOrigemTemplateId == template.MovimentacaoId))
                    ).ToListAsync();

                    // Second pass over the same descendants, this time moving their sporadic
                    // children onto the new occurrence, mirroring the non-sporadic pass above.
                    foreach (var fut in allFutureFixed)
                    {
                        var futLinks = await _context.Movimentacaos.Where(l =>
                            l.UsuarioId == usuarioId &&
                            !l.IsDeleted &&
                            l.MovimentacaoOrigemTemplateId == fut.MovimentacaoId &&
                            l.MovimentacaoIsEsporadica
                        ).ToListAsync();
                        foreach (var fl in futLinks)
                        {
                            fl.MovimentacaoOrigemTemplateId = savedNextTemplateId;
                            _context.Movimentacaos.Update(fl);
                        }
                    }

                    // Sporadic orphans get an explicit template link, so later lookups by
                    // MovimentacaoOrigemTemplateId find them without the MovimentacaoOrigemId
                    // fallback.
                    foreach (var orp in orphanSporadic)
                    {
                        orp.MovimentacaoOrigemTemplateId = template.MovimentacaoId;
                        _context.Movimentacaos.Update(orp);
                    }

                    mastersToRenumber.AddRange(targetParcelas);
                    // The template itself is renumbered unless it hangs off a sporadic parent.
                    if (parent == null || !parent.MovimentacaoIsEsporadica)
                    {
                        mastersToRenumber.Add(template.MovimentacaoId);
                    }

                    if (firstNext.MovimentacaoFormaPgto == "CREDITO" || firstNext.MovimentacaoFormaPgto == "CRÉDITO")
                    {
                        // Credit extras: the parent when it lies in an earlier month, plus every
                        // non-sporadic master on the same account and payment string in the window
                        // (parentFixKey, futureFixKey]. When the parent is null or not earlier,
                        // the lower bound is 0, so the window covers every month up to the new
                        // occurrence.
                        decimal futureFixKey = firstNext.MovimentacaoData.Year * 100 + firstNext.MovimentacaoData.Month;
                        decimal parentFixKey = 0;
                        if (parent != null)
                        {
                            parentFixKey = parent.MovimentacaoData.Year * 100 + parent.MovimentacaoData.Month;
                            if (futureFixKey > parentFixKey)
                            {
                                mastersToRenumber.Add(parent.MovimentacaoId);
                            }
                        }

                        var ambiguousSplits = await _context.Movimentacaos.Where(f =>
                            f.UsuarioId == usuarioId &&
                            !f.IsDeleted &&
                            f.ContaId == firstNext.ContaId &&
                            f.MovimentacaoFormaPgto == firstNext.MovimentacaoFormaPgto &&
                            !f.MovimentacaoIsEsporadica &&
                            (f.MovimentacaoData.Year * 100 + f.MovimentacaoData.Month) > (futureFixKey > parentFixKey ? parentFixKey : 0) &&
                            (f.MovimentacaoData.Year * 100 + f.MovimentacaoData.Month) <= futureFixKey
                        ).ToListAsync();

                        if (parent != null)
                        {
                            // The parent is added even if it already appeared; the Distinct below
                            // removes repeats.
                            ambiguousSplits.Add(parent);
                        }

                        mastersToRenumber.AddRange(ambiguousSplits.Select(c => c.MovimentacaoId));
                    }
                }

                // Each master is renumbered once; a failure on one master is swallowed so the
                // others still run and the caller never sees it.
                var distinctMasters = mastersToRenumber.Distinct().ToList();
                foreach (var masterId in distinctMasters)
                {
                    try { await RenumberSubsequentParcelasAsync(usuarioId, masterId); } catch { }
                }
            }
        }

        private async Task SyncCarteiraDepositAsync(Movimentacao mov, short usuarioId)
        {
            decimal? templateRef = mov.MovimentacaoOrigemTemplateId ?? mov.MovimentacaoOrigemId;
            if (templateRef == null) return;

            decimal targetValor = System.Math.Abs(mov.MovimentacaoValor);
            decimal newPeriodKey = mov.MovimentacaoData.Year * 100 + mov.MovimentacaoData.Month;

            List<MetaDeposito> linkedDeposits;
            // Only deposits whose note contains the auto-materialisation marker are candidates;
            // that is the text CreateMovimentacao and CreateTransferMetaDepositsAsync put into the
            // note.
            var query = _context.MetaDepositos.Where(d =>
                d.UsuarioId == usuarioId &&
                !d.IsDeleted &&
                d.DepositoObs != null &&
                d.DepositoObs.Contains("Despesa Fixa materializada")
            );

            // When MovimentacaoOrigemTemplateId is set, templateRef equals it, so both branches
            // filter on the same template id, with deposits lacking a template link matched
            // through MovimentacaoOrigemId.
            if (mov.MovimentacaoOrigemTemplateId != null)
            {
                linkedDeposits = await query.Where(d =>
                    d.MovimentacaoOrigemTemplateId == mov.MovimentacaoOrigemTemplateId ||
                    (d.MovimentacaoOrigemTemplateId == null && d.MovimentacaoOrigemId == mov.MovimentacaoOrigemTemplateId)
                ).ToListAsync();
            }
            else
            {
                linkedDeposits = await query.Where(d =>
                    d.MovimentacaoOrigemTemplateId == templateRef ||
                    (d.MovimentacaoOrigemTemplateId == null && d.MovimentacaoOrigemId == templateRef)
                ).ToListAsync();
            }

            if (!linkedDeposits.Any()) return;

            // Candidates are narrowed to deposits dated in the entry's year and month.
            var monthDeposits = linkedDeposits.Where(d =>
            {
                decimal dKey = d.DepositoData.Year * 100 + d.DepositoData.Month;
                return dKey == newPeriodKey;
            }).ToList();

            if (!monthDeposits.Any())
            {
                int oldMonth = linkedDeposits[0].DepositoData.Month;
                int oldYear = linkedDeposits[0].DepositoData.Year;
                if (oldYear == mov.MovimentacaoData.Year && oldMonth == mov.MovimentacaoData.Month)
                {
                    monthDeposits = linkedDeposits;
                }
                else
                {
                    // No linked deposit in that month: falls back to any marker deposit of the
                    // user in that month whose absolute value is within 0.01 of the entry's value.
                    var allUserDeps = await _context.MetaDepositos.Where(d =>
                        d.UsuarioId == usuarioId &&
                        !d.IsDeleted &&
                        d.DepositoObs != null &&
                        d.DepositoObs.Contains("Despesa Fixa materializada")
                    ).ToListAsync();

                    monthDeposits = allUserDeps.Where(d =>
                        d.DepositoData.Year == mov.MovimentacaoData.Year &&
                        d.DepositoData.Month == mov.MovimentacaoData.Month &&
                        System.Math.Abs(System.Math.Abs(d.DepositoValor) - targetValor) < 0.01m
                    ).ToList();
                }
            }

            if (monthDeposits.Any())
            {
                // Only the first match is touched, and only if its value differs by 0.01 or more;
                // the goal must belong to the same user or nothing changes.
                var deposit = monthDeposits.First();

                if (System.Math.Abs(deposit.DepositoValor - targetValor) >= 0.01m)
                {
                    var meta = await _context.Metas.Include(m => m.MetaDepositos).FirstOrDefaultAsync(m => m.MetaId == deposit.MetaId && m.UsuarioId == usuarioId);
                    if (meta != null)
                    {
                        deposit.DepositoValor = targetValor;
                        // The goal is loaded with its deposits on the same context, so the tracked
                        // deposit changed above is the same instance in that collection and the
                        // sum already includes the new value. The completion flag is set or
                        // cleared to match.
                        meta.MetaValorAtual = meta.MetaDepositos.Where(d => !d.IsDeleted).Sum(d => d.DepositoValor);
                        if (meta.MetaValorAtual >= meta.MetaValorAlvo)
                        {
                            meta.MetaConcluida = true;
                        }
                        else
                        {
                            meta.MetaConcluida = false;
                        }
                        await _context.SaveChangesAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Books one auto deposit per active goal whose destination account equals the entry's
        /// MovimentacaoTrfContaOrigemId, dated targetDate, for the entry's absolute value, and
        /// updates each goal's total. A non-positive account id returns without work; any exception
        /// is logged as a warning and swallowed, and nothing is saved if it happens before the
        /// final save.
        /// </summary>
        private async Task CreateTransferMetaDepositsAsync(Movimentacao template, short usuarioId, DateTime targetDate)
        {
            try
            {
                if (template.MovimentacaoTrfContaOrigemId <= 0) return;

                decimal destAccountId = template.MovimentacaoTrfContaOrigemId;
                decimal valorDeposito = System.Math.Abs(template.MovimentacaoValor);

                var metas = await _context.Metas
                    .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.MetaStatus && m.MetaContaDestinoId == destAccountId)
                    .Include(m => m.MetaDepositos.Where(d => !d.IsDeleted))
                    .ToListAsync();

                if (!metas.Any()) return;

                foreach (var meta in metas)
                {
                    var newDeposit = new MetaDeposito
                    {
                        MetaId = meta.MetaId,
                        UsuarioId = usuarioId,
                        DepositoValor = valorDeposito,
                        DepositoData = targetDate,
                        DepositoObs = $"Auto: Despesa Fixa materializada - {template.MovimentacaoDesc}",
                        SyncId = Guid.NewGuid()
                    };
                    _context.MetaDepositos.Add(newDeposit);

                    // The new deposit is excluded from the loaded deposits and its value added
                    // explicitly, so it is counted exactly once whether or not it already shows up
                    // in the goal's deposit collection after Add.
                    meta.MetaValorAtual = meta.MetaDepositos.Where(d => !d.IsDeleted && d != newDeposit).Sum(d => d.DepositoValor) + valorDeposito;
                    // Completion is only ever switched on here, never back off.
                    if (meta.MetaValorAtual >= meta.MetaValorAlvo && !meta.MetaConcluida)
                    {
                        meta.MetaConcluida = true;
                        _logger.LogInformation(".");
                    }

                    _logger.LogInformation(".");
                }

                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                _logger.LogWarning(".");
            }
        }

        // PATCH: Concilia Movimentação
        [HttpPatch("{movimentacaoId}/conciliar")]
        public async Task<IActionResult> Conciliar(decimal movimentacaoId)
        {
            // Marks an open entry as reconciled. The position is compared after Trim and ToUpper,
            // so " a" counts as open, while a null position is refused like any non-"A" value. The
            // payment date is today in UTC-3 and a save failure becomes a 500 with the exception
            // message.
            var usuarioId = GetUsuarioId();
            var movimentacao = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.MovimentacaoId == movimentacaoId);

            if (movimentacao == null) return NotFound();
            if (movimentacao.MovimentacaoPosicao?.Trim().ToUpper() != "A")
                return BadRequest("Movimentação já está consolidada.");

            movimentacao.MovimentacaoPosicao = "C";
            movimentacao.MovimentacaoDataPagto = DateTime.UtcNow.AddHours(-3).Date;
            movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Erro ao baixar movimentação: {ex.Message}");
            }

            return NoContent();
        }
        // PATCH: Desconcilia Movimentação
        [HttpPatch("{id}/desconciliar")]
        public async Task<IActionResult> Desconciliar(decimal id)
        {
            // Exact reverse of Conciliar: a reconciled "C" entry goes back to "A" and its payment
            // date is cleared; any other position, null included, gets 400.
            var usuarioId = GetUsuarioId();
            var movimentacao = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.MovimentacaoId == id);

            if (movimentacao == null) return NotFound();
            if (movimentacao.MovimentacaoPosicao?.Trim().ToUpper() != "C")
                return BadRequest("Movimentação já está em aberto.");

            movimentacao.MovimentacaoPosicao = "A";
            movimentacao.MovimentacaoDataPagto = null;
            movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Erro ao desconciliar movimentação: {ex.Message}");
            }

            return NoContent();
        }
        /// <summary>
        /// Edits an entry's date, description, notes, category and, if supplied, value; description
        /// and notes are overwritten even when the DTO leaves them null. Installment siblings
        /// receive the same description, category and value, then recurring state is refreshed.
        /// </summary>
        [HttpPut("{id}/transferencia")]
        public async Task<IActionResult> UpdateTransferencia(decimal id, [FromBody] UpdateTransferenciaDTO dto)
        {
            var usuarioId = GetUsuarioId();
            var mov = await _context.Movimentacaos
                .Include(m => m.Transferencias)
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.MovimentacaoId == id);

            if (mov == null) return NotFound();

            mov.MovimentacaoData = dto.MovimentacaoData;
            if (dto.MovimentacaoValor.HasValue) mov.MovimentacaoValor = dto.MovimentacaoValor.Value;
            mov.MovimentacaoDesc = dto.MovimentacaoDesc;
            mov.MovimentacaoObservacoes = dto.MovimentacaoObservacoes;

            mov.CategoriaId = dto.CategoriaId;

            // tp takes GrupoParcelamentoId when it is set, otherwise MovimentacaoParcTot,
            // otherwise 0; wasParcelado is true whenever that value exceeds 1.
            var tp = mov.GrupoParcelamentoId ?? mov.MovimentacaoParcTot ?? 0;
            var wasParcelado = tp > 1;

            if (wasParcelado)
            {
                // The group is the parent row, every row sharing its group id and every row whose
                // MovimentacaoOrigemId points to it; each receives the full new value, not a share
                // of it.
                var parentId = mov.GrupoParcelamentoId ?? mov.MovimentacaoId;
                var installments = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId && m.IsDeleted == false && (m.MovimentacaoId == parentId || m.GrupoParcelamentoId == parentId || m.MovimentacaoOrigemId == parentId))
                    .ToListAsync();

                foreach (var inst in installments)
                {
                    inst.MovimentacaoDesc = dto.MovimentacaoDesc;
                    inst.CategoriaId = dto.CategoriaId;
                    if (dto.MovimentacaoValor.HasValue)
                    {
                        inst.MovimentacaoValor = dto.MovimentacaoValor.Value;
                    }
                }
            }

            // Let EF Core handle update naturally
            await _context.SaveChangesAsync();
            // Runs only after the edit is saved, so the deposit sync and recurrence generation
            // read the new values from the database. Deposit sync comes first, then the next
            // occurrence is ensured.
            if (mov.MovimentacaoFixaMensal)
            {
                await SyncCarteiraDepositAsync(mov, usuarioId);
                await EnsureRecurrenceTemplateForMovAsync(mov, usuarioId);
            }
            if (wasParcelado)
            {
                // The group's parent is re-read without tracking and passed to the recurrence
                // helper, which returns unless that parent is itself a live recurring template.
                var grp = _context.Movimentacaos.AsNoTracking().FirstOrDefault(x => x.MovimentacaoId == (mov.GrupoParcelamentoId ?? mov.MovimentacaoId));
                if (grp != null) await EnsureRecurrenceTemplateForMovAsync(grp, usuarioId);
            }
            return NoContent();
        }
        /// <summary>
        /// Turns a sporadic entry (flag set or MovimentacaoTipoDetalhe "ESPORADICA" in any case)
        /// into a fixed monthly series. If its template still exists, the template and all its
        /// instances become fixed; otherwise a new master is created and the entry's family hangs
        /// off it. Either way the recurrence helper then fills the next occurrence.
        /// </summary>
        [HttpPut("{id}/converter-materializacao")]
        public async Task<IActionResult> ConvertToMaterialization(decimal id, [FromBody] ConvertToMaterializationDTO dto)
        {
            var usuarioId = GetUsuarioId();
            var mov = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.MovimentacaoId == id);

            if (mov == null) return NotFound();
            if (!(mov.MovimentacaoIsEsporadica || string.Equals(mov.MovimentacaoTipoDetalhe, "ESPORADICA", StringComparison.OrdinalIgnoreCase)))
                return BadRequest("Somente migração de esporádicas.");

            var oldTemplateId = mov.MovimentacaoOrigemTemplateId ?? mov.MovimentacaoOrigemId;

            if (oldTemplateId != null)
            {
                var template = await _context.Movimentacaos.FirstOrDefaultAsync(t =>
                    t.UsuarioId == usuarioId &&
                    t.MovimentacaoId == oldTemplateId &&
                    !t.IsDeleted
                );
                if (template != null)
                {
                    // The existing template becomes a fixed monthly template; every instance
                    // linked by either field inherits the template's month count, and each
                    // instance other than the template is relinked to it through both fields.
                    template.MovimentacaoIsEsporadica = false;
                    template.MovimentacaoFixaMensal = true; // É lançamento, não agenda antiga

                    var allInstances = await _context.Movimentacaos.Where(m =>
                        m.UsuarioId == usuarioId &&
                        !m.IsDeleted &&
                        (m.MovimentacaoOrigemTemplateId == template.MovimentacaoId || m.MovimentacaoOrigemId == template.MovimentacaoId)
                    ).ToListAsync();

                    foreach (var inst in allInstances)
                    {
                        inst.MovimentacaoIsEsporadica = false;
                        inst.MovimentacaoFixaMensal = true;
                        inst.MovimentacaoMesesFixos = template.MovimentacaoMesesFixos;

                        if (inst.MovimentacaoId != oldTemplateId)
                        {
                            inst.MovimentacaoOrigemId = oldTemplateId;
                            inst.MovimentacaoOrigemTemplateId = template.MovimentacaoId;
                            _context.Movimentacaos.Update(inst);
                        }
                    }

                    // Picks one sporadic row to discard: another row linked to this template, or
                    // the row the template itself came from. The filter runs in the database,
                    // where the instances flipped to non-sporadic above still hold their old flag
                    // until the save below.
                    var originator = await _context.Movimentacaos.FirstOrDefaultAsync(o =>
                        o.UsuarioId == usuarioId &&
                        !o.IsDeleted &&
                        o.MovimentacaoIsEsporadica &&
                        ((o.MovimentacaoOrigemTemplateId == template.MovimentacaoId && o.MovimentacaoId != template.MovimentacaoId) ||
                         o.MovimentacaoId == template.MovimentacaoOrigemId)
                    );
                    if (originator != null)
                    {
                        // The discarded row is hard-removed together with its financial rows and
                        // any transfer on either side, in the same save as the flag changes.
                        _context.Movimentacaos.Remove(originator);
                        var fin = await _context.MovimentacaoFinanceiros.Where(f => f.MovimentacaoId == originator.MovimentacaoId).ToListAsync();
                        if (fin.Any()) _context.MovimentacaoFinanceiros.RemoveRange(fin);
                        var trf = await _context.Transferencias.Where(t => t.MovimentacaoOrigemId == originator.MovimentacaoId || t.MovimentacaoDestinoId == originator.MovimentacaoId).ToListAsync();
                        if (trf.Any()) _context.Transferencias.RemoveRange(trf);
                    }

                    await _context.SaveChangesAsync();

                    // Ponto de Sincronização Exclusivo (Abordagem B - preenche 12 meses)
                    await EnsureRecurrenceTemplateForMovAsync(template, usuarioId);

                    return Ok(new { temporaryId = 0, newGroupId = template.MovimentacaoId });
                }
            }

            // Gera master inativo da nova linha se o template antigo passar ser inexistente ou já estiver mumificado/inativo
            var newMaster = new Movimentacao
            {
                UsuarioId = usuarioId,
                MovimentacaoTipo = mov.MovimentacaoTipo,
                MovimentacaoTipoDetalhe = mov.MovimentacaoTipoDetalhe,
                MovimentacaoValor = mov.MovimentacaoValor,
                MovimentacaoData = new DateTime(mov.MovimentacaoData.Year, mov.MovimentacaoData.Month, 1),
                MovimentacaoFormaPgto = mov.MovimentacaoFormaPgto,
                ContaId = mov.ContaId,
                CartaoId = mov.CartaoId,
                MovimentacaoTrfContaOrigemId = mov.MovimentacaoTrfContaOrigemId,
                MovimentacaoTrfCartaoOrigemId = mov.MovimentacaoTrfCartaoOrigemId,
                CategoriaId = mov.CategoriaId,
                MovimentacaoDesc = mov.MovimentacaoDesc,
                MovimentacaoFixaMensal = true,
                MovimentacaoIsEsporadica = false,
                MovimentacaoMesesFixos = dto.MesesFixos ?? 6,
                MovimentacaoQtdParcelas = mov.MovimentacaoQtdParcelas,
                MovimentacaoParcTot = mov.MovimentacaoParcTot,
                MovimentacaoParcela = mov.MovimentacaoParcela,
                MovimentacaoPosicao = "A",
                GrupoParcelamentoId = mov.GrupoParcelamentoId,
                MetaId = mov.MetaId,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            _context.Movimentacaos.Add(newMaster);
            await _context.SaveChangesAsync();

            // The entry, plus rows pointing to it by either link, becomes fixed with the new
            // master's month count. All but the entry are relinked: MovimentacaoOrigemId to the
            // entry, MovimentacaoOrigemTemplateId to the new master; the entry keeps its own
            // links.
            var prevInstances = await _context.Movimentacaos.Where(m =>
                m.UsuarioId == usuarioId &&
                !m.IsDeleted &&
                (m.MovimentacaoId == id ||
                 m.MovimentacaoOrigemId == id ||
                 m.MovimentacaoOrigemTemplateId == id)
            ).ToListAsync();

            foreach (var prev in prevInstances)
            {
                prev.MovimentacaoIsEsporadica = false;
                prev.MovimentacaoFixaMensal = true;
                prev.MovimentacaoMesesFixos = newMaster.MovimentacaoMesesFixos;

                if (prev.MovimentacaoId != id)
                {
                    prev.MovimentacaoOrigemId = id;
                    prev.MovimentacaoOrigemTemplateId = newMaster.MovimentacaoId;
                    _context.Movimentacaos.Update(prev);
                }
            }

            await _context.SaveChangesAsync();

            // Ponto de Sincronização Exclusivo (Abordagem B - preenche 12 meses)
            await EnsureRecurrenceTemplateForMovAsync(newMaster, usuarioId);

            return Ok(new { temporaryId = 0, newGroupId = newMaster.MovimentacaoId });
        }
        // POST: api/movimentacoes
        [HttpPost]
        public async Task<ActionResult<Movimentacao>> CreateMovimentacao(CreateMovimentacaoDTO createDto)
        {
            // Creates an entry from the DTO, optionally propagating status to its installment
            // group and syncing a goal deposit from the template it derives from, then ensures the
            // next recurring occurrence. Database update errors and any other exception become a
            // 500 carrying the innermost message.
            try
            {
                var usuarioId = GetUsuarioId();

                // Validar Cartão/Fatura se for Cartão de Crédito
                decimal? templateRef = null;
                decimal valorFinal = 0;
                // Card payments ("CARTAO_CREDITO") need a card owned by the user that has a linked
                // debit account. Only this branch sets templateRef and valorFinal, so the
                // goal-deposit sync further down runs only for card entries.
                if (createDto.MovimentacaoFormaPgto == "CARTAO_CREDITO")
                {
                    if (!createDto.CartaoId.HasValue)
                        return BadRequest("Cartão ID é obrigatório para movimentações com Cartão de Crédito.");
                    var cartao = await _context.Cartaos.FirstOrDefaultAsync(c => c.CartaoId == createDto.CartaoId.Value && c.UsuarioId == usuarioId);
                    if (cartao == null)
                        return BadRequest("Cartão informado não encontrado.");
                    if (cartao.CartaoCtaDebId == null)
                        return BadRequest("Conta de débito vinculada ao cartão não está preenchida.");

                    var valorNovaParcela = 0m;
                    var qtdParc = (int)(createDto.MovimentacaoQtdParcelas ?? 1);
                    if (qtdParc <= 0) qtdParc = 1;

                    // A real installment purchase is one that is neither sporadic nor fixed and
                    // has more than one installment; only then is the value split per installment.
                    // Example: 100 over 3 gives 33.3333..., and the rounding below turns that into
                    // 33.34.
                    var isRealInstallment = createDto.MovimentacaoIsEsporadica != true &&
                                            createDto.MovimentacaoFixaMensal != true &&
                                            qtdParc > 1;
                    if (isRealInstallment)
                    {
                        valorNovaParcela = createDto.MovimentacaoValor / qtdParc;
                    }
                    else
                    {
                        valorNovaParcela = createDto.MovimentacaoValor;
                    }

                    templateRef = createDto.MovimentacaoOrigemTemplateId ?? createDto.MovimentacaoOrigemId;
                    // valorFinal keeps the unrounded absolute installment value; the rounded value
                    // is used only for the zero check that follows.
                    valorFinal = System.Math.Abs(valorNovaParcela);

                    // ToPositiveInfinity rounds toward positive infinity at two decimals, so a
                    // positive share can never round to zero; only a negative share above -0.005
                    // becomes 0.00, e.g. -0.004 gives 0.00 and the request is refused.
                    valorNovaParcela = System.Math.Round(valorNovaParcela, 2, System.MidpointRounding.ToPositiveInfinity);

                    if (valorNovaParcela == 0 && createDto.MovimentacaoValor != 0)
                        return BadRequest($"O cartão ({cartao.CartaoNome}) atingiu o limite técnico diário de parcelamento. Apenas curadoria do usuário deve definir o limite ideal.");
                }

                var movimentacao = new Movimentacao
                {
                    UsuarioId = usuarioId,
                    MovimentacaoTipo = createDto.MovimentacaoTipo,
                    MovimentacaoTipoDetalhe = createDto.MovimentacaoTipoDetalhe,
                    MovimentacaoValor = createDto.MovimentacaoValor,
                    MovimentacaoData = createDto.MovimentacaoData,
                    MovimentacaoFormaPgto = createDto.MovimentacaoFormaPgto,
                    ContaId = createDto.ContaId,
                    CartaoId = createDto.CartaoId,
                    MovimentacaoTrfContaOrigemId = createDto.MovimentacaoTrfContaOrigemId,
                    MovimentacaoTrfCartaoOrigemId = createDto.MovimentacaoTrfCartaoOrigemId,
                    CategoriaId = createDto.CategoriaId,
                    MovimentacaoDesc = createDto.MovimentacaoDesc,
                    MovimentacaoObservacoes = createDto.MovimentacaoObservacoes,
                    MovimentacaoFixaMensal = createDto.MovimentacaoFixaMensal,
                    MovimentacaoIsEsporadica = createDto.MovimentacaoIsEsporadica,
                    MovimentacaoMesesFixos = createDto.MovimentacaoMesesFixos,
                    MovimentacaoQtdParcelas = createDto.MovimentacaoQtdParcelas,
                    MovimentacaoOrigemTemplateId = createDto.MovimentacaoOrigemTemplateId,
                    MovimentacaoOrigemId = createDto.MovimentacaoOrigemId,
                    MovimentacaoParcTot = createDto.MovimentacaoParcTot,
                    MovimentacaoParcela = createDto.MovimentacaoParcela,
                    GrupoParcelamentoId = createDto.GrupoParcelamentoId,
                    MetaId = createDto.MetaId,
                    MovimentacaoStatus = createDto.MovimentacaoStatus,
                    MovimentacaoCartaoCompra = createDto.MovimentacaoCartaoCompra,
                    MovimentacaoPosicao = createDto.MovimentacaoPosicao,
                    MovimentacaoDataPagto = createDto.MovimentacaoDataPagto,
                    CreatedAt = createDto.CreatedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    UpdatedAt = createDto.UpdatedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };

                // "CREDITO"/"CRÉDITO" entries are stored as installment 1 of 1 regardless of the
                // DTO, matching the rule applied to generated occurrences.
                if (movimentacao.MovimentacaoFormaPgto == "CREDITO" || movimentacao.MovimentacaoFormaPgto == "CRÉDITO")
                {
                    movimentacao.MovimentacaoParcTot = 1;
                    movimentacao.MovimentacaoParcela = 1;
                }

                _context.Movimentacaos.Add(movimentacao);
                await _context.SaveChangesAsync();

                // Status "A" is copied onto every other live row of the group, with the group
                // being GrupoParcelamentoId when set, else the new row's own id.
                if (movimentacao.MovimentacaoStatus == "A")
                {
                    var grp = movimentacao.GrupoParcelamentoId ?? movimentacao.MovimentacaoId;
                    var insts = await _context.Movimentacaos.Where(m =>
                        m.UsuarioId == usuarioId &&
                        !m.IsDeleted &&
                        (m.MovimentacaoId == grp || m.GrupoParcelamentoId == grp) &&
                        m.MovimentacaoId != movimentacao.MovimentacaoId
                    ).ToListAsync();

                    foreach (var inst in insts)
                    {
                        inst.MovimentacaoStatus = "A";
                        _context.Movimentacaos.Update(inst);
                    }
                    await _context.SaveChangesAsync();
                }

                if (templateRef != null)
                {
                    // The goal is the one referenced by the template's MetaId, resolved in a
                    // subquery and restricted to the user, with its deposits loaded so the total
                    // can be recomputed afterwards.
                    var meta = await _context.Metas.Include(m => m.MetaDepositos).FirstOrDefaultAsync(m => m.MetaId == _context.Movimentacaos.Where(t => t.MovimentacaoId == templateRef && t.UsuarioId == usuarioId).Select(t => t.MetaId).FirstOrDefault() && m.UsuarioId == usuarioId);
                    if (meta != null)
                    {
                        var template = await _context.Movimentacaos.AsNoTracking().FirstOrDefaultAsync(t => t.MovimentacaoId == templateRef && t.UsuarioId == usuarioId && !t.IsDeleted);
                        if (template != null)
                        {
                            var targetDate = movimentacao.MovimentacaoData;

                            // Sincronizar valor de todos os depósitos deste template que correspondam ao mês/ano alvo (atualiza depósitos parcelados)
                            var linkedDeposits = await _context.MetaDepositos.Where(d =>
                                d.UsuarioId == usuarioId &&
                                !d.IsDeleted &&
                                (d.MovimentacaoOrigemTemplateId == templateRef || (d.MovimentacaoOrigemTemplateId == null && d.MovimentacaoOrigemId == templateRef)) &&
                                d.DepositoData.Year == targetDate.Year &&
                                d.DepositoData.Month == targetDate.Month
                            ).ToListAsync();

                            foreach (var d in linkedDeposits)
                            {
                                d.DepositoValor = valorFinal;
                            }

                            // Looks for an existing non-initial deposit of the template in that
                            // month with an absolute value within 0.01 of valorFinal. The filter
                            // is evaluated in the database, so deposits whose stored value still
                            // differs do not match even though they were changed in memory above,
                            // and a new marker deposit is then added.
                            var existingDeposit = await _context.MetaDepositos.FirstOrDefaultAsync(d =>
                                d.UsuarioId == usuarioId &&
                                !d.IsDeleted &&
                                (d.MovimentacaoOrigemTemplateId == templateRef || (d.MovimentacaoOrigemTemplateId == null && d.MovimentacaoOrigemId == templateRef)) &&
                                !(d.DepositoObs != null && d.DepositoObs.Contains("Depósito Inicial")) &&
                                d.DepositoData.Year == targetDate.Year &&
                                d.DepositoData.Month == targetDate.Month &&
                                System.Math.Abs(System.Math.Abs(d.DepositoValor) - valorFinal) < 0.01m
                            );

                            if (existingDeposit == null)
                            {
                                var newDeposit = new MetaDeposito
                                {
                                    MetaId = meta.MetaId,
                                    UsuarioId = usuarioId,
                                    DepositoValor = valorFinal,
                                    DepositoData = targetDate,
                                    DepositoObs = $"Auto: Despesa Fixa materializada - {movimentacao.MovimentacaoDesc}",
                                    SyncId = Guid.NewGuid()
                                };
                                _context.MetaDepositos.Add(newDeposit);
                            }

                            await _context.SaveChangesAsync();

                            // Total recomputed from the deposits loaded with the goal; completion
                            // is only set, never cleared, on this path.
                            meta.MetaValorAtual = meta.MetaDepositos.Where(d => !d.IsDeleted).Sum(d => d.DepositoValor);
                            if (meta.MetaValorAtual >= meta.MetaValorAlvo)
                            {
                                meta.MetaConcluida = true;
                                _logger.LogInformation("Meta #{MetaId} auto-concluída via materialização despesa fixa #{TplId}. Depósito: {Valor} em {Data:yyyy-MM-dd}", meta.MetaId, templateRef, valorFinal, targetDate);
                            }

                            _logger.LogInformation("Depósito de meta auto-sincronizado: Meta #{MetaId}, Valor {Valor}, Data {Data:yyyy-MM-dd}", meta.MetaId, valorFinal, targetDate);
                        }

                        await _context.SaveChangesAsync();
                    }
                }

                // A recurrence failure is logged and does not undo the entry, which is already
                // saved, so the caller still gets 201.
                try
                {
                    await EnsureRecurrenceTemplateForMovAsync(movimentacao, usuarioId);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Falha ao gerar template de recorrência para #{MovId}", movimentacao.MovimentacaoId);
                }

                return CreatedAtAction(nameof(GetMovimentacoes), new { id = movimentacao.MovimentacaoId }, movimentacao);
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
            {
                var innerMsg = ex.InnerException?.Message ?? ex.Message;
                return StatusCode(500, $"Erro ao gravar no Azure/SQL Server: {innerMsg}");
            }
            catch (Exception ex)
            {
                var innerMsg = ex.InnerException?.Message ?? ex.Message;
                return StatusCode(500, $"Erro geral no servidor: {innerMsg}");
            }
        }
        /// <summary>
        /// Turns one month of a fixed expense into a concrete entry. Without a destination account
        /// or card it is a plain copy linked through MovimentacaoOrigemTemplateId; with one, it
        /// also creates transfer rows and a second "[TRANSFER SIDE]" entry pointing at the first.
        /// </summary>
        [HttpPost("materializar-fixo")]
        public async Task<ActionResult<Movimentacao>> MaterializeFixedExpense(MaterializeFixedExpenseDTO dto)
        {
            var usuarioId = GetUsuarioId();
            var destModificado = dto.DestinoContaId != null || dto.DestinoCartaoId != null;

            if (!destModificado)
            {
                var copiaDto = new CreateMovimentacaoDTO
                {
                    MovimentacaoTipo = dto.MovimentacaoTipo,
                    MovimentacaoTipoDetalhe = dto.MovimentacaoTipoDetalhe,
                    MovimentacaoValor = dto.MovimentacaoValor,
                    MovimentacaoData = dto.MovimentacaoData,
                    MovimentacaoFormaPgto = dto.MovimentacaoFormaPgto,
                    ContaId = dto.OrigemContaId ?? dto.ContaId ?? 0,
                    CartaoId = dto.OrigemCartaoId ?? dto.CartaoId,
                    CategoriaId = dto.CategoriaId,
                    MovimentacaoDesc = dto.MovimentacaoDesc,
                    MovimentacaoFixaMensal = false,
                    MovimentacaoIsEsporadica = false,
                    MovimentacaoOrigemTemplateId = dto.OrigemMovimentacaoId
                };
                return await CreateMovimentacao(copiaDto);
            }

            var transferenciasDTO = new List<UpdateTransferenciaDTO>();
            if (dto.DestinoContaId != null || dto.DestinoCartaoId != null)
            {
                // Transfer payment forms move from origin to destination; any other form records
                // the transfer reversed, destination to origin.
                if (dto.MovimentacaoFormaPgto == "TRANSFERENCIA_CONTAS" || dto.MovimentacaoFormaPgto == "TRANSFERENCIA_CARTOES")
                {
                    transferenciasDTO.Add(new UpdateTransferenciaDTO
                    {
                        ContaOrigemId = dto.OrigemContaId,
                        ContaDestinoId = dto.DestinoContaId,
                        CartaoOrigemId = dto.OrigemCartaoId,
                        CartaoDestinoId = dto.DestinoCartaoId,
                        Valor = dto.MovimentacaoValor
                    });
                }
                else
                {
                    transferenciasDTO.Add(new UpdateTransferenciaDTO
                    {
                        ContaOrigemId = dto.DestinoContaId,
                        ContaDestinoId = dto.OrigemContaId,
                        CartaoOrigemId = dto.DestinoCartaoId,
                        CartaoDestinoId = dto.OrigemCartaoId,
                        Valor = dto.MovimentacaoValor
                    });
                }
            }

            var createFixoDto = new CreateMovimentacaoDTO
            {
                MovimentacaoTipo = dto.MovimentacaoTipo,
                MovimentacaoTipoDetalhe = dto.MovimentacaoTipoDetalhe,
                MovimentacaoValor = dto.MovimentacaoValor,
                MovimentacaoData = dto.MovimentacaoData,
                MovimentacaoFormaPgto = dto.MovimentacaoFormaPgto,
                ContaId = dto.OrigemContaId ?? dto.ContaId ?? 0,
                CartaoId = dto.OrigemCartaoId ?? dto.CartaoId,
                CategoriaId = dto.CategoriaId,
                MovimentacaoDesc = dto.MovimentacaoDesc,
                MovimentacaoObservacoes = dto.MovimentacaoObservacoes ?? "Migrado de despesa fixa",
                MovimentacaoIsEsporadica = false,
                MovimentacaoFixaMensal = false,
                MovimentacaoOrigemId = dto.OrigemMovimentacaoId,
                MovimentacaoOrigemTemplateId = dto.OrigemMovimentacaoId
            };

            // Goes through CreateMovimentacao, so all of its validation, card rules and recurrence
            // handling apply; a non-201 result, or one without an entry in it, is returned
            // unchanged.
            var originalResult = await CreateMovimentacao(createFixoDto);


            if (originalResult.Result is not CreatedAtActionResult createdResult || createdResult.Value is not Movimentacao originalMov)
            {
                return originalResult;
            }

            foreach (var t in transferenciasDTO)
            {
                // A side is linked to the new entry only when its account and card both equal the
                // destination ones. Example: for a transfer form the destination side matches, so
                // MovimentacaoDestinoId is set; for other forms the reversed origin side matches
                // and MovimentacaoOrigemId is set instead.
                var newTrans = new Transferencia
                {
                    MovimentacaoOrigemId = (t.ContaOrigemId == dto.DestinoContaId && t.CartaoOrigemId == dto.DestinoCartaoId) ? originalMov.MovimentacaoId : null,
                    MovimentacaoDestinoId = (t.ContaDestinoId == dto.DestinoContaId && t.CartaoDestinoId == dto.DestinoCartaoId) ? originalMov.MovimentacaoId : null,
                    ContaOrigemId = t.ContaOrigemId,
                    ContaDestinoId = t.ContaDestinoId,
                    CartaoOrigemId = t.CartaoOrigemId,
                    CartaoDestinoId = t.CartaoDestinoId,
                    TransferenciaValor = t.Valor,
                    TransferenciaData = dto.MovimentacaoData,
                    CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                _context.Transferencias.Add(newTrans);
            }
            await _context.SaveChangesAsync();

            // The mirror entry uses the destination account and card as its transfer origin,
            // falling back to the DTO's plain account and card, and links to the first entry
            // through both origin fields.
            var destMovimentacao = new Movimentacao
            {
                UsuarioId = usuarioId,
                MovimentacaoTipo = dto.MovimentacaoTipo,
                MovimentacaoTipoDetalhe = dto.MovimentacaoTipoDetalhe,
                MovimentacaoValor = dto.MovimentacaoValor,
                MovimentacaoData = dto.MovimentacaoData,
                MovimentacaoFormaPgto = dto.MovimentacaoFormaPgto,
                ContaId = dto.OrigemContaId ?? dto.ContaId ?? 0,
                CartaoId = dto.OrigemCartaoId ?? dto.CartaoId,
                MovimentacaoTrfContaOrigemId = dto.DestinoContaId ?? dto.ContaId ?? 0,
                MovimentacaoTrfCartaoOrigemId = dto.DestinoCartaoId ?? dto.CartaoId,
                CategoriaId = dto.CategoriaId,
                MovimentacaoDesc = dto.MovimentacaoDesc,
                MovimentacaoObservacoes = $"[TRANSFER SIDE] {dto.MovimentacaoObservacoes ?? "Migrado de despesa fixa"}",
                MovimentacaoIsEsporadica = false,
                MovimentacaoFixaMensal = false,
                MovimentacaoOrigemId = originalMov.MovimentacaoId,
                MovimentacaoOrigemTemplateId = originalMov.MovimentacaoId
            };
            _context.Movimentacaos.Add(destMovimentacao);
            await _context.SaveChangesAsync();

            return CreatedAtAction(nameof(GetMovimentacoes), new { id = originalMov.MovimentacaoId }, originalMov);
        }
        /// <summary>
        /// Flips an entry's monthly-fixed flag. Switching off may first shorten a multi-installment
        /// root's future card masters and then clears the fixed and sporadic flags on the whole
        /// family; switching on only sets the flag and generates no occurrences.
        /// </summary>
        [HttpPatch("{id}/toggle-fixo-mensal")]
        public async Task<IActionResult> ToggleFixoMensal(decimal id)
        {
            var usuarioId = GetUsuarioId();

            var mov = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == id && m.UsuarioId == usuarioId);
            if (mov == null) return NotFound("Movimentação não encontrada.");

            var newStatus = !mov.MovimentacaoFixaMensal;

            if (!newStatus)
            {
                // Inside this branch the entry is currently fixed, so without a template link the
                // root is the entry itself.
                var templateRootId = mov.MovimentacaoOrigemTemplateId ?? (mov.MovimentacaoFixaMensal ? mov.MovimentacaoId : mov.MovimentacaoOrigemId);
                if (templateRootId != null)
                {
                    var root = await _context.Movimentacaos.FirstOrDefaultAsync(r => r.MovimentacaoId == templateRootId && r.UsuarioId == usuarioId);
                    if (root != null && root.MovimentacaoParcTot > 1)
                    {
                        // The same two shortening rules used by
                        // EnsureRecurrenceTemplateForMovAsync, measured from the toggled entry's
                        // month and limited to masters in the root's installment group: a sporadic
                        // entry removes later masters outright, a non-sporadic one trims their
                        // installment totals.
                        if (mov.MovimentacaoIsEsporadica)
                        {
                            // PADRÃO B: encurtamento — cancela masters futuros do grupo parcelado
                            var masterFutureCardBlock = await _context.Movimentacaos.Where(m =>
                                m.UsuarioId == usuarioId &&
                                !m.IsDeleted &&
                                m.GrupoParcelamentoId == root.MovimentacaoId &&
                                !m.MovimentacaoIsEsporadica &&
                                (m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month) > (mov.MovimentacaoData.Year * 100 + mov.MovimentacaoData.Month)
                            ).ToListAsync();

                            foreach (var m in masterFutureCardBlock)
                            {
                                _context.Movimentacaos.Remove(m);

                                var ParcelasTrailing = await _context.Movimentacaos.Where(c =>
                                    c.UsuarioId == usuarioId &&
                                    !c.IsDeleted &&
                                    c.GrupoParcelamentoId == root.MovimentacaoId &&
                                    c.MovimentacaoOrigemTemplateId == m.MovimentacaoId
                                ).ToListAsync();

                                foreach (var p in ParcelasTrailing)
                                {
                                    _context.Movimentacaos.Remove(p);
                                    _context.Transferencias.RemoveRange(_context.Transferencias.Where(t =>
                                        (t.MovimentacaoOrigemId == p.MovimentacaoId) ||
                                        (t.MovimentacaoDestinoId == p.MovimentacaoId)));
                                }
                            }
                        }
                        else
                        {
                            // PADRÃO A: encurta masters visíveis cujas parcelas extrapolam o fim do regime atual.
                            decimal magicKey = mov.MovimentacaoData.Year * 100 + mov.MovimentacaoData.Month;
                            // Later non-sporadic masters of the root's group; each is checked for
                            // installments extending past the toggled entry's month.
                            var futureCardMasters = await _context.Movimentacaos.Where(m =>
                                m.UsuarioId == usuarioId &&
                                !m.IsDeleted &&
                                m.GrupoParcelamentoId == root.MovimentacaoId &&
                                !m.MovimentacaoIsEsporadica &&
                                (m.MovimentacaoData.Year * 100 + m.MovimentacaoData.Month) > magicKey
                            ).ToListAsync();

                            foreach (var m in futureCardMasters)
                            {
                                var lastInst = await _context.Movimentacaos.Where(c =>
                                    c.UsuarioId == usuarioId &&
                                    !c.IsDeleted &&
                                    c.GrupoParcelamentoId == root.MovimentacaoId &&
                                    (c.MovimentacaoOrigemTemplateId == m.MovimentacaoId || c.MovimentacaoOrigemId == m.MovimentacaoId) &&
                                    !c.MovimentacaoIsEsporadica
                                ).OrderByDescending(c => c.MovimentacaoParcela).FirstOrDefaultAsync();

                                if (lastInst != null)
                                {
                                    var ParcelasTrailing = await _context.Movimentacaos.Where(c =>
                                        c.UsuarioId == usuarioId &&
                                        !c.IsDeleted &&
                                        c.GrupoParcelamentoId == root.MovimentacaoId &&
                                        (c.MovimentacaoOrigemTemplateId == m.MovimentacaoId || c.MovimentacaoOrigemId == m.MovimentacaoId) &&
                                        c.MovimentacaoIsEsporadica
                                    ).ToListAsync();

                                    foreach (var p in ParcelasTrailing)
                                    {
                                        _context.Movimentacaos.Remove(p);
                                        _context.Transferencias.RemoveRange(_context.Transferencias.Where(t =>
                                            (t.MovimentacaoOrigemId == p.MovimentacaoId) ||
                                            (t.MovimentacaoDestinoId == p.MovimentacaoId)));
                                    }

                                    // Same trimming arithmetic as in the recurrence helper, e.g.
                                    // ParcTot 12 with last installment 9 looks for 3 months after
                                    // magicKey before deciding whether to cut the total to 9.
                                    var totalGenerated = (int)lastInst.MovimentacaoParcela;
                                    var difference = (int)m.MovimentacaoParcTot - totalGenerated;

                                    if (difference > 0)
                                    {
                                        int cancelableCount = 0;
                                        var checkDate = lastInst.MovimentacaoData;

                                        while (cancelableCount < difference)
                                        {
                                            checkDate = new DateTime(checkDate.Year, checkDate.Month, 1).AddMonths(1 - m.MovimentacaoData.Day == 31 || DateTime.DaysInMonth(checkDate.Year, checkDate.Month) < m.MovimentacaoData.Day ? 1 : 1);
                                            var checkDueDate = new DateTime(checkDate.Year, checkDate.Month, Math.Min(m.MovimentacaoData.Day, DateTime.DaysInMonth(checkDate.Year, checkDate.Month)));
                                            decimal mockKey = checkDueDate.Year * 100 + checkDueDate.Month;

                                            if (mockKey > magicKey)
                                            {
                                                cancelableCount++;
                                            }
                                        }
                                        if (cancelableCount > 0)
                                        {
                                            var cancelableMonths = await _context.Movimentacaos.Where(c =>
                                                c.UsuarioId == usuarioId &&
                                                !c.IsDeleted &&
                                                c.GrupoParcelamentoId == root.MovimentacaoId &&
                                                c.MovimentacaoData >= new DateTime(checkDate.Year, checkDate.Month, 1) &&
                                                (c.MovimentacaoFormaPgto == "CREDITO" || c.MovimentacaoFormaPgto == "CRÉDITO") &&
                                                !c.MovimentacaoIsEsporadica
                                            ).AnyAsync();

                                            if (!cancelableMonths)
                                            {
                                                m.MovimentacaoParcTot = (short)totalGenerated;
                                                _context.Movimentacaos.Update(m);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            mov.MovimentacaoFixaMensal = newStatus;
            mov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Propaga o toggle da template para todas as ocorrências futuras deste template/instância
            if (newStatus == false)
            {
                // The template is MovimentacaoOrigemTemplateId or the entry itself; the template
                // and every row linked to it by either field, past dates included, lose both the
                // fixed and sporadic flags.
                var templateId = mov.MovimentacaoOrigemTemplateId ?? mov.MovimentacaoId;

                var futureSiblings = await _context.Movimentacaos.Where(n =>
                    n.UsuarioId == usuarioId &&
                    !n.IsDeleted &&
                    (n.MovimentacaoId == templateId ||
                     n.MovimentacaoOrigemTemplateId == templateId ||
                     n.MovimentacaoOrigemId == templateId)).ToListAsync();

                foreach (var sib in futureSiblings)
                {
                    sib.MovimentacaoFixaMensal = false;
                    sib.MovimentacaoIsEsporadica = false;
                }
            }

            await _context.SaveChangesAsync();
            return NoContent();
        }
        /// <summary>
        /// Ends a fixed expense with soft deletes: the entry, its template root, and every linked
        /// row dated on or after the entry's date. Earlier occurrences stay visible as history.
        /// </summary>
        [HttpDelete("encerrar-fixo/{id}")]
        public async Task<IActionResult> TerminateFixedExpense(decimal id)
        {
            var usuarioId = GetUsuarioId();
            var m = await _context.Movimentacaos.FirstOrDefaultAsync(x => x.MovimentacaoId == id && x.UsuarioId == usuarioId);
            if (m == null) return NotFound();

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            m.IsDeleted = true;
            m.MovimentacaoExcluida = "S";
            m.UpdatedAt = now;

            // Root resolution: the template link, else the entry itself when fixed, else its
            // MovimentacaoOrigemId; with no root only the entry is deleted.
            var templateRootId = m.MovimentacaoOrigemTemplateId ?? (m.MovimentacaoFixaMensal ? m.MovimentacaoId : m.MovimentacaoOrigemId);

            if (templateRootId != null)
            {
                var root = await _context.Movimentacaos.FirstOrDefaultAsync(r => r.MovimentacaoId == templateRootId && r.UsuarioId == usuarioId);
                if (root != null)
                {
                    root.MovimentacaoFixaMensal = false;
                    root.MovimentacaoIsEsporadica = false;
                    root.IsDeleted = true;
                    root.MovimentacaoExcluida = "S";
                    root.UpdatedAt = now;
                }

                // Deleta todas as ocorrências futuras vinculadas (herdeiras em Padrão A ou B no limbo)
                var siblings = await _context.Movimentacaos.Where(n =>
                    n.UsuarioId == usuarioId &&
                    !n.IsDeleted &&
                    n.MovimentacaoData >= m.MovimentacaoData &&
                    (n.MovimentacaoId == templateRootId ||
                     n.MovimentacaoOrigemTemplateId == templateRootId ||
                     n.MovimentacaoOrigemId == templateRootId)).ToListAsync();

                foreach (var sib in siblings)
                {
                    sib.IsDeleted = true;
                    sib.MovimentacaoExcluida = "S";
                    sib.UpdatedAt = now;
                }
            }

            await _context.SaveChangesAsync();
            return NoContent();
        }
        /// <summary>
        /// Ends a sporadic entry. A child entry deletes itself and its sibling children and gives
        /// the template its fixed, non-sporadic status back; a template-like entry soft-deletes its
        /// linked rows and then hard-removes its children and itself.
        /// </summary>
        [HttpDelete("encerrar-esporadica/{id}")]
        public async Task<IActionResult> TerminateEsporadica(decimal id)
        {
            var usuarioId = GetUsuarioId();
            var m = await _context.Movimentacaos.FirstOrDefaultAsync(x => x.MovimentacaoId == id && x.UsuarioId == usuarioId);
            if (m == null) return NotFound();

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            m.IsDeleted = true;
            m.MovimentacaoExcluida = "S";
            m.UpdatedAt = now;

            // Counts as a template when it is fixed or links to itself through
            // MovimentacaoOrigemTemplateId.
            var isTrueTemplate = m.MovimentacaoFixaMensal || m.MovimentacaoId == m.MovimentacaoOrigemTemplateId;

            if (!isTrueTemplate)
            {
                var templateId = m.MovimentacaoOrigemTemplateId ?? m.MovimentacaoOrigemId;
                if (templateId != null)
                {
                    // Reabilita template original (devolve MovimentacaoFixaMensal=true)
                    var template = await _context.Movimentacaos.FirstOrDefaultAsync(t => t.MovimentacaoId == templateId && t.UsuarioId == usuarioId);
                    if (template != null)
                    {
                        template.MovimentacaoIsEsporadica = false;
                        template.MovimentacaoFixaMensal = true;
                        template.UpdatedAt = now;
                    }

                    // Deleta o próprio filho esporádico
                    m.IsDeleted = true;
                    m.MovimentacaoExcluida = "S";
                    m.UpdatedAt = now;

                    // Deleta todos os outros filhos esporádicos do mesmo grupo do template
                    var siblings = await _context.Movimentacaos.Where(n =>
                        n.UsuarioId == usuarioId &&
                        !n.IsDeleted &&
                        n.MovimentacaoId != m.MovimentacaoId &&
                        (n.MovimentacaoOrigemTemplateId == templateId || (n.MovimentacaoOrigemTemplateId == null && n.MovimentacaoOrigemId == templateId))).ToListAsync();

                    foreach (var contrib in siblings)
                    {
                        contrib.IsDeleted = true;
                        contrib.MovimentacaoExcluida = "S";
                        contrib.UpdatedAt = now;
                    }
                }
            }
            else
            {
                // Padrão B no limbo ou Template pai raiz
                // Deleta todas as instâncias vinculadas a este template pai
                var siblings = await _context.Movimentacaos.Where(n =>
                    n.UsuarioId == usuarioId &&
                    !n.IsDeleted &&
                    n.MovimentacaoId != m.MovimentacaoId &&
                    (n.MovimentacaoOrigemTemplateId == m.MovimentacaoId || (n.MovimentacaoOrigemTemplateId == null && n.MovimentacaoOrigemId == m.MovimentacaoId))).ToListAsync();

                foreach (var contrib in siblings)
                {
                    contrib.IsDeleted = true;
                    contrib.MovimentacaoExcluida = "S";
                    contrib.UpdatedAt = now;
                }

                // Purga real do template pai órfão, seus financeiros e trocas para NUNCA retornar na listagem
                var irmaos = _context.Movimentacaos.Where(n => n.MovimentacaoOrigemTemplateId == m.MovimentacaoId);
                foreach (var irm in irmaos)
                {
                    var trocasIrm = _context.Transferencias.Where(t => t.MovimentacaoOrigemId == irm.MovimentacaoId || t.MovimentacaoDestinoId == irm.MovimentacaoId);
                    _context.Transferencias.RemoveRange(trocasIrm);

                    var finIrm = _context.MovimentacaoFinanceiros.Where(f => f.MovimentacaoId == irm.MovimentacaoId);
                    _context.MovimentacaoFinanceiros.RemoveRange(finIrm);
                }
                _context.Movimentacaos.RemoveRange(irmaos);
                // Remove supersedes the soft-delete flags set on this entry earlier, so the save
                // deletes the row itself.
                _context.Movimentacaos.Remove(m);
            }

            await _context.SaveChangesAsync();
            return NoContent();
        }
    }
}
