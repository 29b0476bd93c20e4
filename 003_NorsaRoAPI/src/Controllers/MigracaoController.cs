/*
 * Runs a per-user import wizard that turns an uploaded spreadsheet or QIF file into a job row. The
 * job's status moves from UPLOADED to MAPPED, then through the review pass, to a commit that can
 * later be undone, and a job can also be discarded. Upload hashes the bytes, reuses any unfinished
 * job with the same user and hash, and stores a suggested plan as JSON in PlanoJson. Each later
 * step deserializes that plan, hands it to a staging, dry-run or commit service, and writes it
 * back. Commit accepts only DRYRUN_OK, UNDONE or FAILED jobs, and every job lookup filters by the
 * caller's UsuarioId claim.
 */
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Migracao;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// Importação de lançamentos a partir de planilhas (.xlsx, .xls, .csv) e arquivos QIF.
    ///
    /// O fluxo é em assistente: upload → analisar → mapear → revisar (dry-run) →
    /// executar → (desfazer).
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class MigracaoController : ControllerBase
    {
        /// <summary>
        /// Database context used by every endpoint here; jobs loaded through CarregarAsync are
        /// tracked, so the field changes made in this controller are persisted by the
        /// SaveChangesAsync calls that follow them.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly ISpreadsheetReader _reader;
        private readonly IQifParser _qif;
        private readonly IPlanoImportacaoAnalyzer _analyzer;
        private readonly IAiPlanoRefiner _refiner;
        private readonly IImportProfileRegistry _perfis;
        private readonly IMigracaoStagingService _staging;
        private readonly IMigracaoDryRunService _dryRun;
        private readonly IMigracaoCommitService _commit;
        private readonly ILogger<MigracaoController> _logger;
        private readonly IAppAuditLogger _audit;

        // Extensões aceitas. O conteúdo também é conferido contra a extensão
        // (FileMagicValidator) para impedir ZIP bomb disfarçada de .xlsx.
        private static readonly string[] ExtensoesAceitas = { ".xlsx", ".xls", ".csv", ".txt", ".qif" };
        /// <summary>
        /// Case-insensitive property matching lets PlanoJson deserialize however its property names
        /// are cased; the same instance serializes plans and warnings, so reading and writing stay
        /// consistent.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        // Acima disto o commit vai para o job em background.
        private const int LimiteCommitSincrono = 8000;
        /// <summary>
        /// Upload ceiling of 15 MiB (15,728,640 bytes), used both as the request size limit on
        /// Upload and as an explicit check on the received file length.
        /// </summary>
        private const long MaxBytes = 15L * 1024 * 1024;

        public MigracaoController(
            AlvaVanContext context,
            ISpreadsheetReader reader,
            IQifParser qif,
            IPlanoImportacaoAnalyzer analyzer,
            IAiPlanoRefiner refiner,
            IImportProfileRegistry perfis,
            IMigracaoStagingService staging,
            IMigracaoDryRunService dryRun,
            IMigracaoCommitService commit,
            ILogger<MigracaoController> logger,
            IAppAuditLogger audit)
        {
            _context = context;
            _reader = reader;
            _qif = qif;
            _analyzer = analyzer;
            _refiner = refiner;
            _perfis = perfis;
            _staging = staging;
            _dryRun = dryRun;
            _commit = commit;
            _logger = logger;
            _audit = audit;
        }

        /// <summary>
        /// Reads the numeric UsuarioId claim. A missing claim, a non-numeric value, or one outside
        /// the short range (for example "40000") yields 0, and every job endpoint treats 0 as
        /// Unauthorized.
        /// </summary>
        private short GetUsuarioId()
        {
            var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            return short.TryParse(claim?.Value, out var id) ? id : (short)0;
        }

        // ============================================================
        // PERFIS
        // ============================================================
        [HttpGet("perfis")]
        public async Task<ActionResult<List<MigracaoPerfilDTO>>> Perfis([FromQuery] bool todos, CancellationToken ct)
        {
            var lista = await _perfis.ListarAsync(ct);
            if (!todos) lista = lista.Where(p => p.Validado).ToList();

            // The registry Id is exposed as PerfilKey, the same key Upload accepts in its form to
            // force a profile.
            return Ok(lista.Select(p => new MigracaoPerfilDTO
            {
                PerfilKey = p.Id,
                Nome = p.Nome,
                Descricao = p.Descricao,
                Icone = p.Icone,
                Ordem = p.Ordem,
                Validado = p.Validado
            }).ToList());
        }
        // ============================================================
        // MODELO DE IMPORTAÇÃO
        // ============================================================
        /// <summary>
        /// Gera uma planilha modelo com poucos exemplos para o usuário
        /// preencher e importar.
        /// </summary>
        [HttpGet("modelo")]
        [AllowAnonymous]
        public IActionResult Modelo()
        {
            // Builds the template workbook entirely in memory from fixed headers and sample rows,
            // reading nothing from the database.
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Lançamentos");

            // The six headers line up with the sample columns by position: header c goes to column
            // c+1, so Data is column 1 and Valor is column 6.
            string[] cabecalhos = new[] { "Data", "Descrição", "Categoria", "Subcategoria", "Conta", "Valor" };
            for (int c = 0; c < cabecalhos.Length; c++)
            {
                var cell = ws.Cell(1, c + 1);
                cell.Value = cabecalhos[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#EDE9FE");
            }

            // Sample dates are relative to the current day (two days ago, yesterday, today), and
            // the amounts follow the sign rule in the note row: negatives for spending, positives
            // for income.
            var hoje = DateTimeHelper.Today;
            var exemplos = new[]
            {
                (Data: hoje.AddDays(-2), Descricao: "Supermercado", Categoria: "Alimentação", Subcategoria: "Mercado", Conta: "Conta Corrente", Valor: -253.40m),
                (Data: hoje.AddDays(-1), Descricao: "Salário", Categoria: "Salário", Subcategoria: "", Conta: "Conta Corrente", Valor: 4500.00m),
                (Data: hoje, Descricao: "Assinatura de streaming", Categoria: "Assinaturas", Subcategoria: "", Conta: "Cartão de Crédito", Valor: -55.90m),
            };

            // Data rows start at row 2, directly under the header row.
            int linha = 2;
            foreach (var e in exemplos)
            {
                ws.Cell(linha, 1).Value = e.Data;
                ws.Cell(linha, 1).Style.DateFormat.Format = "dd/MM/yyyy";
                ws.Cell(linha, 2).Value = e.Descricao;
                ws.Cell(linha, 3).Value = e.Categoria;
                ws.Cell(linha, 4).Value = e.Subcategoria;
                ws.Cell(linha, 5).Value = e.Conta;
                ws.Cell(linha, 6).Value = e.Valor;
                ws.Cell(linha, 6).Style.NumberFormat.Format = "#,##0.00";
                linha++;
            }

            // After the three samples linha is 5, so the note goes in row 6, leaving row 5 blank
            // between the samples and the instructions.
            ws.Cell(linha + 1, 1).Value = "Use valores NEGATIVOS para gastos e POSITIVOS para o que você recebe. Apague estas 3 linhas de exemplo antes de importar.";
            ws.Cell(linha + 1, 1).Style.Font.Italic = true;
            ws.Cell(linha + 1, 1).Style.Font.FontColor = XLColor.FromHtml("#64748B");

            // Widths are fitted only after every cell, including the long note in column A, has
            // been filled; freezing row 1 keeps the headers visible while scrolling.
            ws.Columns(1, 6).AdjustToContents();
            ws.SheetView.FreezeRows(1);

            // SaveAs writes the workbook into the memory stream, and ToArray copies its entire
            // contents into the response before the stream and workbook are disposed.
            using var ms = new MemoryStream();
            wb.SaveAs(ms);
            return File(
                ms.ToArray(),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "modelo-moneygenie.xlsx"
            );
        }

        // ============================================================
        // LISTAR JOBS DO USUÁRIO
        // ============================================================
        [HttpGet]
        public async Task<ActionResult<List<MigracaoJobDTO>>> Listar(CancellationToken ct)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Returns only the caller's 50 most recent jobs, newest first. The projection runs
            // inside the query, so the stored file bytes are not loaded for the list.
            var jobs = await _context.MigracaoImportacoes
                .AsNoTracking()
                .Where(j => j.UsuarioId == usuarioId)
                .OrderByDescending(j => j.CriadoEm)
                .Take(50)
                .Select(j => new MigracaoJobDTO
                {
                    MigracaoImportacaoId = j.MigracaoImportacaoId,
                    UsuarioId = j.UsuarioId,
                    NomeArquivo = j.NomeArquivo,
                    Extensao = j.Extensao,
                    Status = j.Status,
                    PerfilKey = j.PerfilKey,

                    TotalLinhas = j.TotalLinhas,
                    LinhasValidas = j.LinhasValidas,
                    LinhasIgnoradas = j.LinhasIgnoradas,
                    LinhasDuplicadas = j.LinhasDuplicadas,
                    LinhasComErro = j.LinhasComErro,
                    LinhasCommitadas = j.LinhasCommitadas,

                    PeriodoInicio = j.PeriodoInicio,
                    PeriodoFim = j.PeriodoFim,
                    TotalReceitas = j.TotalReceitas,
                    TotalDespesas = j.TotalDespesas,
                    QtdReceitas = j.QtdReceitas,
                    QtdDespesas = j.QtdDespesas,

                    Confianca = j.Confianca,
                    UsouIa = j.UsouIa,
                    CriadoEm = j.CriadoEm,
                    CommitadoEm = j.CommitadoEm,
                    DesfeitoEm = j.DesfeitoEm,
                    ErroMsg = j.ErroMsg
                })
                .ToListAsync(ct);

            return Ok(jobs);
        }

        // ============================================================
        // OBTER JOB
        // ============================================================
        [HttpGet("{id:int}")]
        public async Task<ActionResult<MigracaoJobDTO>> Obter(int id, CancellationToken ct)
        {
            short usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // CarregarAsync matches both id and owner, so the id of a job owned by someone else
            // gives 404, the same as a nonexistent id.
            var job = await CarregarAsync(id, usuarioId, ct);
            if (job == null) return NotFound();
            // ParaDto also attaches the deserialized plan and its warnings to the response.
            return Ok(ParaDto(job));
        }

        /// <summary>
        /// Recebe o arquivo, valida e mapeia na hora um plano de importação.
        /// Não toca o banco-destino — só guarda o arquivo e o plano sugerido em
        /// <see cref="MigracaoImportacao"/>, para a tela de mapeamento.
        /// </summary>
        [HttpPost("upload")]
        [RequestSizeLimit(MaxBytes)]
        public async Task<ActionResult<MigracaoUploadResultDTO>> Upload(
            IFormFile file,
            [FromForm] string? perfilKey,
            CancellationToken ct)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Rejects a missing or zero-length file before anything is read.
            if (file == null || file.Length == 0)
                return BadRequest(new { message = "Nenhum arquivo enviado." });

            // Explicit length check with a readable message, alongside the request size limit
            // declared on the action.
            if (file.Length > MaxBytes)
                return BadRequest(new { message = "O arquivo passa de 15MB. Divida a planilha em partes." });

            // The extension comes from the client's file name, lowercased, so ".XLSX" is accepted
            // as ".xlsx". A name without an extension gives an empty string, which is not in the
            // list.
            var extensao = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (!ExtensoesAceitas.Contains(extensao))
                return BadRequest(new { message = $"Formato não suportado. Use planilha (.xlsx, .xls), .csv ou .qif." });

            // The whole upload is buffered in memory, at most MaxBytes, so the same bytes can be
            // sniffed, hashed, analyzed and stored. Position is rewound after the copy so
            // validation reads from the start.
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            buffer.Position = 0;

            // Content sniffing against the claimed extension; a mismatch is rejected before any
            // parser sees the bytes.
            if (!await FileMagicValidator.ValidateAsync(buffer, extensao))
                return BadRequest(new { message = "O conteúdo do arquivo não corresponde à extensão informada." });

            // For .xlsx only, a structural check with fixed limits also runs on the buffer;
            // failing it gives a generic 400.
            if (extensao == ".xlsx" && !FileMagicValidator.IsSafeOoxml(buffer, 300L * 1024 * 1024, 200, 2000))
                return BadRequest(new { message = "Não conseguimos abrir esta planilha com segurança." });

            // MemoryStream.ToArray copies the full buffer regardless of Position, so whatever the
            // validators did to the stream does not change the bytes kept.
            var conteudo = buffer.ToArray();
            // Lowercase hex SHA-256 of the content (64 characters), stored as ArquivoHash and used
            // in the idempotency key.
            var hash = Convert.ToHexString(SHA256.HashData(conteudo)).ToLowerInvariant();

            // Reenvio seguro: mesmo arquivo + mesmo usuário devolve o job que já
            // existe. Sem isso, uma queda de rede duplica a importação inteira.
            var idem = $"{usuarioId}:{hash}";
            // The key has the form "{usuarioId}:{hash}", so two users uploading the same file get
            // separate jobs, while the same user re-sending it hits this lookup.
            var existente = await _context.MigracaoImportacoes
                .FirstOrDefaultAsync(j => j.IdempotencyKey == idem && j.UsuarioId == usuarioId, ct);
            // An existing job in any status except DONE, including FAILED or UNDONE, is returned
            // as is with Reaproveitado set. The bytes are restored only if they had been cleared,
            // and no new analysis runs. The plan returned is the stored one, which is null if
            // PlanoJson is empty or unreadable.
            if (existente != null && existente.Status != "DONE")
            {
                existente.ArquivoConteudo ??= conteudo;
                existente.AtualizadoEm = DateTime.UtcNow;
                await _context.SaveChangesAsync(ct);
                return Ok(new MigracaoUploadResultDTO
                {
                    MigracaoImportacaoId = existente.MigracaoImportacaoId,
                    Status = existente.Status,
                    NomeArquivo = existente.NomeArquivo,
                    Reaproveitado = true,
                    Plano = Desserializar(existente.PlanoJson)
                });
            }

            // A finished import of the same file returns 409 with that job's id, so the client can
            // point the user to undoing it first.
            if (existente != null && existente.Status == "DONE")
            {
                return Conflict(new
                {
                    message = "Este arquivo já foi importado. Desfaça a importação anterior antes de subir de novo.",
                    migracaoImportacaoId = existente.MigracaoImportacaoId
                });
            }

            PlanoImportacao plano;
            try
            {
                // Any exception from parsing, profile lookup or refinement is logged with the file
                // name and mapped to a generic 400; nothing is saved for a file that fails
                // analysis.
                plano = await AnalisarAsync(conteudo, extensao, perfilKey, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[MIGRACAO] Falha ao analisar {Arquivo}", file.FileName);
                return BadRequest(new { message = "Não conseguimos ler este arquivo. Ele pode estar corrompido ou protegido por senha." });
            }

            // The new job starts as UPLOADED and keeps the raw bytes, the hash, the serialized
            // plan and its warnings. The file name is cut to 255 characters, and the profile key
            // comes from the plan, not from the request.
            var job = new MigracaoImportacao
            {
                UsuarioId = usuarioId,
                NomeArquivo = Cortar(file.FileName, 255),
                Extensao = extensao,
                TamanhoBytes = file.Length,
                PerfilKey = plano.PerfilKey,
                ArquivoConteudo = conteudo,
                ArquivoHash = hash,
                IdempotencyKey = idem,
                Status = "UPLOADED",
                PlanoJson = JsonSerializer.Serialize(plano, JsonOpts),
                Confianca = plano.Confianca,
                UsouIa = plano.RefinadoPorIa,
                AvisosJson = JsonSerializer.Serialize(plano.Avisos, JsonOpts),
                CriadoEm = DateTime.UtcNow,
                AtualizadoEm = DateTime.UtcNow
            };
            // The response reads MigracaoImportacaoId from the entity after this save.
            _context.MigracaoImportacoes.Add(job);
            await _context.SaveChangesAsync(ct);

            return Ok(new MigracaoUploadResultDTO
            {
                MigracaoImportacaoId = job.MigracaoImportacaoId,
                Status = job.Status,
                NomeArquivo = job.NomeArquivo,
                Plano = plano
            });
        }

        /// <summary>Analisa o conteúdo conforme a extensão e devolve o plano sugerido.</summary>
        private async Task<PlanoImportacao> AnalisarAsync(byte[] conteudo, string extensao, string? perfilKey, CancellationToken ct)
        {
            if (extensao == ".qif")
            {
                // QIF content is decoded as UTF-8 text and parsed once; the parser's accounts,
                // categories and transactions feed the plan directly.
                var texto = Encoding.UTF8.GetString(conteudo);
                // Confidence in the plan below is 0.98 when the parser found at least one
                // transaction and 0.2 otherwise, for example for an empty file.
                var resultado = _qif.Parse(texto);

                // QIF não passa pelo analisador de planilhas: já traz contas, categorias
                // e transferências declaradas, então o plano nasce resolvido aqui.
                var plano = new PlanoImportacao
                {
                    Formato = "qif",
                    PerfilKey = "msmoney-qif",
                    Confianca = resultado.Transacoes.Count > 0 ? 0.98m : 0.2m,
                    Resumo = $"Arquivo QIF com {resultado.Contas.Count} conta(s), {resultado.Categorias.Count} categoria(s) e {resultado.Transacoes.Count} lançamento(s)."
                };
                // Parser warnings go first in Avisos, and the plan gets a single sheet entry named
                // QIF, marked for use with the tabular layout.
                plano.Avisos.AddRange(resultado.Avisos);
                plano.Abas.Add(new PlanoAba { Nome = "QIF", Usar = true, Layout = "tabular" });

                // Each declared account section becomes an account to create. Ocorrencias counts
                // the transactions whose Conta equals the section name exactly, with
                // case-sensitive comparison.
                plano.ContasDetectadas = resultado.Contas.Select(c => new PlanoContaDetectada
                {
                    Nome = c.Nome,
                    TipoSugerido = c.ContaTipo,
                    Ocorrencias = resultado.Transacoes.Count(t => t.Conta == c.Nome),
                    Acao = "criar"
                }).ToList();

                // Conta usada pelas transações mas sem seção própria no arquivo
                // também precisa aparecer como candidata a criar.
                void GarantirConta(string? nome)
                {
                    // Blank names are ignored, and a name already listed is skipped using
                    // case-insensitive comparison, so "Corrente" and "corrente" produce a single
                    // entry.
                    if (string.IsNullOrWhiteSpace(nome)) return;
                    if (plano.ContasDetectadas.Any(c => string.Equals(c.Nome, nome, StringComparison.OrdinalIgnoreCase))) return;
                    plano.ContasDetectadas.Add(new PlanoContaDetectada
                    {
                        Nome = nome,
                        Ocorrencias = resultado.Transacoes.Count(t => t.Conta == nome),
                        Acao = "criar"
                    });
                }

                // Every distinct account name used by transactions goes through GarantirConta. The
                // category list built next groups the parser's categories by name, ignoring case.
                // It takes the first non-null subcategory and the first entry's type, and counts
                // transactions by case-insensitive category match.
                foreach (var nome in resultado.Transacoes.Select(t => t.Conta).Distinct())
                    GarantirConta(nome);

                // Categorias e subcategorias virtuais — agrupadas pelo nome inteiro.
                plano.CategoriasDetectadas = resultado.Categorias
                    .GroupBy(c => c.Nome, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new PlanoCategoriaDetectada
                    {
                        Nome = g.Key,
                        Subcategoria = g.FirstOrDefault(x => x.Subcategoria != null)?.Subcategoria,
                        Tipo = g.First().Tipo,
                        Ocorrencias = resultado.Transacoes.Count(t => string.Equals(t.Categoria, g.Key, StringComparison.OrdinalIgnoreCase)),
                        Acao = "criar"
                    })
                    .ToList();

                // Transactions that name a destination account are counted only to add the warning
                // below; when the count is zero no warning is added.
                var comTransferencia = resultado.Transacoes.Count(t => t.ContaTransferencia != null);
                if (comTransferencia > 0)
                    plano.Avisos.Add($"Este arquivo declara {comTransferencia} transferência(s) entre contas. " +
                                     "Vamos importar como transferência — sem contar como receita nem despesa.");

                return plano;
            }

            // Spreadsheet path: the bytes are wrapped in a read-only stream and only a sample of
            // each sheet is read, bounded by the two numeric arguments.
            using var stream = new MemoryStream(conteudo, false);
            var abas = _reader.LerAmostra(stream, extensao, 60, 40);

            // Perfis do catálogo (casamento exato → por assinatura das colunas).
            var cabecalhos = abas.SelectMany(a => a.Linhas.Take(20)).SelectMany(l => l.Celulas.Select(c => c.Texto))
                .Where(t => t.Length > 0).Distinct().Take(200).ToList();
            // Header candidates are the non-empty cell texts from the first 20 sampled rows of
            // every sheet, deduplicated and capped at 200. An explicit perfilKey is looked up
            // first, and only when that returns null does the registry try to detect a profile
            // from the extension and those texts.
            var perfil = await _perfis.ObterAsync(perfilKey, ct)
                         ?? await _perfis.DetectarAsync(extensao, cabecalhos, ct);

            // The format passed to the analyzer is the extension without its dot, e.g. ".xlsx"
            // becomes "xlsx".
            var formato = extensao.TrimStart('.');
            var planoPlanilha = _analyzer.Analisar(abas, formato, perfil);

            // The refiner decides from the analyzer's plan whether a second pass runs; when it
            // does, the refined plan replaces the analyzer's.
            if (_refiner.DeveRefinar(planoPlanilha))
                planoPlanilha = await _refiner.RefinarAsync(planoPlanilha, abas, ct);

            return planoPlanilha;
        }

        // ============================================================
        // ANALISAR ARQUIVO JÁ ENVIADO
        // ============================================================
        [HttpPost("{id:int}/analisar")]
        public async Task<ActionResult<MigracaoJobDTO>> Analisar(int id, CancellationToken ct)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Loads the tracked job, since its plan and status are written back below.
            var job = await CarregarAsync(id, usuarioId, ct, true);
            if (job == null) return NotFound();
            // A completed import cannot be re-staged; the user has to undo it first.
            if (job.Status == "DONE")
                return Conflict(new { message = "Esta importação já foi concluída." });

            // An empty or unreadable stored plan falls back to a blank PlanoImportacao instead of
            // failing the request.
            var plano = Desserializar(job.PlanoJson) ?? new PlanoImportacao();

            // Staging errors raised as InvalidOperationException carry a user-facing message and
            // become 400; other exception types propagate.
            try { await _staging.EstagiarAsync(job, plano, ct); }
            catch (InvalidOperationException ex) { return BadRequest(new { message = ex.Message }); }

            // The plan is serialized after staging, so whatever staging leaves in the plan object
            // is what gets stored, and the job moves to MAPPED.
            job.PlanoJson = JsonSerializer.Serialize(plano, JsonOpts);
            job.Status = "MAPPED";
            job.AtualizadoEm = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);

            return Ok(ParaDto(job));
        }

        // ============================================================
        // ATUALIZAR MAPEAMENTO
        // ============================================================
        /// <summary>
        /// Recebe o plano editado pelo usuário e estagia as linhas de novo com ele.
        /// </summary>
        [HttpPut("{id:int}/plano")]
        public async Task<ActionResult<MigracaoJobDTO>> SalvarPlano(int id, [FromBody] MigracaoSalvarPlanoDTO body, CancellationToken ct)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();
            // A null body or a body without a plan is rejected before any database lookup.
            if (body?.Plano == null) return BadRequest(new { message = "Plano ausente." });

            var job = await CarregarAsync(id, usuarioId, ct, true);
            if (job == null) return NotFound();
            if (job.Status == "DONE")
                return Conflict(new { message = "Esta importação já foi concluída. Desfaça antes de mudar o mapeamento." });

            var plano = body.Plano;
            // The client's edited plan is staged as received; an InvalidOperationException returns
            // 400 before the plan or status fields are changed here.
            try { await _staging.EstagiarAsync(job, plano, ct); }
            catch (InvalidOperationException ex) { return BadRequest(new { message = ex.Message }); }

            job.PlanoJson = JsonSerializer.Serialize(plano, JsonOpts);
            // A plan without PerfilKey keeps the job's current key, while Confianca is always
            // overwritten with the plan's value.
            job.PerfilKey = plano.PerfilKey ?? job.PerfilKey;
            job.Confianca = plano.Confianca;
            job.Status = "MAPPED";
            job.AtualizadoEm = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);

            return Ok(ParaDto(job));
        }

        // ============================================================
        // LISTAR LINHAS (para tela de revisão)
        // ============================================================
        [HttpGet("{id:int}/linhas")]
        public async Task<ActionResult<List<MigracaoLinhaDTO>>> Linhas(
            int id,
            [FromQuery] string? situacao,
            [FromQuery] int skip = 0,
            [FromQuery] int take = 50,
            CancellationToken ct = default)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Ownership is checked first, so an unknown job or one owned by someone else gives 404
            // instead of an empty page.
            var existe = await _context.MigracaoImportacoes
                .AnyAsync(j => j.MigracaoImportacaoId == id && j.UsuarioId == usuarioId, ct);
            if (!existe) return NotFound();

            // Page size is clamped to 1..500: take=0 becomes 1 and take=1000 becomes 500. A
            // negative skip is treated as 0 below.
            take = Math.Clamp(take, 1, 500);

            var query = _context.MigracaoLinhas
                .AsNoTracking()
                .Where(l => l.MigracaoImportacaoId == id && l.UsuarioId == usuarioId);

            // The filter value is upper-cased before comparison, so lowercase input matches
            // situations stored in upper case; a blank value returns lines of every situation.
            if (!string.IsNullOrWhiteSpace(situacao))
                query = query.Where(l => l.Situacao == situacao.ToUpperInvariant());

            // Ordering by line id keeps skip/take pages stable between requests.
            var itens = await query
                .OrderBy(l => l.MigracaoLinhaId)
                .Skip(Math.Max(0, skip))
                .Take(take)
                .Select(l => new MigracaoLinhaDTO
                {
                    MigracaoLinhaId = l.MigracaoLinhaId,
                    AbaOrigem = l.AbaOrigem,
                    LinhaOrigem = l.LinhaOrigem,
                    Data = l.Data,
                    Descricao = l.Descricao,
                    Valor = l.Valor,
                    CategoriaTexto = l.CategoriaTexto,
                    SubcategoriaTexto = l.SubcategoriaTexto,
                    ContaTexto = l.ContaTexto,
                    ContaId = l.ContaId,
                    CategoriaId = l.CategoriaId,
                    SubcategoriaId = l.SubcategoriaId,
                    Situacao = l.Situacao,
                    Motivo = l.Motivo,
                    MovimentacaoIdCriada = l.MovimentacaoIdCriada,
                    TransferenciaGrupo = l.TransferenciaGrupo,
                    TransferenciaPapel = l.TransferenciaPapel,
                    ContaDestinoTexto = l.ContaDestinoTexto,
                    Sintetizada = l.Sintetizada
                })
                .ToListAsync(ct);

            return Ok(itens);
        }

        // ============================================================
        // EXECUTAR DRY-RUN
        // ============================================================
        [HttpPost("{id:int}/dry-run")]
        public async Task<ActionResult<MigracaoDryRunResultDTO>> DryRun(int id, CancellationToken ct)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var job = await CarregarAsync(id, usuarioId, ct);
            if (job == null) return NotFound();

            // Only DONE is rejected, so a job can be reviewed again after remapping, failing or
            // being undone.
            if (job.Status == "DONE")
                return Conflict(new { message = "Esta importação já foi concluída." });

            var plano = Desserializar(job.PlanoJson) ?? new PlanoImportacao();
            // The service receives the job and the plan; the plan is re-serialized afterwards and
            // saved, so changes the service makes to the plan object are stored.
            var resultado = await _dryRun.ExecutarAsync(job, plano, ct);

            job.PlanoJson = JsonSerializer.Serialize(plano, JsonOpts);
            await _context.SaveChangesAsync(ct);

            return Ok(resultado);
        }

        // ============================================================
        // EXECUTAR COMMIT
        // ============================================================
        [HttpPost("{id:int}/commit")]
        public async Task<ActionResult<MigracaoCommitResultDTO>> Commit(int id, CancellationToken ct)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var job = await CarregarAsync(id, usuarioId, ct);
            if (job == null) return NotFound();

            if (job.Status == "DONE")
                return Conflict(new { message = "Esta importação já foi concluída." });

            // Commit requires a reviewed job: DRYRUN_OK, or UNDONE or FAILED for another attempt.
            // Any other status, such as MAPPED, QUEUED or RUNNING, gets 400.
            if (job.Status != "DRYRUN_OK" && job.Status != "UNDONE" && job.Status != "FAILED")
                return BadRequest(new { message = "Revise o resumo antes de importar." });

            var plano = Desserializar(job.PlanoJson) ?? new PlanoImportacao();

            // Arquivo grande: acima do corte, enfileira e devolve 202 na hora — o
            // progresso aparece no endpoint de polling.
            if (job.LinhasValidas > LimiteCommitSincrono)
            {
                // Above 8000 valid lines (8001 or more; exactly 8000 still commits synchronously)
                // the job becomes QUEUED with attempts, error and lease cleared, and 202 is
                // returned with zero entries created.
                job.Status = "QUEUED";
                job.Tentativas = 0;
                job.ErroMsg = null;
                job.LeaseOwner = null;
                job.LeaseUntil = null;
                job.AtualizadoEm = DateTime.UtcNow;
                await _context.SaveChangesAsync(ct);

                return Accepted(new MigracaoCommitResultDTO
                {
                    MigracaoImportacaoId = job.MigracaoImportacaoId,
                    Status = job.Status,
                    MovimentacoesCriadas = 0
                });
            }

            try
            {
                // Before the work starts, the job is marked RUNNING with a 15-minute lease owned
                // by this machine name and saved, so the progress endpoint reports it as in
                // progress during the synchronous commit.
                job.Status = "RUNNING";
                job.LeaseOwner = Environment.MachineName;
                job.LeaseUntil = DateTime.UtcNow.AddMinutes(15);
                await _context.SaveChangesAsync(ct);

                // The commit service receives the tracked job and the stored plan and returns the
                // counts used in the audit entry and the response.
                var resultado = await _commit.CommitarAsync(job, plano, ct);

                // On success the lease and error are cleared and saved; this method does not set a
                // final status itself.
                job.LeaseOwner = null;
                job.LeaseUntil = null;
                job.ErroMsg = null;
                await _context.SaveChangesAsync(ct);

                // The audit entry is written only when auditing is enabled, and its detail records
                // the created counts and the file name.
                if (_audit.IsEnabled)
                {
                    await _audit.LogAsync(new AppAuditEntry
                    {
                        Source = "MIGRACAO",
                        Operation = "COMMIT",
                        Status = "OK",
                        UsuarioId = usuarioId,
                        EntityType = "MigracaoImportacao",
                        EntityId = id,
                        ItemCount = resultado.MovimentacoesCriadas,
                        DetailJson = JsonSerializer.Serialize(new
                        {
                            resultado.MovimentacoesCriadas,
                            resultado.ContasCriadas,
                            resultado.CategoriasCriadas,
                            resultado.SubcategoriasCriadas,
                            job.NomeArquivo
                        })
                    });
                }

                return Ok(resultado);
            }
            catch (IdSpaceExhaustedException ex)
            {
                // Ids esgotados: não é erro genérico, a mensagem vai direto ao usuário.
                await MarcarFalhaAsync(job, ex.Message, ct);
                // The job is marked FAILED and the exception's own message is returned to the user
                // as a 400.
                return BadRequest(new { message = ex.Message });
            }
            catch (Exception ex)
            {
                // Any other failure is logged, recorded on the job as FAILED with one more attempt
                // counted, audited if enabled, and answered with 500. FAILED is one of the
                // statuses Commit accepts, so the user can call it again.
                _logger.LogError(ex, "[MIGRACAO] Commit falhou no job {Job}", id);
                await MarcarFalhaAsync(job, ex.Message, ct);

                if (_audit.IsEnabled)
                {
                    await _audit.LogErrorAsync(
                        "MIGRACAO",
                        "COMMIT",
                        ex,
                        usuarioId: usuarioId,
                        entityType: "MigracaoImportacao",
                        entityId: id);
                }

                return StatusCode(500, new { message = "A importação foi interrompida. O que já entrou está salvo — tente de novo para continuar de onde parou." });
            }
        }

        /// <summary>Progresso do commit em andamento — para a tela mostrar avanço, não spinner infinito.</summary>
        [HttpGet("{id:int}/progresso")]
        public async Task<IActionResult> Progresso(int id, CancellationToken ct)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Reads a projection without tracking, and emAndamento is true for QUEUED or RUNNING.
            // pct divides committed lines by valid plus committed: 1000 committed and 3000 valid
            // give 100*1000/4000 = 25. When both are zero, pct is 0 instead of dividing by zero.
            var job = await _context.MigracaoImportacoes
                .AsNoTracking()
                .Where(j => j.MigracaoImportacaoId == id && j.UsuarioId == usuarioId)
                .Select(j => new
                {
                    j.MigracaoImportacaoId,
                    j.Status,
                    j.LinhasValidas,
                    j.LinhasCommitadas,
                    j.LinhasComErro,
                    j.Tentativas,
                    j.ErroMsg,
                    emAndamento = j.Status == "QUEUED" || j.Status == "RUNNING",
                    pct = j.LinhasValidas + j.LinhasCommitadas == 0
                        ? 0
                        : (int)(100.0 * j.LinhasCommitadas / (double)(j.LinhasValidas + j.LinhasCommitadas)),
                })
                .FirstOrDefaultAsync(ct);

            // An unknown job, or one owned by another user, gives 404.
            return job == null ? NotFound() : Ok(job);
        }

        // ============================================================
        // DESFAZER
        // ============================================================
        [HttpPost("{id:int}/undo")]
        public async Task<ActionResult<MigracaoUndoResultDTO>> Undo(int id, CancellationToken ct)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var job = await CarregarAsync(id, usuarioId, ct);
            if (job == null) return NotFound();

            // No status check is made here; the commit service handles the undo and returns the
            // removed count, and the save after it persists the changes on the tracked job.
            var resultado = await _commit.DesfazerAsync(job, ct);
            await _context.SaveChangesAsync(ct);

            // The undo audit entry records only how many entries were removed.
            if (_audit.IsEnabled)
            {
                await _audit.LogAsync(new AppAuditEntry
                {
                    Source = "MIGRACAO",
                    Operation = "UNDO",
                    Status = "OK",
                    UsuarioId = usuarioId,
                    EntityType = "MigracaoImportacao",
                    EntityId = id,
                    ItemCount = resultado.MovimentacoesRemovidas,
                    DetailJson = JsonSerializer.Serialize(new { resultado.MovimentacoesRemovidas })
                });
            }

            return Ok(resultado);
        }

        // ============================================================
        // DESCARTAR (antes do commit)
        // ============================================================
        [HttpDelete("{id:int}")]
        public async Task<IActionResult> Descartar(int id, CancellationToken ct)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var job = await CarregarAsync(id, usuarioId, ct);
            if (job == null) return NotFound();

            // Only DONE jobs are refused; any other status, including queued or failed jobs, is
            // deleted outright.
            if (job.Status == "DONE")
                return Conflict(new { message = "Esta importação já criou lançamentos. Desfaça primeiro se quiser removê-los." });

            _context.MigracaoImportacoes.Remove(job);
            await _context.SaveChangesAsync(ct);
            return NoContent();
        }

        // ============================================================
        // helpers
        // ============================================================
        private async Task<MigracaoImportacao?> CarregarAsync(
            int id, short usuarioId, CancellationToken ct, bool comConteudo = false)
        {
            // Filters by both id and owner and returns a tracked entity, or null when no job
            // matches both.
            var query = _context.MigracaoImportacoes
                .Where(j => j.MigracaoImportacaoId == id && j.UsuarioId == usuarioId);

            return await query.FirstOrDefaultAsync(ct);
        }

        private async Task MarcarFalhaAsync(MigracaoImportacao job, string erro, CancellationToken ct)
        {
            // Errors while saving the failed state are logged and swallowed, so the caller still
            // returns its original error response.
            try
            {
                job.Status = "FAILED";
                // The message is cut to 2000 characters, and the lease fields are cleared so the
                // job no longer names an owner.
                job.ErroMsg = Cortar(erro, 2000);
                job.LeaseOwner = null;
                job.LeaseUntil = null;
                // Attempts saturate: at 32767, adding one is capped by Math.Min, so the cast back
                // to short never wraps to a negative value.
                job.Tentativas = (short)Math.Min(short.MaxValue, job.Tentativas + 1);
                job.AtualizadoEm = DateTime.UtcNow;
                await _context.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[MIGRACAO] Não foi possível registrar a falha do job {Job}", job.MigracaoImportacaoId);
            }
        }

        private static PlanoImportacao? Desserializar(string? json)
        {
            // Empty or whitespace JSON and malformed JSON both yield null, and callers substitute
            // a blank plan or default values.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonSerializer.Deserialize<PlanoImportacao>(json, JsonOpts); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// PlanoJson is deserialized separately for the transfer pair count, the plan and the
        /// warnings. A missing or unreadable plan gives 0 pairs, a null plan and an empty warning
        /// list.
        /// </summary>
        private static MigracaoJobDTO ParaDto(MigracaoImportacao j) => new()
        {
            MigracaoImportacaoId = j.MigracaoImportacaoId,
            UsuarioId = j.UsuarioId,
            NomeArquivo = j.NomeArquivo,
            Extensao = j.Extensao,
            Status = j.Status,
            PerfilKey = j.PerfilKey,
            TotalLinhas = j.TotalLinhas,
            LinhasValidas = j.LinhasValidas,
            LinhasIgnoradas = j.LinhasIgnoradas,
            LinhasDuplicadas = j.LinhasDuplicadas,
            LinhasComErro = j.LinhasComErro,
            LinhasCommitadas = j.LinhasCommitadas,
            PeriodoInicio = j.PeriodoInicio,
            PeriodoFim = j.PeriodoFim,
            TotalReceitas = j.TotalReceitas,
            TotalDespesas = j.TotalDespesas,
            QtdReceitas = j.QtdReceitas,
            QtdDespesas = j.QtdDespesas,
            Confianca = j.Confianca,
            UsouIa = j.UsouIa,
            CriadoEm = j.CriadoEm,
            CommitadoEm = j.CommitadoEm,
            DesfeitoEm = j.DesfeitoEm,
            ErroMsg = j.ErroMsg,
            TransferenciasDetectadas = Desserializar(j.PlanoJson)?.Transferencias?.ParesDetectados ?? 0,
            Plano = Desserializar(j.PlanoJson),
            Avisos = Desserializar(j.PlanoJson)?.Avisos ?? new List<string>()
        };

        /// <summary>
        /// Null or empty input becomes an empty string, and longer input is truncated: a
        /// 300-character file name keeps its first 255 characters.
        /// </summary>
        private static string Cortar(string? s, int max)
            => string.IsNullOrEmpty(s) ? string.Empty : (s.Length > max ? s[..max] : s);
    }
}
