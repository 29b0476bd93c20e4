/*
 * Handles OFX bank-statement uploads and the reconciliation inbox for the signed-in user. Upload
 * checks the file, reads its bytes as Latin-1, and passes them to IOfxImportService.ImportAsync,
 * turning each exception type into its own status code. The other actions list the inbox,
 * reconcile stale items, quick-reconcile, discard, or settle an item as a card invoice payment,
 * each by one service call. When these reconcile or discard actions succeed, they return JSON if
 * the Accept header asks for it and otherwise redirect to Inbox.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.OfxImport;
namespace NorsaRo.Web.Controllers;

[Authorize]
public class OfxController(
    IOfxImportService ofxImportService,
    ILogger<OfxController> logger) : Controller
{
    /// <summary>
    /// The attribute caps the request at 5 MiB (5,242,880 bytes), but the check below rejects
    /// anything over 5,000,000 bytes. A 5,100,000-byte file passes the framework limit and still
    /// gets 413 from the action.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(5 * 1024 * 1024)]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Upload(IFormFile ofxFile)
    {
        // Every action takes the user id from the UsuarioId claim (the one the sign-in sets) and
        // passes it to the service with each call. A signed-in principal without that claim gets 400, not 401.
        var userId = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userId))
        {
            return BadRequest(new { error = "Usuário não autenticado." });
        }

        if (ofxFile is null || ofxFile.Length == 0)
        {
            return BadRequest(new { error = "Arquivo OFX inválido" });
        }

        if (ofxFile.Length > 5_000_000)
        {
            return StatusCode(413, new { error = "Arquivo excede 5 MB" });
        }

        // Only the extension of the client-supplied name is checked here. The content is judged by
        // the service, whose problems surface as the exceptions caught below.
        if (!Path.GetExtension(ofxFile.FileName).Equals(".ofx", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { error = "Envie um arquivo .OFX" });
        }

        string content;
        try
        {
            content = await ReadAsLatin1Async(ofxFile).ConfigureAwait(false);
        }
        catch (DecoderFallbackException)
        {
            return BadRequest(new { error = "Arquivo contém caracteres inválidos (esperado ISO-8859-1)" });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Falha ao ler o OFX UserId={UserId}", userId);
            return BadRequest(new { error = "Não foi possível ler o OFX" });
        }

        try
        {
            // Latin-1 maps each byte to one char and back, so this stream holds the same bytes
            // that were read from the upload.
            await using var stream = new MemoryStream(Encoding.Latin1.GetBytes(content));
            var result = await ofxImportService.ImportAsync(userId, stream, ofxFile.FileName)
                .ConfigureAwait(false);
            return Json(result);
        }
        catch (OfxHeaderNotRecognizedException ex)
        {
            logger.LogInformation(ex, "OFX header not recognized UserId={UserId}", userId);
            return BadRequest(new { error = ex.Message });
        }
        catch (OfxParseException ex)
        {
            logger.LogWarning(ex, "OFX parse error UserId={UserId}", userId);
            return BadRequest(new { error = "Arquivo inválido ou corrompido" });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "OFX import failed UserId={UserId}", userId);
            return StatusCode(500, new { error = "Falha inesperada ao importar" });
        }
    }

    [HttpGet]
    public async Task<IActionResult> Inbox(bool showReconciled = false, bool showIgnored = false)
    {
        var userId = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userId))
        {
            return BadRequest(new { error = "Usuário não autenticado." });
        }

        var items = await ofxImportService.GetInboxAsync(userId, showReconciled, showIgnored).ConfigureAwait(false);
        return Json(items);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> TriggerStaleReconcile()
    {
        var userId = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userId))
        {
            return BadRequest(new { error = "Usuário não autenticado." });
        }

        // Only the user id is sent; the service works out which items are stale.
        var result = await ofxImportService.ReconcileStaleAsync(userId).ConfigureAwait(false);
        return Json(result);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> QuickReconcile([FromBody] QuickReconcileRequest request)
    {
        var userId = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userId))
        {
            // Only this action adds a machine-readable errorCode beside the text, so callers can
            // branch on it.
            return BadRequest(new { errorCode = "unauthorized", error = "Usuário não autenticado." });
        }

        // The request is null when the body is missing or cannot be bound from JSON.
        if (request is null || request.OfxTransactionId <= 0)
        {
            return BadRequest(new { errorCode = "invalid_transaction", error = "Transação OFX inválida." });
        }

        // A category is required. SubcategoriaId and the other fields are optional and are copied
        // one-to-one into the options.
        if (request.CategoriaId <= 0)
        {
            return BadRequest(new { errorCode = "category_required", error = "Selecione uma categoria." });
        }

        var result = await ofxImportService.QuickReconcileAsync(userId, request.OfxTransactionId, new QuickReconcileOptions
        {
            CategoriaId = request.CategoriaId,
            SubcategoriaId = request.SubcategoriaId,
            ForceCreate = request.ForceCreate,
            Descricao = request.Descricao,
            Obs = request.Obs,
            Tag = request.Tag,
            Data = request.Data,
            Valor = request.Valor,
            Parcelas = request.Parcelas,
            Fixa = request.Fixa,
            DataFinalFixa = request.DataFinalFixa
        }).ConfigureAwait(false);

        // A failed result is returned as JSON with status 200. Discard and
        // ReconcileAsInvoicePayment answer failures with 400 instead.
        if (!result.Success)
        {
            return Json(result);
        }

        // This is a substring test, so "application/json, text/plain" counts as JSON. A plain form
        // post asking for text/html is redirected.
        if (Request.Headers["Accept"].ToString().Contains("application/json"))
        {
            return Json(result);
        }

        return RedirectToAction(nameof(Inbox));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Discard([FromBody] DiscardRequest request)
    {
        var userId = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userId))
        {
            return BadRequest(new { error = "Usuário não autenticado." });
        }

        if (request is null || request.OfxTransactionId <= 0)
        {
            return BadRequest(new { error = "Transação OFX inválida." });
        }

        var result = await ofxImportService.IgnoreTransactionAsync(userId, request.OfxTransactionId, request.Reason).ConfigureAwait(false);
        if (!result.Success)
        {
            // The 400 body carries only the message and the transaction id, not the whole result.
            return BadRequest(new { result.Message, result.OfxTransactionId });
        }

        if (Request.Headers["Accept"].ToString().Contains("application/json"))
        {
            return Json(result);
        }

        return RedirectToAction(nameof(Inbox));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ReconcileAsInvoicePayment([FromBody] ReconcileAsInvoicePaymentRequest request)
    {
        var userId = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userId))
        {
            return BadRequest(new { error = "Usuário não autenticado." });
        }

        if (request is null || request.OfxTransactionId <= 0)
        {
            return BadRequest(new { error = "Transação OFX inválida." });
        }

        // Both values must be positive, but the FaturaMesAno format is not checked here.
        if (request.CartaoId <= 0 || request.FaturaMesAno <= 0)
        {
            return BadRequest(new { error = "CartaoId e FaturaMesAno são obrigatórios." });
        }

        var result = await ofxImportService.ReconcileAsInvoicePaymentAsync(userId, request.OfxTransactionId, request.CartaoId, request.FaturaMesAno).ConfigureAwait(false);
        if (!result.Success)
        {
            return BadRequest(new { result.Message, result.OfxTransactionId });
        }

        if (Request.Headers["Accept"].ToString().Contains("application/json"))
        {
            return Json(result);
        }

        return RedirectToAction(nameof(Inbox));
    }

    /// <summary>
    /// The whole upload is read into one array sized from the stream length. The loop is needed
    /// because ReadAsync may return fewer bytes than asked; a 10-byte file can arrive as 4 and then
    /// 6. A return of 0 ends the loop early, and any unfilled bytes stay zero, which decodes to
    /// U+0000.
    /// </summary>
    private static async Task<string> ReadAsLatin1Async(IFormFile file)
    {
        await using var stream = file.OpenReadStream();
        var bytes = new byte[stream.Length];
        var offset = 0;
        while (offset < bytes.Length)
        {
            var read = await stream.ReadAsync(bytes.AsMemory(offset, bytes.Length - offset)).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            offset += read;
        }

        return Encoding.Latin1.GetString(bytes);
    }
}

/// <summary>
/// This is bound from the JSON body. Since CartaoId is a short, the card id must fit in 16 bits.
/// </summary>
public class ReconcileAsInvoicePaymentRequest
{
    public int OfxTransactionId { get; set; }

    public short CartaoId { get; set; }

    public int FaturaMesAno { get; set; }
}

/// <summary>
/// Nullable fields stay null when the JSON omits them. The bools default to false, so ForceCreate
/// and Fixa are off unless sent.
/// </summary>
public class QuickReconcileRequest
{
    public int OfxTransactionId { get; set; }

    public short CategoriaId { get; set; }

    public short? SubcategoriaId { get; set; }

    public bool ForceCreate { get; set; }

    public string? Descricao { get; set; }

    public string? Obs { get; set; }

    public string? Tag { get; set; }

    public DateTime? Data { get; set; }

    public decimal? Valor { get; set; }

    public short? Parcelas { get; set; }

    public bool Fixa { get; set; }

    public DateTime? DataFinalFixa { get; set; }
}

/// <summary>
/// Reason is optional and is passed to the service as given, null included.
/// </summary>
public class DiscardRequest
{
    public int OfxTransactionId { get; set; }

    public string? Reason { get; set; }
}
