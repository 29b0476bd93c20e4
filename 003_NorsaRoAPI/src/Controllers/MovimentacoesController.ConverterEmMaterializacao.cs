/*
 * Links a user's standalone movement to one of that user's templates, inside a serializable
 * transaction. The movement and the template are looked up only among the caller's rows that are
 * not soft-deleted. The request is refused if the movement is itself a template or is already
 * linked. It is also refused if another movement in the same calendar month already derives from
 * that template. On success the link fields, SyncId and timestamp are set, then the change is
 * saved and committed; any exception rolls back and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        /// <summary>
        /// Converte uma movimentação avulsa em materialização de template.
        /// - Faz o link: MovimentacaoOrigemTemplateId = template.TemplateId, MovimentacaoOrigemId = 0
        /// - NÃO altera Valor ou Data (mantém os valores que o usuário ajustou ao replicar)
        /// </summary>
        [HttpPost("ConvertToMaterialization")]
        public async Task<ActionResult<Movimentacao>> ConvertToMaterialization([FromBody] ConvertToMaterializationDTO dto)
        {
            // An id of 0 means no user was resolved, so the request stops before a transaction is
            // opened.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            // Serializable isolation keeps the rows read by the month-conflict check consistent
            // until commit.
            using var tx = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            try
            {
                var mov = await _context.Movimentacaos
                    .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId
                                           && m.MovimentacaoId == dto.MovimentacaoId
                                           && !m.IsDeleted);

                // Early returns inside the try never commit, so disposing the transaction ends it
                // without changes.
                if (mov == null)
                    return NotFound(new { error = "MOVIMENTACAO_NOT_FOUND", message = "Movimentação não encontrada." });

                if (mov.MovimentacaoDespfixa)
                    return BadRequest(new { error = "IS_TEMPLATE", message = "Não é possível converter um template." });

                // GetValueOrDefault makes null and 0 both count as unlinked.
                if (mov.MovimentacaoOrigemTemplateId.GetValueOrDefault() != 0)
                    return BadRequest(new { error = "ALREADY_LINKED", message = "Movimentação já está vinculada a um template." });

                var tpl = await _context.Movimentacaos
                    .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId
                                           && m.MovimentacaoId == dto.TemplateId
                                           && !m.IsDeleted
                                           && m.MovimentacaoDespfixa == true);

                if (tpl == null)
                    return NotFound(new { error = "TEMPLATE_NOT_FOUND", message = "Template não encontrado." });

                var movYear = mov.MovimentacaoData.Year;
                var movMonth = mov.MovimentacaoData.Month;

                // Either link form counts: a matching template id, or a null template id with
                // MovimentacaoOrigemId equal to the template. A movement dated in March conflicts
                // with any other movement in March of the same year.
                var influenciaNoTemplate = await _context.Movimentacaos
                    .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId
                             && !m.IsDeleted
                             && m.MovimentacaoId != mov.MovimentacaoId
                             && (m.MovimentacaoOrigemTemplateId == dto.TemplateId
                                 || (m.MovimentacaoOrigemTemplateId == null && m.MovimentacaoOrigemId == dto.TemplateId))
                             && m.MovimentacaoData.Year == movYear
                             && m.MovimentacaoData.Month == movMonth);

                if (influenciaNoTemplate != null)
                    return Conflict(new { error = "CONFLICT_ALREADY_MATERIALIZED", message = "Já existe uma materialização deste agendamento no mês desta movimentação.", existingId = influenciaNoTemplate.MovimentacaoId });

                mov.MovimentacaoOrigemTemplateId = dto.TemplateId;
                // The origin id is zeroed so the link rests only on the template id.
                mov.MovimentacaoOrigemId = 0;
                mov.SyncId = Guid.NewGuid();
                // UpdatedAt is stored as Unix time in milliseconds, in UTC.
                mov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                await _context.SaveChangesAsync();
                await tx.CommitAsync();

                _logger.LogInformation("[CONVERT-TO-MATERIALIZATION] MovId={MovId} linked to TemplateId={TemplateId}", mov.MovimentacaoId, dto.TemplateId);

                return Ok(mov);
            }
            catch (Exception)
            {
                // The rollback runs before the exception is rethrown to the caller.
                await tx.RollbackAsync();
                throw;
            }
        }
    }
}
