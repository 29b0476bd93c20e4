using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.SharedAccount;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using ExcelDataReader;
using System.Text;
using CsvHelper;
using System.Globalization;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
#if OUTRO_MODELO // escrito para outro modelo (Carteiras, MovimentacaoDataVencimento, StatusLancamento, ProcessarLinha/DynamicCsvWriter ausentes); fica fora do build
        [HttpPost("exportar")]
        public async Task<IActionResult> Exportar([FromQuery] int ano)
        {
            int usuarioId = GetUsuarioId();

            var movsCompletas = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && m.MovimentacaoDataVencimento.Year == ano)
                .OrderByDescending(m => m.MovimentacaoDataVencimento)
                .ToListAsync();

            // Colunas na ordem exata do JSON
            var colunas = new[]
            {
                "MovimentacaoID", "MovimentacaoTipo", "MovimentacaoValor", "MovimentacaoStatus",
                "MovimentacaoDataPagamento", "MovimentacaoDataVencimento", "MovimentacaoDescricao",
                "MovimentacaoObservacao", "MovimentacaoCategoria", "MovimentacaoSubCategoria",
                "MovimentacaoTags", "MovimentacaoPrioritario", "MovimentacaoOrigemID",
                "MovimentacaoDataCadastro", "MovimentacaoDataUltimaAtualizacao", "CarteiraID",
                "StatusLancamento", "MovimentacaoOrigemTransferencia", "MovimentacaoParcelas",
                "MovimentacaoRepetir", "MovimentacaoFixa", "ModeloDespesaFixaID", "FinalidadeCompraID",
                "MovimentacaoDuplicada", "MovimentacaoReferencia", "MovimentacaoAnexo", "UsuarioId"
            };

            // With no transactions for the year the file still carries the header row, so the
            // client always receives the same column layout.
            if (movsCompletas.Count == 0)
            {
                var emptyBuilder = new StringBuilder();
                emptyBuilder.AppendLine(string.Join(";", colunas));
                return File(Encoding.UTF8.GetBytes(emptyBuilder.ToString()), "text/csv", $"movimentacoes_{ano}.csv");
            }

            // Only wallets referenced by the loaded transactions are fetched, keyed by CarteiraID
            // so each row can look up its name; a wallet missing from the result yields an empty
            // name rather than an error.
            var dictCarteiras = await _context.Carteiras
                .Where(c => movsCompletas.Select(m => m.CarteiraId).Contains(c.CarteiraID))
                .ToDictionaryAsync(c => c.CarteiraID, c => c.CarteiraNome);

            // Each record is keyed by the names in colunas so the dynamic writer can emit the
            // cells in that exact order.
            var records = new List<Dictionary<string, object?>>();

            foreach (var m in movsCompletas)
            {
                // Any StatusLancamento other than 1 is exported as "Pendente", including
                // unexpected values.
                var statusTexto = m.StatusLancamento == 1 ? "Pago" : "Pendente";
                string carteiraNome = dictCarteiras.GetValueOrDefault(m.CarteiraId, string.Empty);

                records.Add(new Dictionary<string, object?>
                {
                    ["MovimentacaoID"] = m.MovimentacaoId,
                    ["MovimentacaoTipo"] = m.MovimentacaoTipo,
                    ["MovimentacaoValor"] = m.MovimentacaoValor,
                    ["MovimentacaoStatus"] = m.StatusLancamento,
                    ["MovimentacaoDataPagamento"] = m.MovimentacaoDataPagamento,
                    ["MovimentacaoDataVencimento"] = m.MovimentacaoDataVencimento,
                    ["MovimentacaoDescricao"] = m.MovimentacaoDescricao,
                    ["MovimentacaoObservacao"] = m.MovimentacaoObservacao,
                    ["MovimentacaoCategoria"] = m.MovimentacaoCategoria,
                    ["MovimentacaoSubCategoria"] = m.MovimentacaoSubCategoria,
                    ["MovimentacaoTags"] = m.MovimentacaoTags,
                    ["MovimentacaoPrioritario"] = m.MovimentacaoPrioritario,
                    ["MovimentacaoOrigemID"] = m.MovimentacaoOrigemUuid.ToString("N"),
                    ["MovimentacaoDataCadastro"] = m.MovimentacaoDataCadastro,
                    ["MovimentacaoDataUltimaAtualizacao"] = m.MovimentacaoDataUltimaAtualizacao,
                    ["CarteiraID"] = carteiraNome, // Vai imprimir o nome aqui no CSV
                    ["StatusLancamento"] = statusTexto,
                    ["MovimentacaoOrigemTransferencia"] = m.MovimentacaoOrigemUuid == Guid.Empty ? null : m.MovimentacaoOrigemUuid.ToString(),
                    ["MovimentacaoParcelas"] = m.MovimentacaoParcelas,
                    ["MovimentacaoRepetir"] = m.MovimentacaoRepetir,
                    ["MovimentacaoFixa"] = m.MovimentacaoFixa,
                    ["ModeloDespesaFixaID"] = m.ModeloDespesaFixaId,
                    ["FinalidadeCompraID"] = m.FinalidadeCompraId,
                    ["MovimentacaoDuplicada"] = m.MovimentacaoDuplicada,
                    ["MovimentacaoReferencia"] = m.MovimentacaoReferencia,
                    ["MovimentacaoAnexo"] = m.MovimentacaoAnexo,
                    ["UsuarioId"] = m.UsuarioId
                });
            }

            using var csvMemoryStream = new MemoryStream();

            // UTF8Encoding(false) writes no byte order mark, so the first header cell is exactly
            // "MovimentacaoID".
            using var writer = new System.IO.StreamWriter(csvMemoryStream, new System.Text.UTF8Encoding(false));
            var csvConfig = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
            {
                Delimiter = ";",          // Delimitador real
                Quote = '"',              // Aspas reais
                Escape = '"',             // Escape das aspas
                NewLine = "\r\n"          // Quebra de linha real
            };

            using var csvWriter = new CsvHelper.CsvWriter(writer, csvConfig);

            // Usa a injeção de chaves do DynamicCsvWriter para gerar um CSV plano perfeito
            csvWriter.WriteRecords(new DynamicCsvWriter(records, colunas));

            // Both writers buffer; flushing the CSV writer and then the StreamWriter is required
            // before ToArray, otherwise the tail of the file would be missing from the returned
            // bytes.
            csvWriter.Flush();
            writer.Flush();
            // ToArray copies the buffer, so the bytes stay valid after the using blocks dispose
            // the stream at the end of the method.
            var fileBytes = csvMemoryStream.ToArray();
            return File(fileBytes, "text/csv", $"movimentacoes_{ano}.csv");
        }

        [HttpPost("importar")]
        public async Task<ActionResult<IEnumerable<FixedExpenseTemplateDTO>>> ImportFile(IFormFile file, [FromQuery] int ano)
        {
            _logger.LogInformation("Iniciando importacao. Arquivo: {Arquivo} | Ano: {Ano}", file?.FileName, ano);

            if (file == null || file.Length == 0)
                return BadRequest("Nenhum arquivo enviado ou arquivo vazio.");

            int usuarioId = GetUsuarioId();
            // The configured limit falls back to 20 MB when absent and is clamped to at least 1
            // MB, so zero or negative settings never block every upload. Example: 20 gives 20 *
            // 1024 * 1024 = 20,971,520 bytes.
            int maxArquivoMb = Math.Max(1, _configuration.GetValue<int?>("PortalImportacao:MaxArquivoMb") ?? 20);
            // The long literals force 64-bit multiplication so large configured values do not
            // overflow int.
            long maxArquivoBytes = maxArquivoMb * 1024L * 1024L;

            if (file.Length > maxArquivoBytes)
                return BadRequest($"Arquivo excede o limite de {maxArquivoMb} MB.");

            // The import is refused when the user has no permitted account at all, before any file
            // content is read.
            var permitidas = await SharedAccountAccessService.ObterUsuariosPermitidosAsync(_context, usuarioId);
            if (!permitidas.Any())
                return BadRequest("Você não tem acesso a nenhuma conta para importar movimentações.");

            var movimentacoes = new List<Movimentacao>();
            var logErros = new List<string>();
            int recusadasSemContaOrigem = 0;

            // The format is chosen only by the file name extension; ".xls" is also accepted by the
            // Excel branch.
            if (file.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                using var stream = file.OpenReadStream();
                using var reader = new StreamReader(stream);
                string? linha;
                int contadorLinha = 0;
                bool primeiraLinha = true;

                while ((linha = await reader.ReadLineAsync()) != null)
                {
                    // The first CSV line is the header and is skipped; contadorLinha therefore
                    // counts data lines starting at 1.
                    if (primeiraLinha) { primeiraLinha = false; continue; }
                    contadorLinha++;

                    var (mov, erro) = ProcessarLinha(linha, contadorLinha);
                    if (mov != null) movimentacoes.Add(mov);
                    else if (!string.IsNullOrWhiteSpace(erro)) logErros.Add(erro);
                }
            }
            else if (file.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || file.FileName.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
            {
                using var stream = file.OpenReadStream();
                using var reader = ExcelReaderFactory.CreateReader(stream);

                int contadorLinha = 0;

                // Loop para ler linha a linha do Excel
                while (reader.Read())
                {
                    // Excel rows are counted including the header, so the first data row is passed
                    // to ProcessarLinha as 2, unlike the CSV branch where it is 1.
                    contadorLinha++;

                    // A primeira linha lida é o cabeçalho
                    if (contadorLinha == 1) continue;

                    // Monta o array de strings emulando os valores brutos da célula (GetValue)
                    var valoresLinha = new string[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var valor = reader.GetValue(i);
                        // Date cells are reduced to yyyy-MM-dd and other cells are trimmed, so
                        // each row can be joined with ";" and parsed by the same ProcessarLinha as
                        // a CSV line. A cell value containing ";" would shift the following
                        // columns.
                        valoresLinha[i] = valor is DateTime dt
                            ? dt.Date.ToString("yyyy-MM-dd")
                            : (valor?.ToString() ?? string.Empty).Trim();
                    }

                    var linhaCsv = string.Join(";", valoresLinha);
                    var (mov, erro) = ProcessarLinha(linhaCsv, contadorLinha);

                    if (mov != null) movimentacoes.Add(mov);
                    else if (!string.IsNullOrWhiteSpace(erro)) logErros.Add(erro);
                }
            }
            else
            {
                return BadRequest("Apenas arquivos .csv e .xlsx são suportados.");
            }

            // Validações
            if (movimentacoes.Count == 0 && logErros.Count > 0)
                return Ok(new { sucesso = false, mensagem = "Nenhum registro válido encontrado.", detalhes = logErros });

            // Escrita no Banco de Dados (Batch Insert do EF Core)
            _context.Movimentacaos.AddRange(movimentacoes);
            // All parsed rows are saved in one SaveChangesAsync call. When every line failed the
            // method returned earlier; when the file had no data lines at all, nothing is added
            // and the call saves nothing.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Importacao concluida. Inseridos: {Total} | Anos detectados: {AnosDetectados}",
                movimentacoes.Count,
                string.Join(",", movimentacoes.Select(m => m.MovimentacaoDataVencimento.Year).Distinct().OrderBy(x => x)));

            // The returned years come from the due dates of the inserted rows, not from the ano
            // query parameter.
            return Ok(new
            {
                sucesso = true,
                inseridos = movimentacoes.Count,
                recusadasContaNaoVinculada = 0,
                recusadasSemContaOrigem = recusadasSemContaOrigem,
                anos = movimentacoes.Select(m => m.MovimentacaoDataVencimento.Year).Distinct().OrderBy(x => x).ToList(),
                erros = logErros
            });
        }
