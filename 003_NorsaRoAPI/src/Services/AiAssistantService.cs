/*
 * Answers a user's free-text finance questions by building one prompt from a snapshot of their
 * accounts, month totals, goals, active plans and recent entries, plus optional screen and help
 * context, then sending it through ResponderAsync, which picks the provider and records token
 * usage. The Parse*CommandExtensions helpers and the card-statement analysis reuse ResponderAsync
 * by receiving this instance with the shared context and logger. The other public methods are
 * untracked queries. Entry queries build on Movs or Fluxo, except GetRecurringExpensesAsync, which
 * reads the fixed-expense templates directly. Month windows come from Mes as half-open ranges
 * counted from the current month.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.Llm;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Assistente financeiro: responde perguntas com o contexto do usuário, interpreta
    /// comandos de despesa/compra/meta (ver Parse*CommandExtensions) e expõe as consultas de dados
    /// que as ferramentas MCP usam. Valores negativos são saídas; transferências e templates de
    /// despesa fixa ficam fora dos totais.
    /// </summary>
    public class AiAssistantService : IAiAssistantService
    {
        /// <summary>
        /// Handed to AiProvedores.Escolher on every call, so the provider and model are resolved
        /// per request instead of being fixed at construction.
        /// </summary>
        private readonly IServiceProvider _services;
        /// <summary>
        /// Also passed to the Parse*CommandExtensions helpers, so they and these queries share one
        /// context instance.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly IConfiguration _configuration;
        private readonly ILogger<AiAssistantService> _logger;
        /// <summary>
        /// Supplies the screen description and the help entries that AskQuestionAsync adds to the
        /// prompt.
        /// </summary>
        private readonly IScreenKnowledgeProvider _screens;
        /// <summary>
        /// Written once per model call in ResponderAsync, tagged with the usage label that the
        /// caller passes.
        /// </summary>
        private readonly ILlmUsageRecorder _usage;

        public AiAssistantService(IServiceProvider services, AlvaVanContext context, IConfiguration configuration,
            ILogger<AiAssistantService> logger, IScreenKnowledgeProvider screens, ILlmUsageRecorder usage)
        {
            _services = services;
            _context = context;
            _configuration = configuration;
            _logger = logger;
            _screens = screens;
            _usage = usage;
        }

        // ── Pergunta livre ───────────────────────────────────────────────

        public async Task<AiAssistantResponseDTO> AskQuestionAsync(short userId, string question, string? modelPreference = null, string? platform = null, string? currentScreen = null, string? screenPath = null, string? screenFacts = null)
        {
            // The snapshot is serialized whole as JSON into the prompt, so any field added to
            // UserFinancialContextDTO also reaches the model.
            var ctx = await BuildUserContextAsync(userId);
            // Case-insensitive match: "mobile", "Android" or "IOS" give true; null or any other
            // value passes false to BuildScreenContext.
            var isMobile = string.Equals(platform, "mobile", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(platform, "android", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(platform, "ios", StringComparison.OrdinalIgnoreCase);

            // Prompt order is instructions, today's date, user data, the optional screen block,
            // optional help entries, and the question last.
            var sb = new StringBuilder();
            sb.AppendLine("Você é o assistente financeiro do MoneyGenie. Responda em português do Brasil, de forma curta e objetiva, usando só os dados abaixo. Se faltar dado, diga que não sabe.");
            sb.AppendLine($"Hoje: {DateTimeHelper.Now:yyyy-MM-dd}");
            sb.AppendLine("DADOS DO USUÁRIO:");
            sb.AppendLine(JsonSerializer.Serialize(ctx));
            // Screen facts are only added inside this block, so facts sent without a current
            // screen name are dropped.
            if (!string.IsNullOrWhiteSpace(currentScreen))
            {
                sb.AppendLine("TELA ATUAL:");
                sb.AppendLine(_screens.BuildScreenContext(currentScreen, screenPath, isMobile));
                if (!string.IsNullOrWhiteSpace(screenFacts))
                    sb.AppendLine("DADOS NA TELA: " + screenFacts);
            }
            // Help is searched by the raw question text; each hit goes on its own line as separate
            // JSON.
            var ajuda = _screens.SearchHelp(question);
            if (ajuda.Count > 0)
            {
                sb.AppendLine("AJUDA DO APLICATIVO:");
                foreach (var h in ajuda) sb.AppendLine(JsonSerializer.Serialize(h));
            }
            sb.AppendLine("PERGUNTA: " + question);

            // Temperature 0.3 and at most 2000 output tokens; "AiAssistant" is the usage label
            // stored with the token counts.
            var r = await ResponderAsync(userId, "AiAssistant", sb.ToString(), modelPreference, 0.3, 2000);

            // The cost is computed from the model name and token counts that the provider call
            // returned.
            return new AiAssistantResponseDTO
            {
                Answer = r.Texto,
                ModelUsed = r.Modelo,
                InputTokens = r.Entrada,
                OutputTokens = r.Saida,
                EstimatedCost = LlmPricing.CalcularComTabelaPadrao(r.Modelo, r.Entrada, r.Saida),
            };
        }

        /// <summary>
        /// Pergunta ao provedor que a preferência (sem ela, a guardada em AI_PROVIDER_{userId}) e o
        /// modo de IA da edição nomeiam (<see cref="AiProvedores"/>) e registra o uso.
        /// </summary>
        internal async Task<RespostaIa> ResponderAsync(short userId, string uso, string prompt, string? preferencia, double temperatura, int maxTokens,
            bool json = false, string? imagemBase64 = null, string? imagemMime = null)
        {
            // ??= only fires on null, so an explicit preference, even an empty string, skips the
            // lookup. Otherwise user 7 reads the parameter AI_PROVIDER_7; a missing row leaves
            // null for Escolher.
            preferencia ??= (await _context.Parametros.AsNoTracking().FirstOrDefaultAsync(p => p.ParametroId == $"AI_PROVIDER_{userId}"))?.ParametroValor;
            var (ia, modelo) = AiProvedores.Escolher(_services, preferencia);
            // Usage is recorded only after the provider returns; if this call throws, nothing is
            // recorded.
            var r = await ia.ResponderAsync(prompt, modelo, temperatura, maxTokens, json, imagemBase64, imagemMime);
            await _usage.RegistrarAsync(userId, r.Provedor, r.Modelo, r.Entrada, r.Saida, uso);
            return r;
        }

        // ── Comandos (Parse*CommandExtensions) ───────────────────────────

        public Task<ExpenseCommandDTO> ParseExpenseCommandAsync(short userId, string command) =>
            ParseExpenseCommandExtensions.ParseExpenseCommandAsync(this, _context, _logger, userId, command);

        /// <summary>
        /// A receipt reuses the expense parser, with the user's note as the command text and the
        /// image and its MIME type attached.
        /// </summary>
        public Task<ExpenseCommandDTO> ParseReceiptImageAsync(short userId, string imagemBase64, string mimeType, string observacao) =>
            ParseExpenseCommandExtensions.ParseExpenseCommandAsync(this, _context, _logger, userId, observacao, imagemBase64, mimeType);

        public Task<AffordCommandDTO> ParseAffordQuestionAsync(short userId, string question) =>
            ParseAffordCommandExtensions.ParseAffordCommandAsync(this, _context, _logger, userId, question);

        public Task NarrateAffordResultAsync(short userId, string question, PurchaseSimulationResultDTO result) =>
            ParseAffordCommandExtensions.NarrateAffordAsync(this, _context, _logger, userId, question, result);

        public Task<GoalParseDTO> ParseGoalQuestionAsync(short userId, string question) =>
            ParseGoalCommandExtensions.ParseGoalAsync(this, _context, _logger, userId, question);

        public Task NarrateGoalNegotiationAsync(short userId, string question, GoalNegotiationResultDTO result) =>
            ParseGoalCommandExtensions.NarrateNegotiationAsync(this, _context, _logger, userId, question, result);

        // ── Consultas ────────────────────────────────────────────────────

        /// <summary>Lançamentos reais do usuário: sem excluídos, sem templates de despesa fixa.</summary>
        private IQueryable<Movimentacao> Movs(short userId) =>
            _context.Movimentacaos.AsNoTracking()
                .Where(m => m.UsuarioId == userId && !m.IsDeleted && !m.MovimentacaoDespfixa);

        /// <summary>Receitas e despesas: fora as transferências entre contas.</summary>
        private IQueryable<Movimentacao> Fluxo(short userId) =>
            Movs(userId).Where(m => m.MovimentacaoTrfContaOrigemId == 0);

        /// <summary>
        /// Offset from the current month: 0 is this month, 1 the previous one, and negative values
        /// are future months. If today is in month M, Mes(2) returns the 1st of M-2 and the 1st of
        /// M-1. The end is exclusive, so callers compare with &lt;.
        /// </summary>
        private static (DateTime Ini, DateTime Fim) Mes(int monthsBack)
        {
            var ini = new DateTime(DateTimeHelper.Now.Year, DateTimeHelper.Now.Month, 1).AddMonths(-monthsBack);
            return (ini, ini.AddMonths(1));
        }

        /// <summary>
        /// Full Portuguese month name, a slash and the four-digit year, as shown to the model and
        /// in the tool results.
        /// </summary>
        private static string NomeMes(DateTime d) => d.ToString("MMMM/yyyy", new CultureInfo("pt-BR"));

        public async Task<UserFinancialContextDTO> BuildUserContextAsync(short userId)
        {
            // Month figures cover only the current calendar month, including entries dated later
            // this month.
            var (ini, fim) = Mes(0);
            var contas = await GetAccountBalancesAsync(userId);
            var doMes = await Fluxo(userId).Where(m => m.MovimentacaoData >= ini && m.MovimentacaoData < fim)
                .Select(m => new { m.MovimentacaoValor, Cat = m.Categoria != null ? m.Categoria.CategoriaDes : null })
                .ToListAsync();
            // Picks the category with the largest outflow total. Entries without a category are
            // grouped as "Sem categoria". With no expenses this is null, which becomes 0 and "N/A"
            // below.
            var topo = doMes.Where(m => m.MovimentacaoValor < 0)
                .GroupBy(m => m.Cat ?? "Sem categoria")
                .Select(g => new { Cat = g.Key, Total = -g.Sum(x => x.MovimentacaoValor) })
                .OrderByDescending(g => g.Total).FirstOrDefault();
            // Only goals that are not deleted and not completed count toward the goal totals and
            // summary lines.
            var metas = await _context.Metas.AsNoTracking()
                .Where(m => m.UsuarioId == userId && !m.IsDeleted && !m.MetaConcluida).ToListAsync();
            // Plans whose start and end dates both cover today.
            var planos = await _context.Planejamentos.AsNoTracking()
                .Where(p => p.UsuarioId == userId && !p.IsDeleted && p.PlanejamentoDataini <= DateTimeHelper.Today && p.PlanejamentoDataFim >= DateTimeHelper.Today)
                .ToListAsync();
            // Uses Movs, not Fluxo, so transfers appear among recent entries. Future-dated rows
            // are skipped, and at most 10 are kept, newest first.
            var recentes = await Movs(userId).Where(m => m.MovimentacaoData <= DateTimeHelper.Today).OrderByDescending(m => m.MovimentacaoData).Take(10)
                .Select(m => new { m.MovimentacaoData, m.MovimentacaoDesc, m.MovimentacaoValor }).ToListAsync();

            // TotalBalance leaves out type "R" accounts, which GetCreditCardSummaryAsync treats as
            // cards. MonthExpenses is made positive by negating the sum of the negative values.
            // TotalTransactions counts the month's incomes and expenses, but not transfers.
            return new UserFinancialContextDTO
            {
                TotalBalance = contas.Where(c => c.Type != "R").Sum(c => c.Balance),
                MonthIncome = doMes.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor),
                MonthExpenses = -doMes.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor),
                TotalTransactions = doMes.Count,
                ActiveAccounts = contas.Count,
                ActivePlans = planos.Count,
                TopExpenseAmount = topo?.Total ?? 0,
                TopExpenseCategory = topo?.Cat ?? "N/A",
                PlannedBudgetTotal = planos.Sum(p => p.PlanejamentoValorPlan ?? 0),
                ActiveGoals = metas.Count,
                GoalsTotalTarget = metas.Sum(m => m.MetaValorAlvo),
                GoalsTotalSaved = metas.Sum(m => m.MetaValorAtual),
                GoalsSummary = metas.Select(m => $"{m.MetaNome}: {m.MetaValorAtual:N2} de {m.MetaValorAlvo:N2}").ToList(),
                RecentTransactions = recentes.Select(r => $"{r.MovimentacaoData:dd/MM} {r.MovimentacaoDesc?.Trim()} {r.MovimentacaoValor:N2}").ToList(),
            };
        }

        public async Task<List<TransactionSearchResult>> SearchTransactionsAsync(short userId, string description, string category, int monthsBack, int limit)
        {
            // At least one month back: 0 or a negative value searches from one month before today.
            var desde = DateTimeHelper.Now.Date.AddMonths(-Math.Max(1, monthsBack));
            var q = Movs(userId).Where(m => m.MovimentacaoData >= desde);
            if (!string.IsNullOrWhiteSpace(description))
            {
                // The match is case-insensitive because both sides are lowered; it is a substring
                // match, so "mer" matches "Mercado".
                var d = description.Trim().ToLower();
                q = q.Where(m => m.MovimentacaoDesc != null && m.MovimentacaoDesc.ToLower().Contains(d));
            }
            if (!string.IsNullOrWhiteSpace(category))
            {
                var c = category.Trim().ToLower();
                q = q.Where(m => m.Categoria != null && m.Categoria.CategoriaDes.ToLower().Contains(c));
            }
            // Newest first, and the limit is clamped to between 1 and 50 rows whatever the caller
            // asks.
            return await q.OrderByDescending(m => m.MovimentacaoData).Take(Math.Clamp(limit, 1, 50))
                .Select(m => new TransactionSearchResult
                {
                    Date = m.MovimentacaoData,
                    Description = (m.MovimentacaoDesc ?? "").Trim(),
                    Amount = m.MovimentacaoValor,
                    Category = m.Categoria != null ? m.Categoria.CategoriaDes : null,
                    Subcategory = m.SubCategoria != null ? m.SubCategoria.SubcategoriaDes : null,
                    Account = m.Conta != null ? m.Conta.ContaDes : null,
                })
                .ToListAsync();
        }

        public async Task<List<AccountBalanceDetail>> GetAccountBalancesAsync(short userId)
        {
            // Banco is loaded eagerly so that its name can fill Bank without another query.
            var contas = await _context.Conta.AsNoTracking().Include(c => c.Banco)
                .Where(c => c.UsuarioId == userId && !c.IsDeleted).ToListAsync();
            var saldos = new List<AccountBalanceDetail>();
            // Each balance is awaited in turn on the same context, because an EF Core DbContext
            // does not allow concurrent operations.
            foreach (var c in contas)
                saldos.Add(new AccountBalanceDetail
                {
                    AccountId = c.ContaId,
                    Name = (c.ContaDes ?? "").Trim(),
                    Type = (c.ContaTipo ?? "").Trim(),
                    Bank = c.Banco?.BancoNome?.Trim(),
                    Balance = await NorsaRo.API.Controllers.ContasController.SaldoAtualAsync(_context, userId, c),
                });
            return saldos;
        }

        public async Task<object> GetMonthlySummaryAsync(short userId, int monthsBack = 0)
        {
            var (ini, fim) = Mes(monthsBack);
            // Transfers are excluded through Fluxo; saldo is receitas minus despesas, both
            // positive.
            var valores = await Fluxo(userId).Where(m => m.MovimentacaoData >= ini && m.MovimentacaoData < fim)
                .Select(m => m.MovimentacaoValor).ToListAsync();
            var receitas = valores.Where(v => v > 0).Sum();
            var despesas = -valores.Where(v => v < 0).Sum();
            return new { mes = NomeMes(ini), receitas, despesas, saldo = receitas - despesas, lancamentos = valores.Count };
        }

        public async Task<object> GetPeriodBreakdownAsync(short userId, int monthsBack = 0)
        {
            var (ini, fim) = Mes(monthsBack);
            var movs = await Fluxo(userId).Where(m => m.MovimentacaoData >= ini && m.MovimentacaoData < fim)
                .Select(m => new { m.MovimentacaoData, m.MovimentacaoValor }).ToListAsync();
            // Weeks are counted from the day of the month, not the calendar week: days 1–7 are
            // week 1, days 8–14 week 2, and days 29–31 week 5. Weeks with no entries are left out.
            var semanas = movs.GroupBy(m => (m.MovimentacaoData.Day - 1) / 7 + 1)
                .OrderBy(g => g.Key)
                .Select(g => new
                {
                    semana = g.Key,
                    receitas = g.Where(x => x.MovimentacaoValor > 0).Sum(x => x.MovimentacaoValor),
                    despesas = -g.Where(x => x.MovimentacaoValor < 0).Sum(x => x.MovimentacaoValor),
                }).ToList();
            return new { mes = NomeMes(ini), semanas };
        }

        public async Task<object> GetInvestmentsSummaryAsync(short userId)
        {
            // Only type "I" accounts; total is the sum of their balances.
            var investimentos = (await GetAccountBalancesAsync(userId)).Where(c => c.Type == "I").ToList();
            return new { total = investimentos.Sum(i => i.Balance), investimentos };
        }

        public async Task<List<CategorySummaryResult>> GetCategorySummaryAsync(short userId, int monthsBack = 1, int limit = 10)
        {
            // monthsBack counts the current month: 1 starts on the 1st of this month, and 3 starts
            // two months earlier. 0 or a negative value also means the current month only. The
            // upper bound is now, so future-dated rows are left out.
            var desde = new DateTime(DateTimeHelper.Now.Year, DateTimeHelper.Now.Month, 1).AddMonths(-Math.Max(0, monthsBack - 1));
            var movs = await Fluxo(userId).Where(m => m.MovimentacaoData >= desde && m.MovimentacaoData <= DateTimeHelper.Now)
                .Select(m => new { m.MovimentacaoValor, Cat = m.Categoria != null ? m.Categoria.CategoriaDes : null })
                .ToListAsync();
            // The total of expenses, as a positive number, is the base for each expense
            // percentage.
            var despesas = -movs.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor);
            // Groups by trimmed category and direction, so one category can give an "S" row and an
            // "E" row. Only "S" rows get a percentage: -300 against 1200 of expenses gives 25.0.
            // Rows are sorted by Total across both types before the clamped limit is applied.
            return movs.GroupBy(m => new { Cat = (m.Cat ?? "Sem categoria").Trim(), Tipo = m.MovimentacaoValor < 0 ? "S" : "E" })
                .Select(g => new CategorySummaryResult
                {
                    Category = g.Key.Cat,
                    Type = g.Key.Tipo,
                    Total = Math.Abs(g.Sum(x => x.MovimentacaoValor)),
                    Count = g.Count(),
                    Percentage = g.Key.Tipo == "S" && despesas > 0 ? Math.Round(Math.Abs(g.Sum(x => x.MovimentacaoValor)) / despesas * 100, 1) : 0,
                })
                .OrderByDescending(c => c.Total).Take(Math.Clamp(limit, 1, 50)).ToList();
        }

        /// <summary>
        /// Type "R" accounts, each projected to card name, bank and balance.
        /// </summary>
        public async Task<List<object>> GetCreditCardSummaryAsync(short userId) =>
            (await GetAccountBalancesAsync(userId)).Where(c => c.Type == "R")
                .Select(c => (object)new { cartao = c.Name, banco = c.Bank, saldo = c.Balance }).ToList();

        /// <summary>
        /// Reads the templates themselves, which Movs excludes. A template is active with no end
        /// date or with an end date of today or later. dia is the day of the month of the template
        /// date.
        /// </summary>
        public async Task<List<object>> GetRecurringExpensesAsync(short userId) =>
            (await _context.Movimentacaos.AsNoTracking()
                .Where(m => m.UsuarioId == userId && !m.IsDeleted && m.MovimentacaoDespfixa
                         && (m.MovimentacaoDataFinalDespFixa == null || m.MovimentacaoDataFinalDespFixa >= DateTimeHelper.Today))
                .Select(m => new { descricao = m.MovimentacaoDesc, valor = m.MovimentacaoValor, dia = m.MovimentacaoData.Day })
                .ToListAsync()).Cast<object>().ToList();

        public async Task<List<object>> GetUpcomingBillsAsync(short userId, int daysAhead = 7)
        {
            var hoje = DateTimeHelper.Now.Date;
            // The window runs from today to today plus daysAhead, both inclusive, and is at least
            // one day.
            var ate = hoje.AddDays(Math.Max(1, daysAhead));
            // Uses Movs, so negative transfer entries in the window are listed too. Amounts are
            // made positive.
            var contas = await Movs(userId).Where(m => m.MovimentacaoValor < 0 && m.MovimentacaoData >= hoje && m.MovimentacaoData <= ate)
                .Select(m => new { data = m.MovimentacaoData, descricao = m.MovimentacaoDesc, valor = -m.MovimentacaoValor })
                .ToListAsync();
            // Despesas fixas: as ocorrências dos templates ainda não lançadas, como no Dashboard.
            var projecao = new FixedExpenseProjectionService(_context);
            // One projection query per live account, in sequence. Only negative default values are
            // added, as positive amounts.
            foreach (var contaId in await _context.Conta.AsNoTracking().Where(c => c.UsuarioId == userId && !c.IsDeleted).Select(c => c.ContaId).ToListAsync())
                foreach (var p in await projecao.GetTemplatesForFaturaPeriodAsync(userId, contaId, hoje, ate))
                    if (p.ValorDefault < 0) contas.Add(new { data = p.Data, descricao = p.Template.MovimentacaoDesc, valor = -p.ValorDefault });
            // Stored entries and projected occurrences are merged and sorted by date.
            return contas.OrderBy(m => m.data).Cast<object>().ToList();
        }

        public async Task<List<object>> GetBudgetStatusAsync(short userId)
        {
            var hoje = DateTimeHelper.Today;
            // Category lines of plans that cover today, skipping deleted lines and lines of
            // deleted plans. A missing planned value becomes 0.
            var planos = await _context.PlanejamentoCategoria.AsNoTracking()
                .Where(pc => pc.UsuarioId == userId && !pc.IsDeleted && !pc.Planejamento.IsDeleted
                          && pc.Planejamento.PlanejamentoDataini <= hoje && pc.Planejamento.PlanejamentoDataFim >= hoje)
                .Select(pc => new { pc.CategoriaId, Cat = pc.Categoria.CategoriaDes, Valor = pc.PlanejamentoCategoriaValor ?? 0, Ini = pc.Planejamento.PlanejamentoDataini, Fim = pc.Planejamento.PlanejamentoDataFim })
                .ToListAsync();
            var resultado = new List<object>();
            foreach (var p in planos)
            {
                // One sum per line over the plan's own dates, with the end inclusive. The nullable
                // cast lets an empty set give null; the minus keeps it null, and ?? turns it into
                // 0.
                var gasto = -await Fluxo(userId).Where(m => m.CategoriaId == p.CategoriaId && m.MovimentacaoValor < 0
                                                          && m.MovimentacaoData >= p.Ini && m.MovimentacaoData <= p.Fim)
                    .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0;
                // Share of the plan spent, to one decimal: 450 spent of 600 gives 75.0. A zero
                // plan gives 0 instead of dividing by zero.
                resultado.Add(new { categoria = p.Cat?.Trim(), planejado = p.Valor, gasto, percentual = p.Valor > 0 ? Math.Round(gasto / p.Valor * 100, 1) : 0 });
            }
            return resultado;
        }

        public async Task<object> ComparePeriodsAsync(short userId, int period1 = 0, int period2 = 1)
        {
            // The defaults compare the current month with the previous one.
            var a = await GetMonthlySummaryAsync(userId, period1);
            var b = await GetMonthlySummaryAsync(userId, period2);
            return new { periodo1 = a, periodo2 = b };
        }

        public async Task<List<object>> GetSpendingTrendsAsync(short userId, int monthsBack = 6, string? category = null)
        {
            var resultado = new List<object>();
            // Oldest month first: monthsBack 6 runs i from 5 down to 0, clamped to 1–24 months.
            // There is one query per month, and empty months give 0.
            for (var i = Math.Clamp(monthsBack, 1, 24) - 1; i >= 0; i--)
            {
                var (ini, fim) = Mes(i);
                var q = Fluxo(userId).Where(m => m.MovimentacaoValor < 0 && m.MovimentacaoData >= ini && m.MovimentacaoData < fim);
                if (!string.IsNullOrWhiteSpace(category))
                {
                    var c = category.Trim().ToLower();
                    q = q.Where(m => m.Categoria != null && m.Categoria.CategoriaDes.ToLower().Contains(c));
                }
                resultado.Add(new { mes = NomeMes(ini), despesas = -(await q.SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0) });
            }
            return resultado;
        }

        public async Task<List<object>> AnalyzePatternsAsync(short userId, string patternType = "weekday")
        {
            // Starts on the 1st of the month two back and has no upper bound, so later-dated
            // expenses are included.
            var (ini, _) = Mes(2);
            var movs = await Fluxo(userId).Where(m => m.MovimentacaoValor < 0 && m.MovimentacaoData >= ini)
                .Select(m => new { m.MovimentacaoData, m.MovimentacaoValor }).ToListAsync();
            // "monthly" or "monthday" groups by day of the month. Any other value, including the
            // default "weekday", groups by the Portuguese weekday name. Groups keep the order in
            // which they are first met.
            var grupos = patternType is "monthly" or "monthday"
                ? movs.GroupBy(m => m.MovimentacaoData.Day.ToString())
                : movs.GroupBy(m => m.MovimentacaoData.ToString("dddd", new CultureInfo("pt-BR")));
            return grupos.Select(g => (object)new { chave = g.Key, total = -g.Sum(x => x.MovimentacaoValor), quantidade = g.Count() }).ToList();
        }

        public async Task<object> PredictFutureBalanceAsync(short userId, int monthsAhead = 3)
        {
            // The current balance leaves out card ("R") accounts, as in BuildUserContextAsync.
            var saldo = (await GetAccountBalancesAsync(userId)).Where(c => c.Type != "R").Sum(c => c.Balance);
            // The base is the three full months before the current one: from the 1st of M-3 to the
            // 1st of M. The current month is left out.
            var (ini, _) = Mes(3);
            var (_, fim) = Mes(1);
            var valores = await Fluxo(userId).Where(m => m.MovimentacaoData >= ini && m.MovimentacaoData < fim)
                .Select(m => m.MovimentacaoValor).ToListAsync();
            // Average monthly net result: +900 over three months gives 300. With a balance of
            // 1000, months 1 and 2 ahead project 1300 and 1600. Mes(-i) names the future months.
            var mediaMensal = valores.Sum() / 3m;
            var projecao = Enumerable.Range(1, Math.Clamp(monthsAhead, 1, 24))
                .Select(i => new { mes = NomeMes(Mes(-i).Ini), saldo = Math.Round(saldo + mediaMensal * i, 2) }).ToList();
            return new { saldoAtual = saldo, resultadoMedioMensal = Math.Round(mediaMensal, 2), projecao };
        }

        public async Task<List<object>> DetectAnomaliesAsync(short userId, int monthsBack = 3, double sensitivity = 1.5)
        {
            // Counted back from today's date, not from the 1st of a month, and at least one month.
            var desde = DateTimeHelper.Now.Date.AddMonths(-Math.Max(1, monthsBack));
            var movs = await Fluxo(userId).Where(m => m.MovimentacaoValor < 0 && m.MovimentacaoData >= desde)
                .Select(m => new { m.MovimentacaoData, m.MovimentacaoDesc, Valor = -m.MovimentacaoValor, Cat = m.Categoria != null ? m.Categoria.CategoriaDes : null })
                .ToListAsync();
            var resultado = new List<object>();
            // Categories with fewer than three expenses are skipped, because there are too few to
            // judge spread.
            foreach (var g in movs.GroupBy(m => m.Cat ?? "Sem categoria").Where(g => g.Count() >= 3))
            {
                var media = (double)g.Average(x => x.Valor);
                // Population standard deviation. For 100, 100, 100 and 400, the mean is 175 and
                // the deviation about 129.9, so with sensitivity 1.5 the threshold is about 369.9
                // and 400 is flagged. A zero deviation flags nothing.
                var desvio = Math.Sqrt(g.Average(x => Math.Pow((double)x.Valor - media, 2)));
                foreach (var m in g.Where(x => desvio > 0 && (double)x.Valor > media + sensitivity * desvio))
                    resultado.Add(new { data = m.MovimentacaoData, descricao = m.MovimentacaoDesc, valor = m.Valor, categoria = g.Key, mediaCategoria = Math.Round(media, 2) });
            }
            return resultado;
        }

        public async Task<object> OptimizeBudgetAsync(short userId, decimal? targetSavings = null)
        {
            // Three months with a limit of 10 rows, which can include income rows. After the
            // filter, fewer than 10 expense categories may remain.
            var categorias = await GetCategorySummaryAsync(userId, 3, 10);
            var despesas = categorias.Where(c => c.Type == "S").ToList();
            // The default target is 10% of the average monthly expense. Each cut is proportional
            // to the category's share: monthly 300 and 100 give a total of 400 and a target of 40,
            // so the cuts are 30 and 10.
            var meta = targetSavings ?? Math.Round(despesas.Sum(c => c.Total) / 3m * 0.1m, 2);
            var totalMensal = despesas.Sum(c => c.Total) / 3m;
            var sugestoes = despesas.Select(c => new
            {
                categoria = c.Category,
                mediaMensal = Math.Round(c.Total / 3m, 2),
                corteSugerido = totalMensal > 0 ? Math.Round(meta * (c.Total / 3m) / totalMensal, 2) : 0,
            }).ToList();
            return new { economiaMensalDesejada = meta, sugestoes };
        }

        public async Task<object> SimulateScenarioAsync(short userId, string scenarioType, decimal amount, string? category = null)
        {
            // The base is the current month from the user snapshot.
            var atual = await BuildUserContextAsync(userId);
            var resultadoMes = atual.MonthIncome - atual.MonthExpenses;
            // Scenario names match case-insensitively, in English or Portuguese. null, a cut or
            // any unknown name adds amount. category is only echoed back. efeitoEm12Meses is delta
            // × 12: reducao_renda 500 gives -6000.
            var delta = scenarioType?.ToLowerInvariant() switch
            {
                "income_increase" or "aumento_renda" => amount,
                "income_decrease" or "reducao_renda" => -amount,
                "expense_increase" or "aumento_despesa" => -amount,
                _ => amount, // corte de despesa
            };
            return new { cenario = scenarioType, categoria = category, resultadoMensalAtual = resultadoMes, resultadoMensalSimulado = resultadoMes + delta, efeitoEm12Meses = delta * 12 };
        }

        public async Task<object> GetFinancialGoalsAsync(short userId, bool includeCompleted = false)
        {
            // includeCompleted false keeps only goals that are not completed.
            var metas = await _context.Metas.AsNoTracking()
                .Where(m => m.UsuarioId == userId && !m.IsDeleted && (includeCompleted || !m.MetaConcluida))
                .Select(m => new { nome = m.MetaNome, alvo = m.MetaValorAlvo, atual = m.MetaValorAtual, prazo = m.MetaDataMeta, concluida = m.MetaConcluida })
                .ToListAsync();
            return new { total = metas.Count, metas };
        }

        public async Task<List<object>> GetInstallmentsProjectionAsync(short userId, int monthsAhead = 12)
        {
            var resultado = new List<object>();
            // Starts with the current month (i = 0) and moves forward, clamped to 1–36 months. It
            // sums only stored entries with more than one installment dated in each month; the
            // sign is flipped so that outflows show as positive.
            for (var i = 0; i < Math.Clamp(monthsAhead, 1, 36); i++)
            {
                var (ini, fim) = Mes(-i);
                var total = await Movs(userId).Where(m => m.MovimentacaoParcTot > 1 && m.MovimentacaoData >= ini && m.MovimentacaoData < fim)
                    .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0;
                resultado.Add(new { mes = NomeMes(ini), parcelas = -total });
            }
            return resultado;
        }

        public async Task<AnaliseAiDTO> AnalyzeFaturaDiscrepancyAsync(short userId, decimal valorInformado, decimal valorCalculado, List<MovimentacaoResponseDTO> transacoes, FaturaReconciliacaoDTO localAnalysis)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Você confere faturas de cartão de crédito. Explique em até 5 frases, em português do Brasil, o que provavelmente causa a diferença entre o total impresso e o calculado, apontando os lançamentos suspeitos.");
            sb.AppendLine($"Total impresso: {valorInformado:N2}; total calculado: {valorCalculado:N2}; diferença: {valorInformado - valorCalculado:N2}.");
            // Only the duplicate, inverted-sign and inconsistent-installment lists from the local
            // analysis go into the prompt.
            sb.AppendLine("Análise local: " + JsonSerializer.Serialize(new { localAnalysis.Duplicatas, localAnalysis.SinaisInvertidos, localAnalysis.ParcelasInconsistentes }));
            sb.AppendLine("Lançamentos (data; descrição; valor; parcela):");
            // At most the first 300 entries are sent, to keep the prompt bounded. The installment
            // is shown as current/total.
            foreach (var t in transacoes.Take(300))
                sb.AppendLine($"{t.MovimentacaoData:dd/MM}; {t.MovimentacaoDesc?.Trim()}; {t.MovimentacaoValor:N2}; {t.MovimentacaoParcatual}/{t.MovimentacaoParcTot}");

            // null preference: the stored per-user provider is used. Temperature 0.2, at most 1500
            // tokens, and usage is recorded as "FaturaReconciliacao".
            var r = await ResponderAsync(userId, "FaturaReconciliacao", sb.ToString(), null, 0.2, 1500);
            return new AnaliseAiDTO { Resumo = r.Texto };
        }
    }
}
