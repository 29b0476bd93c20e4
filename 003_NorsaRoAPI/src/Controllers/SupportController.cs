/*
 * Exposes authenticated support endpoints and the JSON date converters that sit alongside them. A
 * signed-in user either sends feedback, which is HTML-encoded and emailed to admins, or uploads a
 * database file. An upload is written to attachment storage under a per-user key and then recorded
 * as a SupportDatabaseFile row. Admin and support roles later list those rows and use each row's
 * FileId to download the stored file, with zips unpacked, or to run DatabaseComparisonService
 * against a temporary copy. The two converters map ISO strings and several numeric timestamp
 * scales to DateTime.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using System.IO.Compression;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// The class-level Authorize means every action needs an authenticated caller, and the
    /// role-restricted actions below add an Admin or Suporte role check on top. The route resolves
    /// to api/Support.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class SupportController : ControllerBase
    {
        private readonly AlvaVanContext _context;
        /// <summary>
        /// Provides both the upload used by UploadDatabase and the stream retrieval used by
        /// DownloadDatabase and CompareDatabase, keyed by the same object key stored in FilePath.
        /// </summary>
        private readonly IAttachmentStorage _minioStorage;
        private readonly DatabaseComparisonService _comparisonService;
        private readonly ILogger<SupportController> _logger;

        public SupportController(
            AlvaVanContext context,
            IAttachmentStorage minioStorage,
            DatabaseComparisonService comparisonService,
            ILogger<SupportController> logger)
        {
            _context = context;
            _minioStorage = minioStorage;
            _comparisonService = comparisonService;
            _logger = logger;
        }

        /// <summary>
        /// A missing claim, a non-numeric value, or a number outside the short range all become 0.
        /// For example, a claim of 70000 fails TryParse and yields 0. Callers treat 0 as
        /// unauthenticated and return 401.
        /// </summary>
        private short GetUsuarioId()
        {
            var claimId = User.FindFirst("UsuarioId");
            return short.TryParse(claimId?.Value, out short id) ? id : (short)0;
        }

        /// <summary>
        /// Both properties are nullable because the body may omit them. SubmitFeedback supplies the
        /// defaults and enforces the length limits.
        /// </summary>
        public class FeedbackRequest
        {
            public string? Type { get; set; }
            public string? Message { get; set; }
        }

        [HttpPost("feedback")]
        public async Task<IActionResult> SubmitFeedback([FromBody] FeedbackRequest request, [FromServices] IEmailService emailService)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            if (request == null || string.IsNullOrWhiteSpace(request.Message))
                return BadRequest(new { success = false, message = "Mensagem é obrigatória." });

            // The user row supplies the name, email and phone for the email body. A valid claim
            // whose user no longer exists yields 404.
            var usuario = await _context.Usuarios.FindAsync(usuarioId);
            if (usuario == null) return NotFound();

            // A blank or missing type becomes "Outro". A type of 45 characters keeps its first 40
            // after trimming.
            var tipo = string.IsNullOrWhiteSpace(request.Type) ? "Outro" : request.Type.Trim();
            if (tipo.Length > 40) tipo = tipo.Substring(0, 40);

            var message = request.Message.Trim();
            if (message.Length > 5000) message = message.Substring(0, 5000);

            // Empty name parts are dropped before joining so no stray spaces remain. If both parts
            // are blank the fallback label uses the numeric ID, for example "Usuário 12".
            var usuarioNome = string.Join(' ', new[] { usuario.UsuarioNome, usuario.UsuarioSobrenome }
                .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
            if (string.IsNullOrWhiteSpace(usuarioNome))
                usuarioNome = $"Usuário {usuarioId}";

            // Matching is case-sensitive. "bug" maps to "Reportar Bug", but "Bug" falls to the
            // default arm and is shown as typed. The default "Outro" also passes through unchanged
            // via that arm.
            var tipoTexto = tipo switch
            {
                "sugestao" => "Sugestão de Melhoria",
                "bug" => "Reportar Bug",
                "elogio" => "Elogio",
                "outro" => "Outro",
                _ => tipo
            };

            // Encoding runs before the newline replacement so that the inserted br tags stay real
            // markup while any markup typed by the user is escaped. With CRLF input, only the LF
            // is replaced.
            var mensagemHtml = EncodeHtml(message).Replace("\n", "<br>");
            var subject = $"[MoneyGenie] Feedback — {tipoTexto}";
            var body = $@"
                <p><strong>Tipo:</strong> {EncodeHtml(tipoTexto)}</p>
                <p><strong>Usuário:</strong> {EncodeHtml(usuarioNome)} &lt;{EncodeHtml(usuario.UsuarioEmail ?? string.Empty)}&gt; (ID {usuarioId})</p>
                <p><strong>Celular:</strong> {EncodeHtml(usuario.UsuarioCelular ?? "—")}</p>
                <p><strong>Recebido em:</strong> {DateTime.Now:dd/MM/yyyy HH:mm}</p>
                <hr>
                <p><strong>Mensagem:</strong></p>
                <div style='background:#f8f9fa; padding:1rem; border-left:4px solid #667eea; border-radius:6px;'>{mensagemHtml}</div>";

            // Any exception from the email service is logged and turned into a 500 with a generic
            // message. The user-supplied text is not echoed back in the response.
            try
            {
                await emailService.SendToAdminsAsync(subject, body);
                _logger.LogInformation("Feedback enviado pelo usuário {UsuarioId} tipo {Tipo}", usuarioId, tipoTexto);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Falha ao enviar feedback do usuário {UsuarioId}", usuarioId);
                return StatusCode(500, new { success = false, message = "Não foi possível enviar o feedback no momento." });
            }
        }

        [HttpPost("upload-db")]
        public async Task<IActionResult> UploadDatabase(IFormFile file)
        {
            try
            {
                var usuarioId = GetUsuarioId();
                if (usuarioId == 0)
                {
                    return Unauthorized();
                }

                // A missing form field and a zero-byte file are both rejected before any storage
                // work happens.
                if (file == null || file.Length == 0)
                    return BadRequest("Arquivo inválido.");

                // Validate extension
                var ext = Path.GetExtension(file.FileName).ToLower();
                // The extension is lowercased first, so ".ZIP" passes. A name with no extension
                // yields an empty string and is rejected.
                if (ext != ".zip" && ext != ".db" && ext != ".sqlite")
                    return BadRequest("Formato de arquivo não suportado. Envie um arquivo .zip contendo o banco de dados.");

                // Generate a unique name for the file: userId_timestamp_filename
                var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                // Path.GetFileName drops any directory part sent by the client. For user 7
                // uploading "backup.zip", the key becomes
                // support/7/7_<yyyyMMdd_HHmmss>_backup.zip, so two uploads from the same user only
                // share a key within the same second.
                var originalFileName = Path.GetFileName(file.FileName);
                var finalFileName = $"{usuarioId}_{timestamp}_{originalFileName}";
                var objectKey = $"support/{usuarioId}/{finalFileName}";

                // Upload to MinIO
                using (var stream = file.OpenReadStream())
                {
                    // The storage write happens before the database insert. If SaveChangesAsync
                    // throws, the response is a 500 even though the object was already written
                    // under objectKey.
                    var url = await _minioStorage.UploadSupportFileAsync(objectKey, stream, file.ContentType ?? "application/octet-stream");
                    _logger.LogInformation("Support file uploaded to MinIO: {ObjectKey}", objectKey);

                    // Record in database
                    var dbFile = new SupportDatabaseFile
                    {
                        FileId = Guid.NewGuid().ToString(),
                        UserId = usuarioId,
                        FileName = finalFileName,
                        FilePath = objectKey,
                        FileSizeBytes = file.Length,
                        UploadedAt = DateTime.UtcNow.AddHours(-3) // BR time
                    };

                    // The returned fileId is a fresh GUID string rather than the database key. The
                    // download and compare endpoints look rows up by this value.
                    _context.SupportDatabaseFiles.Add(dbFile);
                    await _context.SaveChangesAsync();

                    return Ok(new {
                        success = true,
                        message = "Upload realizado com sucesso",
                        fileId = dbFile.FileId,
                        fileName = finalFileName
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao processar upload de suporte");
                // All failures in the try block end here, including storage and database errors.
                // The exception message is appended to the response text.
                return StatusCode(500, new { success = false, message = "Erro interno ao processar upload: " + ex.Message });
            }
        }

        // Admin/Support only: List uploaded database files for analysis
        [HttpGet("list-uploads")]
        [Authorize(Roles = "Admin,Suporte")]
        public IActionResult ListUploads()
        {
            // Returns at most the 50 newest rows by UploadedAt. The projection is translated by
            // the query provider, and rows whose Usuario is null report "Desconhecido".
            var uploads = _context.SupportDatabaseFiles
                .OrderByDescending(f => f.UploadedAt)
                .Take(50)
                .Select(f => new {
                    f.Id,
                    f.FileId,
                    f.UserId,
                    UserName = f.Usuario != null ? f.Usuario.UsuarioNome : "Desconhecido",
                    f.FileName,
                    f.FileSizeBytes,
                    f.UploadedAt
                })
                .ToList();

            return Ok(uploads);
        }

        // Admin/Support only: Download the uploaded file
        [HttpGet("download/{fileId}")]
        [Authorize(Roles = "Admin,Suporte")]
        public async Task<IActionResult> DownloadDatabase(string fileId)
        {
            // Lookup is by the GUID string handed out by UploadDatabase. An unknown value returns
            // 404 before storage is touched.
            var fileRecord = _context.SupportDatabaseFiles.FirstOrDefault(f => f.FileId == fileId);
            if (fileRecord == null)
                return NotFound("Arquivo não encontrado no registro.");

            try
            {
                var (stream, url) = await _minioStorage.GetSupportFileStreamAsync(fileRecord.FilePath);
                
                // The buffer is not disposed here because it is handed to File as the response
                // body.
                var resultStream = new MemoryStream();
                
                // Se for um arquivo ZIP, extraímos o banco de dados (apenas o arquivo principal .db/.sqlite)
                if (fileRecord.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using (stream)
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        // An archive with no entries is rejected, and the using blocks still
                        // dispose the archive and the storage stream.
                        if (archive.Entries.Count == 0)
                            return BadRequest("O arquivo ZIP está vazio.");

                        // Encontra a entrada que é o banco de dados (ignorando arquivos auxiliares do SQLite como -wal e -shm)
                        var dbEntry = archive.Entries
                            .FirstOrDefault(e => !e.Name.EndsWith("-wal", StringComparison.OrdinalIgnoreCase) && 
                                                 !e.Name.EndsWith("-shm", StringComparison.OrdinalIgnoreCase) &&
                                                (e.Name.Contains("norsaro_db") || 
                                                 e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) || 
                                                 e.Name.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase)));

                        // The entry is chosen in archive order as the first one that is not a -wal
                        // or -shm file and that either contains "norsaro_db" or ends in .db or
                        // .sqlite. If nothing qualifies, the response is 400.
                        if (dbEntry == null)
                            return BadRequest("Arquivo de banco de dados não encontrado no ZIP.");

                        using (var entryStream = dbEntry.Open())
                        {
                            await entryStream.CopyToAsync(resultStream);
                        }
                    }
                }
                else
                {
                    // Non-zip uploads (.db or .sqlite) are copied to the buffer byte for byte.
                    using (stream)
                    {
                        await stream.CopyToAsync(resultStream);
                    }
                }

                // The copy left the position at the end. Without this rewind, the response body
                // would be empty.
                resultStream.Position = 0;
                
                // Determina o nome base do arquivo para download (ex: arquivo.db)
                var downloadFileName = Path.GetFileNameWithoutExtension(fileRecord.FileName);
                
                // Adiciona extensão .sqlite se ela não estiver já no arquivo
                if (!downloadFileName.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase) && 
                    !downloadFileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                {
                    // The stored name's own extension is stripped first. "…_backup.zip" becomes
                    // "…_backup.sqlite", and "…_data.db" becomes "…_data" and then
                    // "…_data.sqlite". The ".db" is kept only when it sits inside the name, as in
                    // "…_x.db.zip", which becomes "…_x.db".
                    downloadFileName += ".sqlite";
                }
                return File(resultStream, "application/x-sqlite3", downloadFileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao baixar arquivo de suporte: {FileId}", fileId);
                return StatusCode(500, "Erro ao processar arquivo: " + ex.Message);
            }
        }

        // Admin/Support only: Run analysis comparison on uploaded database file
        [HttpGet("compare-db/{fileId}")]
        [Authorize(Roles = "Admin,Suporte")]
        public async Task<IActionResult> CompareDatabase(string fileId)
        {
            // Uses the same FileId lookup as the download action. The stored bytes are handed on
            // without unpacking, so a zip upload reaches the comparison service as a zip file.
            var fileRecord = _context.SupportDatabaseFiles.FirstOrDefault(f => f.FileId == fileId);
            if (fileRecord == null)
                return NotFound("Arquivo não encontrado no registro.");

            // Declared outside the try so the finally block can delete whatever file was created,
            // even when the copy or the comparison throws.
            string? tempFilePath = null;
            try
            {
                // Download to temp file for SQLite analysis
                var (stream, url) = await _minioStorage.GetSupportFileStreamAsync(fileRecord.FilePath);
                
                // Create a unique temporary path
                tempFilePath = Path.Combine(Path.GetTempPath(), $"mz_support_{Guid.NewGuid():N}_{fileRecord.FileName}");
                
                // Both streams are disposed before CompareAsync runs, so the temporary file is
                // fully flushed and closed by the time the comparison opens it.
                using (stream)
                await using (var fileStream = new FileStream(tempFilePath, FileMode.Create))
                {
                    await stream.CopyToAsync(fileStream);
                }
                
                _logger.LogInformation("Support file downloaded to temp: {TempPath} for comparison", tempFilePath);

                // The uploader's UserId from the record is passed along, not the ID of the admin
                // making the request.
                var report = await _comparisonService.CompareAsync(tempFilePath, fileRecord.UserId);
                return Ok(report);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao comparar banco de suporte: {FileId}", fileId);
                return StatusCode(500, new { message = "Erro ao comparar banco: " + ex.Message, stackTrace = ex.StackTrace });
            }
            finally
            {
                // Delete temp file
                if (tempFilePath != null && System.IO.File.Exists(tempFilePath))
                {
                    // Deletion errors are swallowed so they cannot replace the report or error
                    // response already chosen.
                    try { System.IO.File.Delete(tempFilePath); } catch { }
                }
            }
        }

        /// <summary>
        /// Null becomes an empty string, so the email template can pass nullable user fields
        /// directly.
        /// </summary>
        internal static string EncodeHtml(string? s)
        {
            return System.Net.WebUtility.HtmlEncode(s ?? string.Empty);
        }
    }
    /// <summary>
    /// JsonConverter flexível para DateTime que aceita tanto formato ISO 8601 (string) 
    /// quanto o formato Apple Core Data (double - segundos desde 2001-01-01).
    /// </summary>
    public class FlexibleDateTimeConverter : System.Text.Json.Serialization.JsonConverter<DateTime>
    {
        // Apple Core Data epoch: 978307200 segundos entre os epochs ocidentais
        private const long AppleEpochOffset = 978307200L;

        /// <summary>
        /// A string that DateTime.TryParse rejects, and any token that is neither a string nor a
        /// number, yields DateTime.MinValue instead of throwing.
        /// </summary>
        public override DateTime Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.String)
            {
                var str = reader.GetString();
                // TryParse uses the current culture, so day/month order in non-ISO strings depends
                // on the server's culture settings.
                if (DateTime.TryParse(str, out var dt))
                    return dt;
                return DateTime.MinValue;
            }
            
            if (reader.TokenType == System.Text.Json.JsonTokenType.Number)
            {
                // Tenta Int64 primeiro (timestamp Unix/Apple exato)
                if (reader.TryGetInt64(out var numLong))
                {
                    // Integers above 100,000,000,000 are read as Unix milliseconds and those above
                    // 1,000,000,000 as Unix seconds. Example: 1700000000000 is taken as
                    // milliseconds, 1700000000 as seconds. Positive integers at or below
                    // 1,000,000,000 are read as Apple Core Data seconds. 0 and negatives map to
                    // DateTime.MinValue.
                    if (numLong > 100_000_000_000L) return DateTimeOffset.FromUnixTimeMilliseconds(numLong).DateTime;
                    // Values produced through DateTimeOffset come back as its DateTime property,
                    // which carries the UTC clock time with an Unspecified kind.
                    if (numLong > 1_000_000_000L) return DateTimeOffset.FromUnixTimeSeconds(numLong).DateTime;
                    if (numLong > 0) return DateTimeOffset.FromUnixTimeSeconds(numLong + AppleEpochOffset).DateTime;
                    return DateTime.MinValue; // Ignora timestamps inválidos/sem sentido
                }
                
                // Fallback para double (caso venha como número flutuante)
                var num = reader.GetDouble();
                var unixSeconds = (long)num + AppleEpochOffset;
                return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).DateTime;
            }
            
            return DateTime.MinValue;
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTime value, System.Text.Json.JsonSerializerOptions options)
        {
            // The fixed pattern writes no offset and no fractional seconds, so reading the value
            // back through Read loses milliseconds.
            writer.WriteStringValue(value.ToString("yyyy-MM-ddTHH:mm:ss"));
        }
    }

    /// <summary>
    /// JsonConverter flexível para DateTime? (nullable) que aceita ISO 8601, Apple Core Data, e null.
    /// </summary>
    public class FlexibleNullableDateTimeConverter : System.Text.Json.Serialization.JsonConverter<DateTime?>
    {
        private const long AppleEpochOffset = 978307200L;

        public override DateTime? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            // An explicit JSON null maps to null, where the non-nullable converter has no such
            // case.
            if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
                return null;

            if (reader.TokenType == System.Text.Json.JsonTokenType.String)
            {
                var str = reader.GetString();
                // Empty strings and unparseable strings both become null, in place of the MinValue
                // that the non-nullable converter returns.
                if (string.IsNullOrEmpty(str)) return null;
                if (DateTime.TryParse(str, out var dt))
                    return dt;
                return null;
            }
            
            if (reader.TokenType == System.Text.Json.JsonTokenType.Number)
            {
                if (reader.TryGetInt64(out var numLong))
                {
                    // Zero is treated as "no date" here, unlike the non-nullable converter, which
                    // returns MinValue. Other integer values from 1 to 1,000,000,000 are read as
                    // Apple Core Data seconds; negatives also become null.
                    if (numLong == 0) return null;
                    if (numLong > 100_000_000_000L) return DateTimeOffset.FromUnixTimeMilliseconds(numLong).DateTime;
                    if (numLong > 1_000_000_000L) return DateTimeOffset.FromUnixTimeSeconds(numLong).DateTime;
                    if (numLong > 0) return DateTimeOffset.FromUnixTimeSeconds(numLong + AppleEpochOffset).DateTime;
                    return null; // Ignora timestamps inválidos/sem sentido
                }
                
                var num = reader.GetDouble();
                // Only an exact 0.0 is caught here. A fraction like 0.4 truncates to 0 and, after
                // the offset, becomes the Apple epoch itself.
                if (num == 0) return null;
                var unixSeconds = (long)num + AppleEpochOffset;
                return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).DateTime;
            }
            
            return null;
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTime? value, System.Text.Json.JsonSerializerOptions options)
        {
            // Null is written as a JSON null. Present values use the same pattern as
            // FlexibleDateTimeConverter.Write, so they round-trip in the same way.
            if (value.HasValue)
                writer.WriteStringValue(value.Value.ToString("yyyy-MM-ddTHH:mm:ss"));
            else
                writer.WriteNullValue();
        }
    }
}