#endif

        [HttpGet("{id}/anexo")]
        public async Task<IActionResult> ObterAnexo(decimal id)
        {
            // The lookup is restricted to the caller's own transactions, so an id belonging to
            // another user returns NotFound.
            int usuarioId = GetUsuarioId();

            // 1. Busca a movimentação para pegar o caminho do arquivo
            var movimentacao = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                m.MovimentacaoId == id &&
                m.UsuarioId == usuarioId &&
                m.MovimentacaoAnexo != null && // Apenas se tiver anexo
                m.MovimentacaoAnexo.Trim().Length > 0);

            if (movimentacao == null) return NotFound();
            // The query already required a non-blank attachment; the value is trimmed again here
            // so the object name sent to MinIO has no surrounding spaces.
            var objectName = movimentacao.MovimentacaoAnexo.Trim();

            if (string.IsNullOrEmpty(objectName))
                return NotFound();

            try
            {
                //    Pega o arquivo e o tipo de conteúdo
                var (stream, contentType) = await _minioStorage.GetFileStreamAsync(objectName);

                // The stream is handed to File, which disposes it after the response is written.
                return File(stream, contentType);
            }
            catch (Exception)
            {
                _logger.LogError("Erro ao ler anexo do Minio.");
                return NotFound("Arquivo não encontrado no storage.");
            }
        }
    }
}
