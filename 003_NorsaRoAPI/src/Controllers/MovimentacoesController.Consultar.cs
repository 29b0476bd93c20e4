using System.Linq.Expressions;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        /// <summary>
        /// Returns the user's own transaction or, failing that, one from an account shared with
        /// them; 404 when neither matches.
        /// </summary>
        [HttpGet("{movimentacaoId}")]
        public async Task<ActionResult<Movimentacao>> GetMovimentacao(decimal movimentacaoId, [FromQuery] bool includeDeleted = false)
        {
            var usuarioId = GetUsuarioId();

            var query = _context.Movimentacaos
                .Include(m => m.Categoria)
                .AsQueryable();

            // With includeDeleted the soft-deleted flag is not checked, so a deleted row of the
            // user can still be returned.
            if (includeDeleted)
                query = query.Where(m => m.UsuarioId == usuarioId && m.MovimentacaoId == movimentacaoId);
            else
                query = query.Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.MovimentacaoId == movimentacaoId);

            // The user's own rows are tried first; the shared-account lookup runs only when
            // nothing is found here.
            var movimentacao = await query.FirstOrDefaultAsync();

            // Cross-project: fallback pra contas compartilhadas
            if (movimentacao == null)
            {
                var shared = await _sharedResolver.GetSharedWithMeAsync(usuarioId);
                // With no shared accounts the result stays null and the request ends in 404.
                if (shared.Count > 0)
                {
                    var ownerIds = shared.Select(s => s.OwnerUsuarioId).Distinct().ToList();
                    // Each shared account is packed into one long key, owner id times 100000 plus
                    // account id, e.g. owner 7 with account 12 gives 700012; ids must stay below
                    // 100000 or keys of different owners can collide.
                    var sharedKeys = shared.Select(s => s.OwnerUsuarioId * 100000L + s.ContaId).ToHashSet();

                    // The query narrows only by owner and id; whether the row's account is one of
                    // the shared ones is checked in memory below, with the same packing as the
                    // keys.
                    var allCandidates = await _context.Movimentacaos
                        .Include(m => m.Categoria)
                        .Where(m => ownerIds.Contains(m.UsuarioId) && m.MovimentacaoId == movimentacaoId && (includeDeleted || !m.IsDeleted))
                        .ToListAsync();

                    // Filtra candidates por conta compartilhada (movConta = ContaId)
                    movimentacao = allCandidates.FirstOrDefault(m => sharedKeys.Contains((long) m.UsuarioId * 100000L + (long) (m.ContaId ?? 0)));
                }
            }

            if (movimentacao == null)
                return NotFound();

            return movimentacao;
        }

        /// <summary>
        /// Retorna movimentações do mesmo "grupo" (mesma origem parcelada).
        /// Usado pelo modal de movimentação repetida pra trazer as
        /// OUTRAS parcelas do grupo.
        ///
        /// Identificação do grupo (modelo real de dados):
        ///   Movimentacao-mãe: MovimentacaoParcatual=0, MovimentacaoOrigemId=0,
        ///                     MovimentacaoId = X (chave do grupo)
        ///   Parcela N:        MovimentacaoParcatual=N, MovimentacaoOrigemId=X,
        ///                     MovimentacaoId=X+N
        ///
        /// `master` aqui = a movimentação mãe (principal) do grupo.
        /// </summary>
        [HttpGet("master/{id}/group")]
        [ProducesResponseType(typeof(List<MovimentacaoResponseDTO>), 200)]
        public async Task<ActionResult<List<MovimentacaoResponseDTO>>> GetMovimentacoesGroup(decimal id)
        {
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            if (usuarioIdClaim == null) return Unauthorized();
            // The claim must hold a number that fits in a short; otherwise parsing throws.
            var usuarioId = short.Parse(usuarioIdClaim.Value);

            // Carrega a movimentação pedida pra validar ownership + descobrir o grupo
            var target = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.MovimentacaoId == id);
            // The row must belong to the signed-in user; rows of shared accounts are not looked up
            // here.
            if (target == null) return NotFound();

            // Se target for uma parcela (tem OrigemId != 0), o master é a origem.
            // Se target for o master (OrigemId = 0), ele mesmo.
            var masterId = target.MovimentacaoOrigemId > 0 ? target.MovimentacaoOrigemId : target.MovimentacaoId;

            // Busca todas as parcelas do grupo. Inclui o master + parcelas
            // futuras E passadas, ordenadas por data e depois por Parcatual.
            var rows = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId
                         && (m.MovimentacaoId == masterId || m.MovimentacaoOrigemId == masterId))
                .OrderBy(m => m.MovimentacaoData)
                .ThenBy(m => m.MovimentacaoParcatual)
                .Select(m => new MovimentacaoResponseDTO {
                    MovimentacaoId = m.MovimentacaoId,
                    MovimentacaoData = m.MovimentacaoData,
                    MovimentacaoDesc = m.MovimentacaoDesc,
                    MovimentacaoValor = m.MovimentacaoValor,
                    MovimentacaoConta = m.MovimentacaoConta,
                    MovimentacaoCategoria = m.MovimentacaoCategoria,
                    MovimentacaoSubcategoria = m.MovimentacaoSubcategoria,
                    MovimentacaoObs = m.MovimentacaoObs,
                    MovimentacaoParcTot = m.MovimentacaoParcTot,
                    MovimentacaoParcatual = m.MovimentacaoParcatual,
                    MovimentacaoStatus = !m.IsDeleted,
                    MovimentacaoDataPagto = m.MovimentacaoDataPagto,
                    MovimentacaoTag = m.MovimentacaoTag,
                    MovimentacaoPosicao = m.MovimentacaoPosicao,
                }).ToListAsync();

            // Sanity: só retorna se for realmente parcelado
            if (rows.Count <= 1) return Ok(new List<MovimentacaoResponseDTO>());

            // Soft-deleted rows stay in the list, marked by MovimentacaoStatus being false.
            return Ok(rows);
        }
    }
}
