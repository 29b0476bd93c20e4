/*
 * Serves the fixed-expense endpoints of the transactions controller. They turn a Bill or Invoice
 * template into a transaction, skip a template's next due date, list upcoming due dates inside a
 * date window, and create transactions in general. Each write path resolves the caller through
 * GetUserId, and when an account (ContaId) is involved it requires at least the Editor role from
 * the shared-accounts service. Template lookups go through ApplyReadScope, so templates the caller
 * cannot read act as missing. Skipping advances NextDueDate, saves, and only then sends a push
 * notification. Create applies a monthly plan limit except to drafts and template-generated
 * transactions, then saves under a per-account write lock.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.FixedExpense;
using NorsaRo.API.Services.SharedAccount;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public partial class MovimentacoesController : ControllerBase
    {
        /// <summary>
        /// Materialises a template Bill or Invoice after the user reviews
        /// the auto-populated value and creates the corresponding Movimentacao.
        /// </summary>
        [HttpPost("materialize-fixed")]
        [RequireFeature(PlanFeatures.FixedExpenses)]
        public async Task<ActionResult<Movimentacao>> MaterializeFixedExpense(
            [FromBody] MaterializeFixedExpenseDTO dto)
        {
            // Stays null when NextDueDate is empty or whitespace. Any other value must match
            // yyyy-MM-dd exactly, so a month written without its leading zero fails and the
            // request gets NextDueDateInvalid.
            DateTime? nextDueOverride = null;
            if (!string.IsNullOrWhiteSpace(dto.NextDueDate))
            {
                if (!DateTime.TryParseExact(dto.NextDueDate, "yyyy-MM-dd", null,
                        System.Globalization.DateTimeStyles.None, out var parsed))
                    return BadRequest(new { error = "NextDueDateInvalid" });
                // TryParseExact returns an Unspecified kind, and SpecifyKind relabels it as UTC
                // without shifting the clock time, so a parsed midnight stays midnight.
                nextDueOverride = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }

            var userId = GetUserId();

            // Only account-linked requests are role-checked. A null role means the user has no
            // membership, and the comparison relies on AccessRole ordering, with Editor as the
            // lowest role allowed through.
            if (dto.ContaId.HasValue)
            {
                var role = await _sharedAccountsService.GetUserRoleOnAccountAsync(dto.ContaId.Value, userId);
                if (role == null || role < AccessRole.Editor)
                    return Forbid();
            }

            // The reviewed amount (Valor) and the optional due-date override go to the
            // materializer together with the template reference. The returned result carries the
            // created transaction.
            var result = await _fixedExpenseMaterializer.MaterializeAsync(
                userId,
                dto.TemplateType!,
                dto.TemplateId,
                dto.Valor,
                nextDueOverride);

            var transaction = result.Transaction;
            // Answers 201 with a location built from the GetAll action and the new transaction's
            // id, and includes the transaction as the body.
            return CreatedAtAction(nameof(GetAll), new { id = transaction.Id }, transaction);
        }

        /// <summary>
        /// Skips the next due date for a fixed expense (Bill or Invoice template) without creating a transaction.
        /// The NextDueDate is advanced by one cycle, treating it as if it was paid.
        /// </summary>
        [HttpPost("skip-fixed-expense")]
        public async Task<ActionResult<object>> SkipFixedExpense(
            [FromBody] SkipFixedExpenseDTO dto)
        {
            var userId = GetUserId();

            // The comparison is exact and case-sensitive, so "bill" or "INVOICE" is rejected with
            // 400 before any database access.
            if (dto.TemplateType != "Bill" && dto.TemplateType != "Invoice")
                return BadRequest(new { error = "TemplateType must be 'Bill' or 'Invoice'" });

            if (dto.TemplateType == "Bill")
            {
                // ApplyReadScope narrows the lookup to templates the caller can see, so a template
                // outside that scope produces the same 404 as an unknown id.
                var query = _context.Bills.Where(b => b.Id == dto.TemplateId);
                query = _sharedAccountsService.ApplyReadScope(query, userId);

                var bill = await query.FirstOrDefaultAsync();
                if (bill == null)
                    return NotFound(new { error = "TemplateNotFound" });

                // Read access alone is not enough to skip. An account-linked template also needs
                // Editor, while a template with no ContaId passes once the read scope has found
                // it.
                if (bill.ContaId.HasValue)
                {
                    var billRole = await _sharedAccountsService.GetUserRoleOnAccountAsync(bill.ContaId.Value, userId);
                    if (billRole == null || billRole < AccessRole.Editor)
                        return Forbid();
                }

                // With no due date there is no cycle to advance, so the request is refused instead
                // of inventing a start date.
                if (bill.NextDueDate == null)
                    return BadRequest(new { error = "BillHasNoNextDueDate" });

                var nextDate = bill.NextDueDate.Value;
                // Holds the old due date for the response, since NextDueDate is overwritten on the
                // next line. DateTime is a value type, so this copy is unaffected.
                var skippedDate = nextDate;
                // Moves the date forward by one cycle based on the template's Frequency and
                // DueDay, the same as if that occurrence had been paid.
                bill.NextDueDate = DueDates.AdvanceForNextCycle(nextDate, bill.Frequency, bill.DueDay);

                // The change is saved before the notification, so if SaveChangesAsync throws, no
                // notification is sent.
                _context.Bills.Update(bill);
                await _context.SaveChangesAsync();

                // The Portuguese message formats the new date with the current culture's short
                // date pattern ("d"). The data dictionary tells the client the notification type
                // and the bill id.
                await _pushService.NotifyAsync(
                    userId,
                    $"Bill PUT ({dto.TemplateId})",
                    $"SkipFixedExpense_HTTP_{dto.TemplateId}",
                    $"Debito '{bill.Name}' pulado. Proximo vencimento: {bill.NextDueDate:d}.",
                    new Dictionary<string, string>
                    {
                        { "notificationType", "bill_skipped" },
                        { "billId", dto.TemplateId.ToString() }
                    });

                return Ok(new
                {
                    success = true,
                    message = "Bill skipped successfully",
                    billId = bill.Id,
                    skippedDueDate = skippedDate,
                    nextDueDate = bill.NextDueDate
                });
            }
            else // Invoice
            {
                // Mirrors the Bill branch step for step with the Invoices set, and uses
                // invoice-specific error codes, notification text and response keys.
                var query = _context.Invoices.Where(i => i.Id == dto.TemplateId);
                query = _sharedAccountsService.ApplyReadScope(query, userId);

                var invoice = await query.FirstOrDefaultAsync();
                if (invoice == null)
                    return NotFound(new { error = "TemplateNotFound" });

                if (invoice.ContaId.HasValue)
                {
                    var invoiceRole = await _sharedAccountsService.GetUserRoleOnAccountAsync(invoice.ContaId.Value, userId);
                    if (invoiceRole == null || invoiceRole < AccessRole.Editor)
                        return Forbid();
                }

                if (invoice.NextDueDate == null)
                    return BadRequest(new { error = "InvoiceHasNoNextDueDate" });

                var nextDate = invoice.NextDueDate.Value;
                var skippedDate = nextDate;
                invoice.NextDueDate = DueDates.AdvanceForNextCycle(nextDate, invoice.Frequency, invoice.DueDay);

                _context.Invoices.Update(invoice);
                await _context.SaveChangesAsync();

                await _pushService.NotifyAsync(
                    userId,
                    $"Invoice PUT ({dto.TemplateId})",
                    $"SkipFixedExpense_HTTP_{dto.TemplateId}",
                    $"Fatura '{invoice.Name}' pulada. Proxima cobranca: {invoice.NextDueDate:d}.",
                    new Dictionary<string, string>
                    {
                        { "notificationType", "invoice_skipped" },
                        { "invoiceId", dto.TemplateId.ToString() }
                    });

                return Ok(new
                {
                    success = true,
                    message = "Invoice skipped successfully",
                    invoiceId = invoice.Id,
                    skippedDueDate = skippedDate,
                    nextDueDate = invoice.NextDueDate
                });
            }
        }

        /// <summary>
        /// Returns upcoming transactions generated from cycle-backed templates (Bill/Invoice)
        /// within a specific date range. The caller supplies `start` (inclusive) and `end`
        /// (exclusive) as ISO yyyy-MM-dd strings.
        /// </summary>
        [HttpGet("upcoming")]
        [RequireFeature(PlanFeatures.ScheduledTransactions)]
        public async Task<ActionResult<List<UpcomingTransactionDTO>>> GetUpcoming(
            [FromQuery] string? start,
            [FromQuery] string? end)
        {
            var userId = GetUserId();

            // Both bounds are optional, and a missing bound leaves that side of the window open.
            // Start is inclusive and end exclusive: a start on the 1st and an end on the 8th of a
            // month keep due dates from the 1st through the 7th.
            DateTime? startFilter = null;
            if (!string.IsNullOrWhiteSpace(start))
            {
                if (!DateTime.TryParseExact(start, "yyyy-MM-dd", null,
                        System.Globalization.DateTimeStyles.None, out var parsedStart))
                    return BadRequest(new { error = "StartDateInvalid" });
                startFilter = DateTime.SpecifyKind(parsedStart, DateTimeKind.Utc);
            }

            DateTime? endFilter = null;
            if (!string.IsNullOrWhiteSpace(end))
            {
                if (!DateTime.TryParseExact(end, "yyyy-MM-dd", null,
                        System.Globalization.DateTimeStyles.None, out var parsedEnd))
                    return BadRequest(new { error = "EndDateInvalid" });
                endFilter = DateTime.SpecifyKind(parsedEnd, DateTimeKind.Utc);
            }

            // All projected templates are loaded and the date window is applied in memory
            // afterwards. Each template contributes at most one entry, for its single NextDueDate.
            var fetch = FetchCycleTemplatesProjectedQuery();
            var templates = await fetch.ToListAsync();

            var results = new List<UpcomingTransactionDTO>();
            foreach (var t in templates)
            {
                // Templates without a due date never appear, whatever the filters are.
                if (t.NextDueDate == null) continue;

                if (startFilter.HasValue && t.NextDueDate.Value < startFilter.Value) continue;
                if (endFilter.HasValue && t.NextDueDate.Value >= endFilter.Value) continue;

                // Builds the Id from the template type, template id and due date (yyyyMMdd), so
                // the same template gets a different Id after its due date moves. Payment status,
                // attachments and tags are empty, and Status and Value are fixed literals.
                results.Add(new UpcomingTransactionDTO
                {
                    Id = $"{t.TemplateType}_{t.Id}_Upcoming_{t.NextDueDate:yyyyMMdd}",
                    Nome = t.Name,
                    Valor = t.Amount,
                    Data = t.NextDueDate.Value,
                    TipoTransacao = t.Type,
                    Status = "Programado",
                    ContaId = t.ContaId,
                    ContaExibicao = t.ContaName,
                    CategoriaId = t.CategoryId,
                    CategoriaData = t.CategoryData,
                    SubcategoriaId = t.SubcategoryId,
                    SubcategoriaData = t.SubcategoryData,
                    StatusPagamentoId = null,
                    StatusPagamentoData = null,
                    Anexos = new List<AnexoSummaryDTO>(),
                    TagIds = new List<int>(),
                    Repeticoes = new RepetitionsDTO(),
                    IsFixedExpense = true,
                    TemplateId = t.Id,
                    TemplateType = t.TemplateType,
                    Value = "Fixo"
                });
            }

            // Sorting happens after filtering, so entries come out in ascending due-date order
            // whatever order the query returned.
            return Ok(results.OrderBy(r => r.Data).ToList());
        }

        /// <summary>
        /// Creates a new transaction (Movimentacao), or materializes a template Bill/Invoice.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<Movimentacao>> Create(Movimentacao transacao)
        {
            // The user id claim must be numeric and match an existing user, otherwise the response
            // is 401 before any other check runs.
            var userId = GetUserId();

            // Validar plano do usuário
            if (!int.TryParse(userId, out int userIdInt))
                return Unauthorized();

            var user = await _context.Users.FindAsync(userIdInt);
            if (user == null)
                return Unauthorized();

            // Detect and handle draft materialization
            var isDraft = Request.Headers.TryGetValue("X-Create-As", out var createAs) &&
                         createAs.ToString() == "Draft";

            // Determine if this is a template materialization
            var isTemplateGeneratedTransaction =
                transacao.SpawnedBillId.HasValue ||
                transacao.SpawnedInvoiceId.HasValue;

            // Tenant integrity check:
            // When materializing a Bill/Invoice, ensure the client cannot
            // materialize another tenant template.
            var isTemplateMaterialization =
                transacao.SpawnedBillId.HasValue ||
                transacao.SpawnedInvoiceId.HasValue;

            // Runs only when SpawnedBillId or SpawnedInvoiceId is set. The target account, if any,
            // must grant Editor, and each referenced template must fall inside the caller's read
            // scope. Any failure returns 403.
            if (isTemplateMaterialization)
            {
                if (transacao.ContaId.HasValue)
                {
                    var canWriteInTenant =
                        await _sharedAccountsService.GetUserRoleOnAccountAsync(transacao.ContaId.Value, userId);

                    if (canWriteInTenant == null || canWriteInTenant < AccessRole.Editor)
                    {
                        return Forbid();
                    }
                }

                if (transacao.SpawnedBillId.HasValue)
                {
                    var spawnedBillId = transacao.SpawnedBillId.Value;
                    var billQuery = _context.Bills.Where(b => b.Id == spawnedBillId);
                    billQuery = _sharedAccountsService.ApplyReadScope(billQuery, userId);
                    // AnyAsync only tests existence within scope, so a template that is missing
                    // and one belonging to someone else both give 403 here.
                    if (!await billQuery.AnyAsync())
                    {
                        return Forbid();
                    }
                }

                if (transacao.SpawnedInvoiceId.HasValue)
                {
                    var spawnedInvoiceId = transacao.SpawnedInvoiceId.Value;
                    var invoiceQuery = _context.Invoices.Where(i => i.Id == spawnedInvoiceId);
                    invoiceQuery = _sharedAccountsService.ApplyReadScope(invoiceQuery, userId);
                    if (!await invoiceQuery.AnyAsync())
                    {
                        return Forbid();
                    }
                }
            }

            // Only enforce transaction limits immediately, not for drafts
            if (!isDraft && !isTemplateGeneratedTransaction)
            {
                // The limit applies only to non-draft, non-template transactions, and int.MaxValue
                // means the plan is unlimited. Transactions are counted from the first instant of
                // the current UTC month, including the user's own and those on any account the
                // user belongs to. For example, with a limit of 50 and 50 already counted,
                // creation is refused.
                var limit = PlanFeatures.GetMonthlyTransactionLimit(user.Plan);

                if (limit != int.MaxValue) // Se não for ilimitado
                {
                    // Get the start of the current month
                    var firstDayOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);

                    // Count transactions for this month
                    var transactionsThisMonth = await _context.Movimentacoes
                        .CountAsync(m => (m.UsuarioId == userIdInt || (m.ContaId != null && _context.ContaUsuarios.Any(cu => cu.ContaId == m.ContaId && cu.UsuarioId == userIdInt))) && m.DataCriacao >= firstDayOfMonth);

                    if (transactionsThisMonth >= limit)
                    {
                        return StatusCode(403, new
                        {
                            message = $"Você atingiu o limite de transações do plano gratuito ({limit}/mês). Faça upgrade para criar mais!",
                            currentPlan = "Free",
                            limit = limit,
                            current = transactionsThisMonth,
                            upgradeRequired = true
                        });
                    }
                }
            }

            // Drafts of template transactions stay pending
            if (isDraft && isTemplateGeneratedTransaction)
            {
                // Only the draft-plus-template case has its payment status forced to id 2. Other
                // transactions keep the status the client sent.
                transacao.StatusPagamentoId = 2; // Pendente
            }

            try
            {
                // The lock is keyed by ContaId, or by the user's id for personal transactions. The
                // using declaration releases it when the try block ends, whether SaveAsync
                // finishes or throws.
                using var writeLock = await SharedAccountsService.AcquireWriteLockAsync(transacao.ContaId ?? userIdInt);

                // Only the presence of the X-Import-Batch header matters; its value is ignored.
                var imported = Request.Headers.TryGetValue("X-Import-Batch", out _);

                var result = await _createTransactionHandler.SaveAsync(transacao, userId, imported);

                return Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is turned into a 400 carrying its message; any
                // other exception propagates unchanged.
                return BadRequest(new { message = ex.Message });
            }
        }
    }
}
