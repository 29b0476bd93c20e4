/*
 * Builds the movimentações part of a sync pull: it loads every row changed after the client's last
 * sync that belongs either to the caller or to an account shared with the caller. It then projects
 * each row into a sync DTO carrying the sync ids of its account, category and subcategory. Finally
 * it masks counterparty details on shared rows. Shared accounts arrive as numeric keys combining
 * an owner id and an account id.
 */
using NorsaRo.API.Services.SharedAccount;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

public partial class SyncController : ControllerBase
{
    /// <summary>
    /// lastSync is compared strictly, so a row whose UpdatedAt equals lastSync is not returned
    /// again.
    /// </summary>
    private async Task<List<MovimentacaoSyncDTO>> GetMovimentacoesChanges(long lastSync, short usuarioId, List<long> sharedKeys)
    {
        // An empty key list turns off the shared-account clause of the filter, so only the
        // caller's own rows are returned.
        var hasShared = sharedKeys.Count > 0;

        // Each shared key is the owner id times 100000 plus the account id; owner 7 with account
        // 42 gives 700042. Rows without an account can never match a shared key. In the DTO, a
        // missing account becomes ContaId 0, and a row counts as paid when its position is "C" or
        // "M".
        var rows = await _context.Movimentacaos
            .Include(m => m.Conta)
            .Include(m => m.Categoria)
            .Include(m => m.SubCategoria)
            .Where(m => m.UpdatedAt > lastSync && (
                m.UsuarioId == usuarioId ||
                (hasShared && m.ContaId != null && sharedKeys.Contains(
                    (long)m.UsuarioId * 100000L +
                    (long)m.ContaId.Value))))
            .Select(m => new MovimentacaoSyncDTO
            {
                MovimentacaoId = (long)m.MovimentacaoId,
                UsuarioId = m.UsuarioId,
                ContaId = (int)(m.ContaId ?? 0),
                MovimentacaoDescricao = m.MovimentacaoDesc,
                MovimentacaoValor = (decimal)m.MovimentacaoValor!,
                DataMovimentacao = m.MovimentacaoData,
                CategoriaId = m.CategoriaId,
                SubCategoriaId = m.SubcategoriaId,
                MovimentacaoObservacao = m.MovimentacaoObs,
                MovimentacaoPago = m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M",
                UpdatedAt = m.UpdatedAt,
                IsDeleted = m.IsDeleted,
                SyncId = m.SyncId,
                MovimentacaoTags = m.MovimentacaoTag,
                MovimentacaoCategoria = m.MovimentacaoCategoria,
                MovimentacaoSubcategoria = m.MovimentacaoSubcategoria,
                MovimentacaoConta = m.MovimentacaoConta,
                MovimentacaoPosicao = m.MovimentacaoPosicao,
                MovimentacaoValorImport = (double?)m.MovimentacaoValorImport,
                MovimentacaoTrfContaOrigemId = (int?)m.MovimentacaoTrfContaOrigemId,
                MovimentacaoDespfixa = m.MovimentacaoDespfixa,
                MovimentacaoTotalParcelas = m.MovimentacaoParcTot,
                MovimentacaoNumParcela = m.MovimentacaoParcatual,
                MovimentacaoOrigemId = (long)m.MovimentacaoOrigemId,
                MovimentacaoDataFinalDespFixa = m.MovimentacaoDataFinalDespFixa,
                MovimentacaoFaturaMesano = m.MovimentacaoFaturaMesano,
                MovimentacaoImpId = m.MovimentacaoImpId,
                MovimentacaoPagtoCart = (int?)m.MovimentacaoPagtoCart,
                MovimentacaoDataGasto = m.MovimentacaoDataGasto,
                MovimentacaoDataPagamento = m.MovimentacaoDataPagto,
                MovimentacaoDataOriginal = m.MovimentacaoDataOriginal,
                MovimentacaoDescOriginal = m.MovimentacaoDescOriginal,
                MovimentacaoConciliada = m.MovimentacaoConciliada,
                OfxTransactionId = m.OfxTransactionId,
                MovimentacaoHash = m.TransactionHash,
                MovimentacaoAnexoGxi = m.MovimentacaoAnexo,
                MovimentacaoControle = m.MovimentacaoControle,
                MovimentacaoOrigemTemplateId = (decimal?)m.MovimentacaoOrigemTemplateId,
                ContaSyncId = m.Conta != null ? m.Conta.SyncId : null,
                CategoriaSyncId = m.Categoria != null ? m.Categoria.SyncId : null,
                SubCategoriaSyncId = m.SubCategoria != null ? m.SubCategoria.SyncId : null
            })
            .ToListAsync();

        // Contraparte mascarada nas linhas compartilhadas.
        if (hasShared)
        {
            foreach (var t in rows)
            {
                // Rows owned by another user reached the caller only through a shared account.
                var isReceived = t.UsuarioId != usuarioId;
                // When masking applies, the description is replaced with its masked form and the
                // transfer origin account id is cleared. The other fields are left unchanged.
                if (SharedAccountMasking.ShouldMaskCounterparty(
                        isReceived, t.MovimentacaoTags, t.MovimentacaoTrfContaOrigemId,
                        t.UsuarioId, sharedKeys))
                {
                    t.MovimentacaoDescricao = SharedAccountMasking.MaskDescription(t.MovimentacaoDescricao);
                    t.MovimentacaoTrfContaOrigemId = null;
                }
            }
        }

        // The list may be empty when nothing changed after lastSync.
        return rows;
    }
}
