/*
 * Imports a bank statement into the caller's account and then settles each imported row against
 * the user's entries. Upload (OFX, QFX or CSV file) and ParseAiText (pasted text read by the AI
 * service) both feed SalvarImportacaoAsync, which stores an OfxImport with its OfxTransaction rows
 * and drops rows already imported for the same account. Review adds rule-based suggestions,
 * duplicate hints, an AI suggestion and transfer pairs to each open row. Reconcile, QuickReconcile
 * and Discard each refuse a row whose Conciliado flag is already set and then set it, so a row is
 * settled at most once. Every action reads UsuarioId from the token and scopes its queries by it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Filters;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// Importação de extrato (arquivo OFX/CSV ou texto colado lido pela IA) e conciliação de cada
    /// linha importada com os lançamentos do usuário. Rotas chamadas pelo ReconciliationController
    /// da Web.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class OFXController : ControllerBase
    {
        /// <summary>
        /// Tracked context shared by all actions; each action saves its own changes with a single
        /// SaveChangesAsync.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly IOfxParserService _ofxParser;
        private readonly ICsvParserService _csvParser;
        /// <summary>
        /// Rule-based candidate search, used by Review for suggestions and by QuickReconcile to
        /// find an existing entry before creating a new one.
        /// </summary>
        private readonly ITransactionMatchingService _matching;
        private readonly IAIMatchingService _aiMatching;
        /// <summary>
        /// Pairs a debit row with a credit row across the user's imports, so Review can flag
        /// transfers between accounts.
        /// </summary>
        private readonly IOfxTransferDetectionService _transferDetection;
        private readonly IAIService _aiService;
        /// <summary>
        /// Sets the account balance from a bank-declared balance after an OFX upload, and
        /// recalculates it after QuickReconcile adds entries.
        /// </summary>
        private readonly IBalanceAnchorService _anchor;
        /// <summary>
        /// Works out the invoice month an entry is written to, given its account and date.
        /// </summary>
        private readonly IFaturaEscritaGuard _faturaGuard;
        private readonly ILogger<OFXController> _logger;

        public OFXController(
            AlvaVanContext context,
            IOfxParserService ofxParser,
            ICsvParserService csvParser,
            ITransactionMatchingService matching,
            IAIMatchingService aiMatching,
            IOfxTransferDetectionService transferDetection,
            IAIService aiService,
            IBalanceAnchorService anchor,
            IFaturaEscritaGuard faturaGuard,
            ILogger<OFXController> logger)
        {
            _context = context;
            _ofxParser = ofxParser;
            _csvParser = csvParser;
            _matching = matching;
            _aiMatching = aiMatching;
            _transferDetection = transferDetection;
            _aiService = aiService;
            _anchor = anchor;
            _faturaGuard = faturaGuard;
            _logger = logger;
        }

        /// <summary>
        /// Returns 0 when the claim is missing, not numeric or outside the short range; every
        /// action treats 0 as Unauthorized.
        /// </summary>
        private short GetUsuarioId()
        {
            var claim = User.FindFirst("UsuarioId");
            return short.TryParse(claim?.Value, out var id) ? id : (short)0;
        }

        // POST: api/OFX/Upload (multipart: file, contaId)
        [HttpPost("Upload")]
        public async Task<IActionResult> Upload(IFormFile file, [FromForm] short contaId)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();
            // An empty or missing file is rejected before any database query.
            if (file == null || file.Length == 0) return BadRequest("Arquivo não enviado.");

            // The account must belong to the caller and not be deleted; its BancoId and ContaTipo
            // select the CSV layout below.
            var conta = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == contaId && !c.IsDeleted);
            if (conta == null) return BadRequest("Conta não encontrada.");

            // The extension is lower-cased, so "EXTRATO.OFX" gives ".ofx"; a name with no
            // extension yields "" and is rejected.
            var extensao = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (extensao != ".ofx" && extensao != ".qfx" && extensao != ".csv")
                return BadRequest("Formato não suportado. Envie um arquivo OFX ou CSV.");

            // The upload is buffered in memory so its content can be checked against the format
            // signature before parsing.
            await using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            // CopyToAsync leaves the position at the end; without this reset the signature check
            // would read nothing.
            stream.Position = 0;
            // A extensão sozinha não basta: o conteúdo precisa ter a assinatura do formato.
            if (!await FileMagicValidator.ValidateAsync(stream, extensao))
                return BadRequest($"O conteúdo do arquivo não é um extrato {extensao.TrimStart('.').ToUpperInvariant()} válido.");

            // extrato stays null on the CSV path, so the declared-balance anchoring below runs
            // only for OFX and QFX files.
            List<OfxTransactionDTO> linhas;
            OfxStatementDTO? extrato = null;
            try
            {
                if (extensao == ".csv")
                {
                    // Layout CSV do banco da conta para o tipo da conta (o mesmo que a Web usa para oferecer o CSV).
                    var importacao = await _context.BancoImportacaos.AsNoTracking()
                        .FirstOrDefaultAsync(b => b.BancoId == conta.BancoId && b.ContaTipo == conta.ContaTipo);
                    // The layout and sign convention come from the BancoImportacaos row for this
                    // bank and account type; when there is none, both are passed as null. The
                    // credit-card flag is passed along with them.
                    linhas = await _csvParser.ParseCsvFile(stream, importacao?.CsvLayout, FaturaRules.EhCartaoCredito(conta), importacao?.CsvSignConvention);
                }
                else
                {
                    extrato = await _ofxParser.ParseOfxStatement(stream);
                    linhas = extrato.Transactions;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            {
                _logger.LogWarning(ex, "[OFX] Arquivo {File} não pôde ser lido (usuário {UsuarioId})", file.FileName, usuarioId);
                return BadRequest(ex.Message);
            }

            // The rows are saved before anchoring, so an anchoring failure cannot undo the import.
            var resultado = await SalvarImportacaoAsync(usuarioId, conta, file.FileName, linhas);

            // O saldo declarado pelo banco (LEDGERBAL) ancora o saldo da conta.
            if (extrato?.HasDeclaredBalance == true)
            {
                try
                {
                    // The null-forgiving reads rely on HasDeclaredBalance being true. A failure is
                    // logged and the upload still returns 200 with the import.
                    await _anchor.SetAnchorAsync(usuarioId, conta.ContaId, extrato.LedgerBalanceAsOf!.Value, extrato.LedgerBalance!.Value, "OFX", "Saldo do extrato OFX");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[OFX] Falha ao ancorar o saldo da conta {ContaId} (não-fatal)", conta.ContaId);
                }
            }

            return Ok(resultado);
        }

        // POST: api/OFX/ParseAiText — extrato colado como texto, lido pela IA local.
        [HttpPost("ParseAiText")]
        [RequiresAi]
        [Services.Conversao.RequirePremiumFeature("O Colar Extrato com IA")]   // o plano que a Web pede (HasPremiumFeatures)
        public async Task<IActionResult> ParseAiText([FromBody] ParseAiTextImportRequest request)
        {
            // Same account and caller checks as Upload, but errors are returned as { message }
            // objects.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();
            if (string.IsNullOrWhiteSpace(request.TextContent))
                return BadRequest(new { message = "Conteúdo para interpretação está vazio." });

            var conta = await _context.Conta.Include(c => c.Banco)
                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == request.ContaId && !c.IsDeleted);
            if (conta == null) return BadRequest(new { message = "Conta não encontrada." });

            // Bank name and account type are trimmed and fall back to ""; LlmModel and BankPrompt
            // are added only when they are non-blank.
            var metadata = new Dictionary<string, string>
            {
                ["BankName"] = conta.Banco?.BancoNome?.Trim() ?? "",
                ["AccountType"] = conta.ContaTipo?.Trim() ?? ""
            };
            if (!string.IsNullOrWhiteSpace(request.LlmModel)) metadata["LlmModel"] = request.LlmModel;
            // The bank-specific AI prompt is read from the same BancoImportacaos row that holds
            // the CSV layout.
            var prompt = await _context.BancoImportacaos.AsNoTracking()
                .Where(b => b.BancoId == conta.BancoId && b.ContaTipo == conta.ContaTipo)
                .Select(b => b.AiPrompt).FirstOrDefaultAsync();
            if (!string.IsNullOrWhiteSpace(prompt)) metadata["BankPrompt"] = prompt;

            List<OfxTransactionDTO> linhas;
            try
            {
                // Any exception from the AI call becomes a 500 that includes the exception
                // message.
                linhas = await _aiService.ParseStatementTextAsync(request.TextContent, metadata);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OFX] Falha da IA ao interpretar o extrato (usuário {UsuarioId})", usuarioId);
                return StatusCode(500, new { message = "Erro ao interpretar o extrato com a IA: " + ex.Message });
            }

            // When the AI returns no rows, no import record is created.
            if (linhas == null || linhas.Count == 0)
                return BadRequest(new { message = "A IA não encontrou transações no texto informado." });

            // Pasted text has no file name, so the import is named with the current time to the
            // minute.
            var resultado = await SalvarImportacaoAsync(usuarioId, conta, $"Extrato colado (IA) {DateTimeHelper.Now:dd/MM/yyyy HH:mm}", linhas);
            return Ok(resultado);
        }

        // GET: api/OFX/Imports
        [HttpGet("Imports")]
        public async Task<IActionResult> GetImports()
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Newest imports come first. ContaNome is trimmed after the query runs, because the
            // projection returns the raw column, or "" when the account is missing.
            var imports = await ImportsDoUsuario(usuarioId).OrderByDescending(i => i.ImportDate).ToListAsync();
            imports.ForEach(i => i.ContaNome = i.ContaNome.Trim());
            return Ok(imports);
        }

        // GET: api/OFX/Import/{id}
        [HttpGet("Import/{ofxImportId}")]
        public async Task<IActionResult> GetImport(int ofxImportId)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Filtering by user means an id owned by someone else gives 404, the same as an id
            // that does not exist.
            var import = await ImportsDoUsuario(usuarioId).FirstOrDefaultAsync(i => i.OfxImportId == ofxImportId);
            if (import == null) return NotFound();
            import.ContaNome = import.ContaNome.Trim();
            return Ok(import);
        }

        // DELETE: api/OFX/Imports/{id}
        [HttpDelete("Imports/{ofxImportId}")]
        public async Task<IActionResult> DeleteImport(int ofxImportId)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // The helper returns how many imports it removed; 0 means the id was unknown or not
            // the caller's.
            var removidas = await RemoverImportsAsync(usuarioId, new List<int> { ofxImportId });
            if (removidas == 0) return NotFound();
            return Ok(new { message = "Importação deletada com sucesso!" });
        }

        // POST: api/OFX/Imports/BulkDelete (corpo: lista de OfxImportId)
        [HttpPost("Imports/BulkDelete")]
        public async Task<IActionResult> BulkDelete([FromBody] List<int> ofxImportIds)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();
            // Ids that are not the caller's are skipped without error. For example, [5, 6, 99]
            // where 99 is someone else's removes two imports and reports "2".
            if (ofxImportIds == null || ofxImportIds.Count == 0) return BadRequest(new { message = "Nenhuma importação informada." });

            var removidas = await RemoverImportsAsync(usuarioId, ofxImportIds);
            return Ok(new { message = $"{removidas} importação(ões) deletada(s) com sucesso!" });
        }

        // GET: api/OFX/Review/{id} — linhas da importação com as sugestões de conciliação.
        [HttpGet("Review/{ofxImportId}")]
        public async Task<IActionResult> Review(int ofxImportId)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Loaded without tracking: Review only reads and never writes.
            var import = await _context.OfxImports.AsNoTracking().Include(i => i.Transactions)
                .FirstOrDefaultAsync(i => i.OfxImportId == ofxImportId && i.UsuarioId == usuarioId);
            if (import == null) return NotFound();

            // Rows are ordered by date, then by id, so rows sharing a date always come back in the
            // same order.
            var transacoes = import.Transactions.OrderBy(t => t.Data).ThenBy(t => t.OfxTransactionId).ToList();
            // Only rows that are still open get suggestions. Transfer detection starts from the
            // earliest open row's date and is skipped entirely when no row is open.
            var pendentes = transacoes.Where(t => !t.Conciliado).ToList();

            // Pares de transferência entre contas (débito aqui, crédito em outra importação, ou vice-versa).
            var pares = pendentes.Count == 0
                ? new List<OfxSuggestedTransferPair>()
                : await _transferDetection.DetectAsync(usuarioId, pendentes.Min(t => t.Data).Date);
            // Covers all of the user's accounts, deleted ones included, so the account on the
            // other side of a pair can be named.
            var nomesContas = await _context.Conta.AsNoTracking().Where(c => c.UsuarioId == usuarioId)
                .ToDictionaryAsync(c => c.ContaId, c => c.ContaDes);

            // PendingReconciliation counts open rows only; TotalTransactions counts every row of
            // the import.
            var resultado = new OfxUploadResultDTO
            {
                OfxImportId = import.OfxImportId,
                FileName = import.NomeArquivo ?? "",
                ImportDate = import.DataImportacao,
                TotalTransactions = transacoes.Count,
                PendingReconciliation = pendentes.Count
            };

            foreach (var t in transacoes)
            {
                var dto = ToDto(t);
                if (!t.Conciliado)
                {
                    // Suggestions are computed per open row against this import's account.
                    dto.SuggestedMatches = _matching.FindMatches(dto, usuarioId, import.ContaId);
                    // A suggestion with exactly the same signed value on the same calendar day is
                    // reported as a likely duplicate, and the first such suggestion wins. For
                    // example, a -50.00 row on the 3rd matches a -50.00 entry at 14:00 on the 3rd.
                    var duplicata = dto.SuggestedMatches.FirstOrDefault(m => m.MovimentacaoValor == t.Valor && m.MovimentacaoData.Date == t.Data.Date);
                    if (duplicata != null)
                    {
                        dto.DuplicateMatchId = duplicata.MovimentacaoId;
                        dto.DuplicateReason = $"Mesma data e valor de '{duplicata.MovimentacaoDesc.Trim()}'";
                    }
                    // A IA só entra quando as regras não acharam candidato.
                    if (dto.SuggestedMatches.Count == 0)
                        dto.AIMatchSuggestion = await _aiMatching.TryAIMatchAsync(dto, usuarioId, import.ContaId);

                    // A row may sit on either side of a pair. Direction is OUT when the row is the
                    // debit side, and the pair account is always taken from the opposite side.
                    var par = pares.FirstOrDefault(p => p.DebitOfxTransactionId == t.OfxTransactionId || p.CreditOfxTransactionId == t.OfxTransactionId);
                    if (par != null)
                    {
                        var ehDebito = par.DebitOfxTransactionId == t.OfxTransactionId;
                        var contaPar = ehDebito ? par.CreditContaId : par.DebitContaId;
                        dto.IsTransferCandidate = true;
                        dto.TransferMatch = new OfxTransferMatchDTO
                        {
                            PairOfxTransactionId = ehDebito ? par.CreditOfxTransactionId : par.DebitOfxTransactionId,
                            PairContaId = contaPar,
                            PairContaNome = nomesContas.TryGetValue(contaPar, out var nome) ? nome?.Trim() ?? "" : "",
                            Amount = par.Amount,
                            PairDate = ehDebito ? par.CreditDate : par.DebitDate,
                            Direction = ehDebito ? "OUT" : "IN",
                            Score = par.Score,
                            Razao = par.Reason
                        };
                    }
                }
                // Rows already settled are returned without suggestions, duplicate hints or
                // transfer data.
                resultado.Transactions.Add(dto);
            }

            return Ok(resultado);
        }

        // POST: api/OFX/FindPendingMatches — lançamentos ainda em aberto da conta na janela de valor e data.
        [HttpPost("FindPendingMatches")]
        public async Task<IActionResult> FindPendingMatches([FromBody] FindPendingMatchesRequest request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Returns open ("A") entries of one account that are not fixed-expense templates and
            // are not linked to a statement row. Values are signed and both bounds are inclusive,
            // so ValorMin -110 and ValorMax -90 finds a -100 debit. Dates are compared as full
            // DateTime values, so a DateMax at midnight leaves out entries later that same day.
            var pendentes = await _context.Movimentacaos.AsNoTracking()
                .Include(m => m.Conta)
                .Include(m => m.Categoria)
                .Where(m => m.UsuarioId == usuarioId && m.ContaId == request.ContaId && !m.IsDeleted
                    && !m.MovimentacaoDespfixa && m.MovimentacaoPosicao == "A" && m.OfxTransactionId == null
                    && m.MovimentacaoValor >= request.ValorMin && m.MovimentacaoValor <= request.ValorMax
                    && m.MovimentacaoData >= request.DateMin && m.MovimentacaoData <= request.DateMax)
                .OrderBy(m => m.MovimentacaoData)
                .ToListAsync();

            // Each result carries the same fixed MatchReason, because these come from a plain
            // range query and not from the rule service.
            return Ok(pendentes.Select(m => new MovimentacaoMatchDTO
            {
                MovimentacaoId = m.MovimentacaoId,
                MovimentacaoData = m.MovimentacaoData,
                MovimentacaoValor = m.MovimentacaoValor,
                MovimentacaoDesc = m.MovimentacaoDesc?.Trim() ?? "",
                ContaDes = m.Conta?.ContaDes?.Trim(),
                CategoriaDes = m.Categoria?.CategoriaDes?.Trim(),
                MatchReason = "Lançamento em aberto"
            }));
        }

        // POST: api/OFX/Reconcile — vincula a linha do extrato a um lançamento existente.
        [HttpPost("Reconcile")]
        public async Task<IActionResult> Reconcile([FromBody] ReconciliationRequestDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Ownership is checked through the row's import, since OfxTransaction is reached via
            // OfxImport.UsuarioId.
            var ofx = await CarregarOfxAsync(usuarioId, request.OfxTransactionId);
            if (ofx == null) return NotFound("Transação OFX não encontrada");
            // A row that was discarded also has Conciliado set, so it is refused here as well.
            if (ofx.Conciliado) return BadRequest("Transação OFX já conciliada");

            // Loaded tracked, because its status, payment date and link are updated below.
            var mov = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                m.UsuarioId == usuarioId && m.MovimentacaoId == request.MovimentacaoId && !m.IsDeleted);
            if (mov == null) return NotFound("Movimentação não encontrada");

            // A fixed-expense template is never linked itself; the link goes to that month's
            // instance, and a new instance is created when the month has none.
            if (mov.MovimentacaoDespfixa)
            {
                // Template de despesa fixa: concilia a instância do mês da transação, criando-a se ainda não existe.
                var inicioMes = new DateTime(ofx.Data.Year, ofx.Data.Month, 1);
                var fimMes = inicioMes.AddMonths(1);
                // An instance is found through MovimentacaoOrigemTemplateId, or, for rows where
                // that is null, through MovimentacaoOrigemId pointing at the template.
                var instancia = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                    m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa &&
                    (m.MovimentacaoOrigemTemplateId == mov.MovimentacaoId ||
                     (m.MovimentacaoOrigemTemplateId == null && m.MovimentacaoOrigemId == mov.MovimentacaoId)) &&
                    m.MovimentacaoData >= inicioMes && m.MovimentacaoData < fimMes);

                if (instancia == null)
                {
                    // Key values are passed in the entity's key order: account id first, then
                    // user.
                    var conta = await _context.Conta.FindAsync(mov.ContaId, usuarioId);
                    // A credit-card account with no closing day defined gets the gate response
                    // before anything is written.
                    if (FaturaRules.EhCartaoCredito(conta) && !FaturaRules.TemFechamentoDefinido(conta!.ContaFechamentofatura))
                        return CartaoFechamentoGate.Exigir(conta);

                    // The instance copies the template's value and classification, is dated on the
                    // statement date, and takes its invoice month from the guard. Its hash uses
                    // the statement date, the absolute statement value, the statement description
                    // and the account.
                    instancia = new Movimentacao
                    {
                        UsuarioId = usuarioId,
                        MovimentacaoId = await ProximoIdAsync(usuarioId),
                        MovimentacaoData = ofx.Data,
                        MovimentacaoDesc = mov.MovimentacaoDesc,
                        MovimentacaoValor = mov.MovimentacaoValor,
                        MovimentacaoValorImport = mov.MovimentacaoValorImport,
                        ContaId = mov.ContaId,
                        MovimentacaoConta = mov.MovimentacaoConta,
                        CategoriaId = mov.CategoriaId,
                        MovimentacaoCategoria = mov.MovimentacaoCategoria,
                        SubcategoriaId = mov.SubcategoriaId,
                        MovimentacaoSubcategoria = mov.MovimentacaoSubcategoria,
                        MovimentacaoTag = mov.MovimentacaoTag,
                        MovimentacaoObs = $"Materializado via OFX — template {mov.MovimentacaoId}",
                        MovimentacaoDescOriginal = ofx.Memo ?? "",
                        MovimentacaoParcTot = 1,
                        MovimentacaoParcatual = 1,
                        MovimentacaoOrigemTemplateId = mov.MovimentacaoId,
                        MovimentacaoFaturaMesano = await _faturaGuard.ResolverParaEscritaAsync(usuarioId, conta!, ofx.Data),
                        MovimentacaoImpId = "OFX",
                        MovimentacaoDataGasto = ofx.Data,
                        MovimentacaoDataOriginal = ofx.Data,
                        TransactionHash = TransactionHashHelper.Generate(ofx.Data, Math.Abs(ofx.Valor), ofx.Descricao ?? "", mov.ContaId ?? 0),
                        SyncId = Guid.NewGuid()
                    };
                    // The new instance is only added here; it is written by the single
                    // SaveChangesAsync below, together with the statement row.
                    _context.Movimentacaos.Add(instancia);
                }
                // From here on, the instance (found or new) is the entry that gets settled and
                // linked.
                mov = instancia;
            }

            // "C" marks the entry settled, and the payment date becomes the statement date.
            mov.MovimentacaoPosicao = "C";
            mov.MovimentacaoConciliada = true;
            mov.MovimentacaoDataPagto = ofx.Data;
            mov.OfxTransactionId = ofx.OfxTransactionId;
            mov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Both sides are linked to each other, and one save writes the entry update, any new
            // instance and the statement row together.
            ofx.Conciliado = true;
            ofx.MovimentacaoId = mov.MovimentacaoId;
            await _context.SaveChangesAsync();

            _logger.LogInformation("[OFX] Transação {OfxId} conciliada com a movimentação {MovId} (usuário {UsuarioId})",
                ofx.OfxTransactionId, mov.MovimentacaoId, usuarioId);
            return Ok(new { success = true, movimentacaoId = mov.MovimentacaoId });
        }

        // POST: api/OFX/QuickReconcile — lança a linha do extrato como movimentação na categoria escolhida.
        [HttpPost("QuickReconcile")]
        public async Task<IActionResult> QuickReconcile([FromBody] QuickReconcileRequest request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var ofx = await CarregarOfxAsync(usuarioId, request.OfxTransactionId);
            if (ofx == null) return NotFound("Transação OFX não encontrada");
            if (ofx.Conciliado) return BadRequest("Transação OFX já conciliada");

            // ofx.OfxImport is available because CarregarOfxAsync includes it; the account is
            // looked up by key as (ContaId, UsuarioId).
            var conta = await _context.Conta.FindAsync(ofx.OfxImport.ContaId, usuarioId);
            if (conta == null) return BadRequest("Conta da importação não encontrada");
            // Same credit-card gate as Reconcile; it runs before any matching or writing.
            if (FaturaRules.EhCartaoCredito(conta) && !FaturaRules.TemFechamentoDefinido(conta.ContaFechamentofatura))
                return CartaoFechamentoGate.Exigir(conta);

            // Smart Match: um lançamento já existente com mesma data e valor é conciliado em vez de duplicado.
            if (!request.ForceCreate)
            {
                // The rule candidates are narrowed to the exact signed value on the same day, then
                // checked in the database for one that is not yet linked to a statement row. If
                // one is found, the request is handed to Reconcile, which repeats its own checks.
                // ForceCreate skips this step.
                var candidatos = _matching.FindMatches(ToDto(ofx), usuarioId, conta.ContaId)
                    .Where(m => m.MovimentacaoValor == ofx.Valor && m.MovimentacaoData.Date == ofx.Data.Date)
                    .Select(m => m.MovimentacaoId).ToList();
                var existente = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                    m.UsuarioId == usuarioId && candidatos.Contains(m.MovimentacaoId) && m.OfxTransactionId == null);
                if (existente != null)
                    return await Reconcile(new ReconciliationRequestDTO { OfxTransactionId = ofx.OfxTransactionId, MovimentacaoId = existente.MovimentacaoId });
            }

            // The category must be the caller's and supplies the sign rule and the stored name.
            var categoria = await _context.Categoria.FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.CategoriaId == request.CategoriaId);
            if (categoria == null) return BadRequest("Categoria não encontrada");
            // When a subcategory id is given but not found, the entry is created without a
            // subcategory instead of failing.
            var subcategoria = request.SubcategoriaId.HasValue
                ? await _context.Subcategoria.FirstOrDefaultAsync(s => s.UsuarioId == usuarioId && s.CategoriaId == request.CategoriaId && s.SubcategoriaId == request.SubcategoriaId)
                : null;

            // The description falls back from the request, to the statement description, to the
            // statement memo.
            var data = request.Data ?? ofx.Data;
            var desc = !string.IsNullOrWhiteSpace(request.Descricao) ? request.Descricao.Trim()
                : !string.IsNullOrWhiteSpace(ofx.Descricao) ? ofx.Descricao.Trim() : (ofx.Memo ?? "").Trim();
            // O tipo da categoria decide o sinal (S/D saída, E/R entrada), como nos demais lançamentos.
            var valor = request.Valor ?? ofx.Valor;
            // Example: a "D" category with a statement value of +80 gives -80; an "E" category
            // with -80 gives +80. Any other type keeps the value as it was given.
            var tipo = categoria.CategoriaTipo?.Trim().ToUpper();
            if (tipo == "S" || tipo == "D") valor = -Math.Abs(valor);
            else if (tipo == "E" || tipo == "R") valor = Math.Abs(valor);
            // A missing value, or any value of 1 or less, means a single entry.
            short parcelas = request.Parcelas is > 1 ? request.Parcelas.Value : (short)1;

            // Novo increments the captured proximoId, so entries get consecutive ids in creation
            // order: the template, then the settled entry, then the instalments. With a current
            // maximum of 41, Fixa and three instalments give ids 42, 43, 44 and 45.
            var proximoId = await ProximoIdAsync(usuarioId);
            Movimentacao Novo(DateTime dia, string descricao) => new Movimentacao
            {
                UsuarioId = usuarioId,
                MovimentacaoId = proximoId++,
                MovimentacaoData = dia,
                MovimentacaoDesc = descricao,
                MovimentacaoValor = valor,
                MovimentacaoValorImport = -valor,
                ContaId = conta.ContaId,
                MovimentacaoConta = conta.ContaDes ?? "",
                CategoriaId = categoria.CategoriaId,
                MovimentacaoCategoria = categoria.CategoriaDes ?? "",
                SubcategoriaId = subcategoria?.SubcategoriaId,
                MovimentacaoSubcategoria = subcategoria?.SubcategoriaDes ?? "",
                MovimentacaoTag = request.Tag ?? "",
                MovimentacaoObs = request.Obs ?? "Importado via OFX",
                MovimentacaoDescOriginal = (ofx.Memo ?? ofx.Descricao ?? "").Trim(),
                MovimentacaoParcTot = parcelas,
                MovimentacaoParcatual = 1,
                MovimentacaoPosicao = "A",
                MovimentacaoImpId = "OFX",
                MovimentacaoDataGasto = dia,
                MovimentacaoDataPagto = new DateTime(1753, 1, 1),
                MovimentacaoDataOriginal = ofx.Data,
                SyncId = Guid.NewGuid(),
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };

            var novos = new List<Movimentacao>();
            Movimentacao? template = null;
            // The template stays open and is not linked to the statement row, so it can keep
            // producing later months.
            if (request.Fixa)
            {
                // Despesa fixa: o template segue para os próximos meses; a instância deste mês é a conciliada.
                template = Novo(data, desc);
                template.MovimentacaoDespfixa = true;
                template.MovimentacaoDataFinalDespFixa = request.DataFinalFixa;
                novos.Add(template);
            }

            // "(1/n)" is appended only when there are instalments. This entry alone is settled and
            // linked to the statement row and to the template, if there is one.
            var lancamento = Novo(data, parcelas > 1 ? $"{desc} (1/{parcelas})" : desc);
            lancamento.MovimentacaoPosicao = "C";
            lancamento.MovimentacaoConciliada = true;
            lancamento.MovimentacaoDataPagto = data;
            lancamento.OfxTransactionId = ofx.OfxTransactionId;
            lancamento.MovimentacaoOrigemTemplateId = template?.MovimentacaoId;
            // The hash uses the statement date and account, but the signed-rule value and the
            // chosen description.
            lancamento.TransactionHash = TransactionHashHelper.Generate(ofx.Data, Math.Abs(valor), desc, conta.ContaId);
            novos.Add(lancamento);

            // Parcelas futuras ficam em aberto, cada uma no seu mês.
            for (short i = 2; i <= parcelas; i++)
            {
                var parcela = Novo(data.AddMonths(i - 1), $"{desc} ({i}/{parcelas})");
                parcela.MovimentacaoParcatual = i;
                parcela.MovimentacaoOrigemId = lancamento.MovimentacaoId;
                parcela.MovimentacaoImpId = "OFX_PARC";
                novos.Add(parcela);
            }

            // Each entry's invoice month is resolved from its own date, so instalments can fall
            // into different invoices.
            foreach (var m in novos)
                m.MovimentacaoFaturaMesano = await _faturaGuard.ResolverParaEscritaAsync(usuarioId, conta, m.MovimentacaoData);
            _context.Movimentacaos.AddRange(novos);

            // The statement row points to the settled entry, never to the template.
            ofx.Conciliado = true;
            ofx.MovimentacaoId = lancamento.MovimentacaoId;
            await _context.SaveChangesAsync();

            // Conta ancorada por um saldo declarado: o ajuste passa a considerar o novo lançamento.
            try
            {
                // Runs after the save so the recalculation sees the new entries; a failure is
                // logged and the request still succeeds.
                await _anchor.ReanchorAsync(usuarioId, conta.ContaId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[OFX] Falha ao reancorar a conta {ContaId} (não-fatal)", conta.ContaId);
            }

            _logger.LogInformation("[OFX] Transação {OfxId} lançada como movimentação {MovId} (usuário {UsuarioId})",
                ofx.OfxTransactionId, lancamento.MovimentacaoId, usuarioId);
            return Ok(new { success = true, movimentacaoId = lancamento.MovimentacaoId });
        }

        // POST: api/OFX/Discard — tira a linha da conciliação sem lançar nada.
        [HttpPost("Discard")]
        public async Task<IActionResult> Discard([FromBody] DiscardRequest request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var ofx = await CarregarOfxAsync(usuarioId, request.OfxTransactionId);
            if (ofx == null) return NotFound("Transação OFX não encontrada");
            if (ofx.Conciliado) return BadRequest("Transação OFX já conciliada");

            // Discarding sets Conciliado without a MovimentacaoId, which is how a discarded row
            // differs from a reconciled one; any later action on it is refused.
            ofx.Conciliado = true;
            ofx.DiscardReason = string.IsNullOrWhiteSpace(request.Reason) ? "Descartada pelo usuário" : request.Reason.Trim();
            await _context.SaveChangesAsync();
            return Ok(new { success = true });
        }

        /// <summary>
        /// Returns a query, not a list, so callers can still filter and order it in the database.
        /// The account name comes from a correlated subquery and both counts come from the import's
        /// rows.
        /// </summary>
        private IQueryable<OfxImportDTO> ImportsDoUsuario(short usuarioId) =>
            _context.OfxImports.AsNoTracking()
                .Where(i => i.UsuarioId == usuarioId)
                .Select(i => new OfxImportDTO
                {
                    OfxImportId = i.OfxImportId,
                    UsuarioId = i.UsuarioId,
                    ContaId = i.ContaId,
                    ContaNome = _context.Conta.Where(c => c.UsuarioId == i.UsuarioId && c.ContaId == i.ContaId)
                        .Select(c => c.ContaDes).FirstOrDefault() ?? "",
                    FileName = i.NomeArquivo ?? "",
                    ImportDate = i.DataImportacao,
                    TotalTransactions = i.Transactions.Count(),
                    ReconciledCount = i.Transactions.Count(t => t.Conciliado)
                });

        /// <summary>
        /// Only the caller's imports are matched. Their statement rows are removed before the
        /// imports, and all of it is written in one save.
        /// </summary>
        private async Task<int> RemoverImportsAsync(short usuarioId, List<int> ofxImportIds)
        {
            var imports = await _context.OfxImports
                .Where(i => i.UsuarioId == usuarioId && ofxImportIds.Contains(i.OfxImportId))
                .ToListAsync();
            if (imports.Count == 0) return 0;

            var ids = imports.Select(i => i.OfxImportId).ToList();
            _context.OfxTransactions.RemoveRange(_context.OfxTransactions.Where(t => ids.Contains(t.OfxImportId)));
            _context.OfxImports.RemoveRange(imports);
            await _context.SaveChangesAsync();
            return imports.Count;
        }

        /// <summary>
        /// Grava a importação com as linhas lidas. Linhas cujo identificador (FITID, ou o hash do
        /// CSV) já veio numa importação anterior da mesma conta não entram de novo.
        /// </summary>
        private async Task<OfxUploadResultDTO> SalvarImportacaoAsync(short usuarioId, Conta conta, string nomeArquivo, List<OfxTransactionDTO> linhas)
        {
            // Rows are skipped when their TransactionId (FITID, or the CSV hash) already exists in
            // an earlier import of the same user and account. For example, 10 parsed rows of which
            // 4 were seen before gives an import of 6 and the message "6 transações importadas; 4
            // já tinham sido importadas antes."
            var ids = linhas.Select(l => l.TransactionId).ToList();
            var jaImportados = (await _context.OfxTransactions.AsNoTracking()
                .Where(t => t.OfxImport.UsuarioId == usuarioId && t.OfxImport.ContaId == conta.ContaId && ids.Contains(t.TransactionId))
                .Select(t => t.TransactionId)
                .ToListAsync()).ToHashSet();
            var novas = linhas.Where(l => !jaImportados.Contains(l.TransactionId)).ToList();

            // The import record is created even when every row was already imported, leaving it
            // with zero rows.
            var import = new OfxImport
            {
                UsuarioId = usuarioId,
                ContaId = conta.ContaId,
                DataImportacao = DateTimeHelper.Now,
                NomeArquivo = nomeArquivo,
                TotalTransacoes = novas.Count,
                TransacoesConciliadas = 0
            };
            foreach (var l in novas)
            {
                import.Transactions.Add(new OfxTransaction
                {
                    TransactionId = l.TransactionId,
                    Data = l.Date,
                    Valor = l.Amount,
                    Descricao = l.Description ?? "",
                    Memo = l.Memo ?? "",
                    Tipo = l.Amount < 0 ? "D" : "C",
                    Conciliado = false
                });
            }
            _context.OfxImports.Add(import);
            // The save assigns OfxImportId and the row ids that the returned DTOs carry.
            await _context.SaveChangesAsync();

            _logger.LogInformation("[OFX] Importação {ImportId}: {Novas} linhas novas, {Repetidas} já importadas (usuário {UsuarioId}, conta {ContaId})",
                import.OfxImportId, novas.Count, linhas.Count - novas.Count, usuarioId, conta.ContaId);

            return new OfxUploadResultDTO
            {
                OfxImportId = import.OfxImportId,
                FileName = nomeArquivo,
                ImportDate = import.DataImportacao,
                TotalTransactions = novas.Count,
                PendingReconciliation = novas.Count,
                Transactions = import.Transactions.OrderBy(t => t.Data).Select(ToDto).ToList(),
                Message = jaImportados.Count > 0
                    ? $"{novas.Count} transações importadas; {linhas.Count - novas.Count} já tinham sido importadas antes."
                    : $"{novas.Count} transações importadas."
            };
        }

        /// <summary>
        /// Returns a tracked row with its import loaded, or null when the row is missing or belongs
        /// to another user's import.
        /// </summary>
        private Task<OfxTransaction?> CarregarOfxAsync(short usuarioId, int ofxTransactionId) =>
            _context.OfxTransactions.Include(t => t.OfxImport)
                .FirstOrDefaultAsync(t => t.OfxTransactionId == ofxTransactionId && t.OfxImport.UsuarioId == usuarioId);

        /// <summary>
        /// The next entry id is the user's current maximum plus 1, or 1 when the user has no
        /// entries.
        /// </summary>
        private async Task<decimal> ProximoIdAsync(short usuarioId) =>
            (await _context.Movimentacaos.Where(m => m.UsuarioId == usuarioId)
                .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0) + 1;

        /// <summary>
        /// Null text columns become "" so clients always receive strings.
        /// </summary>
        private static OfxTransactionDTO ToDto(OfxTransaction t) => new OfxTransactionDTO
        {
            OfxTransactionPk = t.OfxTransactionId,
            TransactionId = t.TransactionId ?? "",
            Date = t.Data,
            Amount = t.Valor,
            Description = t.Descricao ?? "",
            Memo = t.Memo ?? "",
            Type = t.Tipo ?? "",
            IsReconciled = t.Conciliado
        };
    }

    /// <summary>Janela de valor e data em que a Web procura lançamentos em aberto da conta.</summary>
    public class FindPendingMatchesRequest
    {
        public short ContaId { get; set; }
        /// <summary>
        /// Values are signed amounts, compared inclusively against MovimentacaoValor.
        /// </summary>
        public decimal ValorMin { get; set; }
        public decimal ValorMax { get; set; }
        /// <summary>
        /// DateMin and DateMax are inclusive and are compared with the time of day included.
        /// </summary>
        public DateTime DateMin { get; set; }
        public DateTime DateMax { get; set; }
    }

    /// <summary>Extrato colado como texto, enviado pela Web para a IA ler.</summary>
    public class ParseAiTextImportRequest
    {
        public short ContaId { get; set; }
        /// <summary>
        /// Blank or whitespace-only text is rejected before the account is looked up.
        /// </summary>
        public string TextContent { get; set; } = string.Empty;
        public string? LlmModel { get; set; }
    }
}
