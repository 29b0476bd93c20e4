/*
 * Attaches one file to a movement owned by the calling user. The record is looked up by id and
 * user, then the file's size, its extension and its leading bytes are checked, all before anything
 * is stored. After that, any previously stored object is deleted, with failures ignored, and the
 * file is uploaded under a time-based name. The returned object key and an update timestamp are
 * saved on the record.
 */
using NorsaRo.API.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorsaRo.API.Controllers;

public partial class MovimentacoesController : ControllerBase
{
    // ========== ANEXOS ==========

    /// <summary>
    /// Upload de anexo (nota fiscal, comprovante) para uma movimentação
    /// </summary>
    [HttpPost("{id}/anexo")]
    [RequestSizeLimit(5 * 1024 * 1024)] // 5MB max
    public async Task<IActionResult> UploadAnexo(decimal id, IFormFile file)
    {
        var usuarioId = GetUsuarioId();
        var movimentacao = await _context.Movimentacaos
            .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.MovimentacaoId == id);
        // A 404 is returned both when the id doesn't exist and when it belongs to another user.
        if (movimentacao == null) return NotFound();

        if (file == null || file.Length == 0)
            return BadRequest("Arquivo inválido");

        // Limites de segurança
        if (file.Length > 5 * 1024 * 1024)
            return BadRequest("Arquivo muito grande. Máximo permitido: 5MB.");

        // The extension includes the dot and is lowercased, so "NOTA.PDF" yields ".pdf"; a name
        // without an extension yields an empty string and is rejected below.
        var extensao = Path.GetExtension(file.FileName)?.ToLowerInvariant();
        var extensoesPermitidas = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".pdf" };
        if (string.IsNullOrEmpty(extensao) || !extensoesPermitidas.Contains(extensao))
            return BadRequest("Tipo de arquivo não permitido. Aceitos: " + string.Join(", ", extensoesPermitidas));

        // The same stream is passed first to the content check and then to the upload.
        using var stream = file.OpenReadStream();

        // Valida magic bytes antes do upload
        bool isValid = await FileMagicValidator.ValidateAsync(stream, extensao);
        if (!isValid)
            return BadRequest("O conteúdo do arquivo não corresponde à extensão informada.");

        // Remove anexo anterior se existir
        if (!string.IsNullOrEmpty(movimentacao.MovimentacaoAnexo))
        {
            // Delete failures are swallowed so the new upload proceeds; the old key is overwritten
            // below regardless.
            try { await _minioStorage.DeleteFileAsync(movimentacao.MovimentacaoAnexo); } catch { }
        }

        // For example, id 42 with ".pdf" gives "42_<ticks>.pdf".
        var nomeArquivo = $"{id}_{DateTimeHelper.Now.Ticks}{extensao}";
        // The default arm is never reached, because only allowlisted extensions get this far.
        var contentType = extensao switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };

        // Agora faz o upload após a validação completa
        var objectKey = await _minioStorage.UploadFileAsync(usuarioId, nomeArquivo, stream, contentType);

        movimentacao.MovimentacaoAnexo = objectKey;
        // This stores Unix milliseconds in UTC, unlike the tick count in the file name.
        movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await _context.SaveChangesAsync();

        return Ok(new { movimentacaoAnexo = objectKey });
    }
}
