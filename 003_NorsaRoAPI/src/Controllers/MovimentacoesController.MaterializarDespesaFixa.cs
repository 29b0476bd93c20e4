/*
 * Turns a recurring fixed-expense template into a real entry for the month of a requested date,
 * either for the caller or, with collaborator access, for another owner's account. The action
 * loads the template and checks ownership and access. It then returns any entry already created
 * from that template in the same month. Otherwise it builds creation DTOs and sends them through
 * PostMovimentacao. Transfer templates produce two opposite legs inside one database transaction.
 * Plain templates produce a single entry followed by AutoDepositOnLinkedMetas.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        // POST /api/movimentacoes/materialize-fixed
        // Cria uma instância real de um template de despesa fixa (MovimentacaoDespfixa=true)
        // em data alvo informada, ou devolve a existente se já fora materializada.
        [HttpPost("materialize-fixed")]
        [HttpPost("MaterializeFixedExpense")]
        public async Task<ActionResult<Movimentacao>> MaterializeFixedExpense(MaterializeFixedExpenseDTO dto)
        {
            // A zero id is treated as an unauthenticated caller, so nothing below runs without a
            // resolved user.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();
            // A null or zero OwnerUsuarioId means the caller acts on their own data; any other
            // value switches every later lookup and insert to that owner.
            var targetUsuarioId = dto.OwnerUsuarioId is null or 0 ? usuarioId : dto.OwnerUsuarioId.Value;
            _logger.LogInformation("Início materialização de despesa fixa.");
            // The template must belong to the target owner and not be soft-deleted; the Includes
            // load the account, category and subcategory names that are copied into the new entry.
            var template = await _context.Movimentacaos
                .Include(m => m.Categoria)
                .Include(m => m.Conta)
                .Include(m => m.SubCategoria)
                .FirstOrDefaultAsync(m => m.UsuarioId == targetUsuarioId && m.MovimentacaoId == dto.TemplateId && !m.IsDeleted);
            if (template is null)
                return NotFound(new { message = "Template de despesa fixa não encontrado." });
            // Only rows flagged as fixed-expense templates can be materialized; ordinary entries
            // are rejected with 400.
            if (!template.MovimentacaoDespfixa)
                return BadRequest(new {
                    message = "A movimentação especificada não é um template de despesa fixa." });
            if (targetUsuarioId != usuarioId)
            {
                // A template without an account is checked against account id 0.
                var ta = await _sharedResolver.ResolveRoleAsync(usuarioId, targetUsuarioId, template.ContaId ?? 0);
                // The transfer test here repeats the one that chooses the two-leg branch below, so
                // both accounts of a transfer are checked before anything is written.
                var isTransferTemplate = template.MovimentacaoTag?.Trim().ToUpper() == "TRANSFERENCIA" && template.MovimentacaoTrfContaOrigemId > 0;
                // Acting for another owner requires the Collaborator role on the template's
                // account and, for transfers, also on the second account; any other role is
                // refused.
                if (ta != AccessRole.Collaborator || (isTransferTemplate && await _sharedResolver.ResolveRoleAsync(usuarioId, targetUsuarioId, (short)template.MovimentacaoTrfContaOrigemId!) != AccessRole.Collaborator))
                {
                    // Materialização em conta alheia: tentativa sem acesso vira anomalia consultável.
                    if (_audit.IsEnabled)
                    {
                        // Doubled braces in the interpolated string emit literal JSON braces, so
                        // the payload reads like {"me":5,"owner":9,"templateId":42}.
                        await _audit.LogAnomalyAsync("Compartilhamento", "MATERIALIZE_DENIED",
                            $"{{\"me\":{usuarioId},\"owner\":{targetUsuarioId},\"templateId\":{dto.TemplateId}}}",
                            usuarioId, "Movimentacao");
                    }
                    // The audit entry is written only when auditing is enabled, but the request is
                    // refused either way.
                    return Forbid();
                }
            }
            // Verifica se já existe instância desse template no mês alvo.
            var existente = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == targetUsuarioId
                    && !m.IsDeleted
                    && (
                        (m.MovimentacaoOrigemTemplateId == dto.TemplateId) ||
                        (m.MovimentacaoOrigemTemplateId == null &&
                            m.MovimentacaoOrigemId == dto.TemplateId)
                    )
                    && m.MovimentacaoData.Year == dto.TargetDate.Year
                    && m.MovimentacaoData.Month == dto.TargetDate.Month);
            // The match ignores the day. A target on the 15th finds an instance dated the 2nd of
            // the same month and year. It accepts either a new-style link through OrigemTemplateId
            // or an older row whose OrigemTemplateId is null and whose OrigemId holds the template
            // id. Repeated calls for one month therefore return the existing entry instead of
            // duplicating it.
            if (existente != null)
            {
                _logger.LogInformation("Instância já existe.");
                return Ok(existente);
            }
            // Cria movimentação instância copiando os dados do template
            // Se a template é uma transferência (tem conta origem e destino), gera 2 patas:
            // saída na conta do template e entrada na conta de origem.
            if (template.MovimentacaoTag?.Trim().ToUpper() == "TRANSFERENCIA" && template.MovimentacaoTrfContaOrigemId > 0)
            {
                // Both legs carry the template id, so a later call for the same month finds one of
                // them in the check above and returns it.
                _logger.LogInformation("[MATERIALIZE] Fixed transfer template {Id} — creating 2 legs", template.MovimentacaoId);
                // The field named TrfContaOrigemId on the template is used as the receiving
                // account of the transfer, and the template's own ContaId is the paying account.
                var destContaId = (short)template.MovimentacaoTrfContaOrigemId!;
                // This throws instead of returning a result, so the request fails with an
                // unhandled exception.
                if (template.ContaId == null) throw new InvalidOperationException("Fixed transfer template missing source account");
                var srcContaId = template.ContaId.Value;
                var destConta = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == targetUsuarioId && c.ContaId == destContaId);
                // If the receiving account is not found under the owner, the incoming leg gets an
                // empty account name rather than failing.
                var destContaDes = destConta?.ContaDes ?? "";
                // Taking the absolute value makes the signs independent of how the template was
                // stored. A template of -250 or 250 gives an outgoing leg of -250 and an incoming
                // leg of 250.
                var amount = Math.Abs(dto.MovimentacaoValor ?? template.MovimentacaoValor);
                var desc = dto.MovimentacaoDesc ?? template.MovimentacaoDesc;
                // Both legs share this import id: for template 42 it is "FTRF-42-" followed by the
                // four-digit year and two-digit month of the target.
                var impId = $"FTRF-{template.MovimentacaoId}-{dto.TargetDate:yyyyMM}";
                // Transfers default to position "C" and a payment date equal to the target date,
                // unlike plain entries, which default to "A".
                var posicao = dto.MovimentacaoPosicao ?? "C";
                var dataPagto = dto.MovimentacaoDataPagto ?? dto.TargetDate;
                // The outgoing leg sits on the paying account and records the receiving account in
                // TrfContaOrigemId; the incoming leg mirrors this, so each leg points at the other
                // account.
                var outDto = new CreateMovimentacaoDTO
                {
                    UsuarioId = targetUsuarioId,
                    OwnerUsuarioId = targetUsuarioId,
                    MovimentacaoData = dto.TargetDate,
                    MovimentacaoDesc = desc,
                    MovimentacaoValor = -amount,
                    ContaId = srcContaId,
                    MovimentacaoConta = template.Conta?.ContaDes ?? template.MovimentacaoConta,
                    CategoriaId = null,
                    MovimentacaoCategoria = "Transferência",
                    MovimentacaoSubcategoria = "",
                    MovimentacaoObs = dto.MovimentacaoObs ?? template.MovimentacaoObs,
                    MovimentacaoOrigemId = 0,
                    MovimentacaoOrigemTemplateId = template.MovimentacaoId,
                    MovimentacaoDespfixa = false,
                    MovimentacaoPosicao = posicao,
                    MovimentacaoDataPagto = dataPagto,
                    MovimentacaoTag = "TRANSFERENCIA",
                    MovimentacaoParcTot = 1, MovimentacaoParcatual = 1,
                    MovimentacaoTrfContaOrigemId = destContaId, MovimentacaoPagtoCart = 0,
                    MovimentacaoDataGasto = dto.TargetDate, MovimentacaoDataOriginal = dto.TargetDate,
                    MovimentacaoDescOriginal = desc,
                    MovimentacaoImpId = impId,
                    ForceCreate = true
                };
                // Both legs are written inside one transaction. Disposing it without a commit, as
                // happens on any early return below, discards the outgoing leg.
                await using var tx = await _context.Database.BeginTransactionAsync();
                var legSaida = await PostMovimentacao(outDto);
                Movimentacao? saidaMov = null;
                // PostMovimentacao may answer with either Ok or CreatedAtAction, so the created
                // entity is read from whichever result came back.
                if (legSaida.Result is OkObjectResult okS) saidaMov = okS.Value as Movimentacao;
                else if (legSaida.Result is CreatedAtActionResult caS) saidaMov = caS.Value as Movimentacao;
                // The 500 is returned before any commit, so nothing from this call persists.
                if (saidaMov == null) return StatusCode(500, new { message = "Erro ao criar pata de saída da transferência fixa." });
                var inDto = new CreateMovimentacaoDTO
                {
                    UsuarioId = targetUsuarioId,
                    OwnerUsuarioId = targetUsuarioId,
                    MovimentacaoData = dto.TargetDate,
                    MovimentacaoDesc = desc,
                    MovimentacaoValor = amount,
                    ContaId = destContaId,
                    MovimentacaoConta = destContaDes,
                    CategoriaId = null,
                    MovimentacaoCategoria = "Transferência",
                    MovimentacaoSubcategoria = "",
                    MovimentacaoObs = dto.MovimentacaoObs ?? template.MovimentacaoObs,
                    MovimentacaoOrigemId = 0,
                    MovimentacaoOrigemTemplateId = template.MovimentacaoId,
                    MovimentacaoDespfixa = false,
                    MovimentacaoPosicao = posicao,
                    MovimentacaoDataPagto = dataPagto,
                    MovimentacaoTag = "TRANSFERENCIA",
                    MovimentacaoParcTot = 1, MovimentacaoParcatual = 1,
                    MovimentacaoTrfContaOrigemId = srcContaId, MovimentacaoPagtoCart = 0,
                    MovimentacaoDataGasto = dto.TargetDate, MovimentacaoDataOriginal = dto.TargetDate,
                    MovimentacaoDescOriginal = desc,
                    MovimentacaoImpId = impId,
                    ForceCreate = true
                };
                // If this leg fails, the transaction is rolled back, undoing the outgoing leg, and
                // the call returns 500.
                var legEntrada = await PostMovimentacao(inDto);
                // Only the incoming leg is returned to the client, with the same result type
                // PostMovimentacao produced.
                if (legEntrada.Result is OkObjectResult okE) { await tx.CommitAsync(); return okE; }
                if (legEntrada.Result is CreatedAtActionResult caE) { await tx.CommitAsync(); return caE; }
                return StatusCode(500, new { message = "Erro ao criar pata de entrada da transferência fixa." });
            }
            else
            {
                // Fields in the request override the template's ids, value and text. The account,
                // category and subcategory names still come from the template's loaded
                // navigations, even when the request overrides the matching id.
                var novaMov = new CreateMovimentacaoDTO
                {
                    UsuarioId = targetUsuarioId,
                    OwnerUsuarioId = targetUsuarioId,
                    MovimentacaoData = dto.TargetDate,
                    MovimentacaoDesc = dto.MovimentacaoDesc ?? template.MovimentacaoDesc,
                    MovimentacaoValor = dto.MovimentacaoValor ?? template.MovimentacaoValor,
                    ContaId = dto.ContaId ?? template.ContaId,
                    MovimentacaoConta = template.Conta?.ContaDes ?? template.MovimentacaoConta,
                    CategoriaId = dto.CategoriaId ?? template.CategoriaId,
                    MovimentacaoCategoria = template.Categoria?.CategoriaDes ?? template.MovimentacaoCategoria,
                    SubcategoriaId = dto.SubcategoriaId ?? template.SubcategoriaId,
                    MovimentacaoSubcategoria = template.SubCategoria?.SubcategoriaDes ?? template.MovimentacaoSubcategoria,
                    MovimentacaoObs = dto.MovimentacaoObs ?? template.MovimentacaoObs,
                    MovimentacaoOrigemId = 0, // Instâncias de fixo começam em 0
                    MovimentacaoOrigemTemplateId = template.MovimentacaoId, // Rastreia o template pai
                    MovimentacaoDespfixa = false, // IMPORTANTE: nunca marcar instâncias como template!
                    MovimentacaoPosicao = dto.MovimentacaoPosicao ?? "A",
                    MovimentacaoDataPagto = dto.MovimentacaoDataPagto ?? new DateTime(1753, 1, 1),
                    MovimentacaoTag = "",
                    MovimentacaoParcTot = 1, MovimentacaoParcatual = 1,
                    MovimentacaoTrfContaOrigemId = 0, MovimentacaoPagtoCart = 0,
                    MovimentacaoDataGasto = dto.TargetDate, MovimentacaoDataOriginal = dto.TargetDate,
                    MovimentacaoDescOriginal = (dto.MovimentacaoDesc ?? template.MovimentacaoDesc),
                    ForceCreate = true
                };
                // ForceCreate is set on every DTO built here and passed on to PostMovimentacao.
                var lancada = await PostMovimentacao(novaMov);
                var ret = lancada.Result;
                if (ret is OkObjectResult okResult)
                {
                    _logger.LogInformation("✅ Fixa materializada com sucesso.");
                    // AutoDepositOnLinkedMetas runs only after a plain instance is created, never
                    // for transfer legs or for an instance that already existed.
                    await AutoDepositOnLinkedMetas(template, dto.TargetDate, targetUsuarioId);
                    return okResult;
                }
                else if (ret is CreatedAtActionResult createdResult)
                {
                    _logger.LogInformation("✅ Fixa materializada com sucesso.");
                    await AutoDepositOnLinkedMetas(template, dto.TargetDate, targetUsuarioId);
                    return createdResult;
                }
            }
            // Only the plain branch can reach this point, when PostMovimentacao returned neither
            // Ok nor CreatedAtAction.
            _logger.LogInformation("❌ Erro ao materializar despesa fixa.");
            return StatusCode(500, new { message = "Erro ao materializar despesa fixa." });
        }
    }
}
