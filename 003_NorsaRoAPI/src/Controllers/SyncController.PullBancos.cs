using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using System.Text.Json;

namespace NorsaRo.API.Controllers;

public partial class SyncController : ControllerBase
{
    /// <summary>
    /// Returns the bank catalogue for sync. A null lastSync returns every bank, soft-deleted ones
    /// included, so a new client gets the full list and existing clients learn of deletions.
    /// </summary>
    private async Task<List<BancoSyncDTO>> GetAll(long? lastSync)
    {
        IQueryable<Banco> query = _context.Bancos
        .Include(b => b.BancoImportacaos)
            .AsQueryable();

        if (lastSync.HasValue)
        {
            // The strict greater-than means a bank stamped exactly at lastSync is not sent again.
            // Clients must pass the UpdatedAt of the last row they stored.
            query = query.Where(b => b.UpdatedAt > lastSync.Value);
        }

        // The projection runs in the database, and each layout and prompt field becomes its own
        // subquery. With several import rows of the same account type, FirstOrDefault with no
        // ordering may return any of them.
        var bancos = await query
            .Select(b => new BancoSyncDTO
            {
                BancoId = b.BancoId,
                BancoNome = b.BancoNome,
                BancoIcone = b.LogoUrl,
                BancoIconeBase64 = b.BancoIcone != null && b.BancoIcone.Length > 0
                    ? Convert.ToBase64String(b.BancoIcone)
                    : null,
                BancoPadrao = b.BancoPadrao,
                BancoLlmProvider = b.BancoLlmProvider,
                BancoRanking = b.BancoRanking,
                BancoPluggyHabilitado = (bool?)b.BancoPluggyHabilitado,
                BancoImportacaoTipo = b.BancoImportacaoTipo,
                BancoPrompt = b.BancoPrompt,
                PluggyConnectorId = b.PluggyConnectorId,
                CsvLayoutCC = b.BancoImportacaos
                    .Where(bi => bi.ContaTipo == "C")
                    .Select(bi => bi.CsvLayout)
                    .FirstOrDefault(),
                CsvLayoutCR = b.BancoImportacaos
                    .Where(bi => bi.ContaTipo == "R" || bi.ContaTipo == "K")
                    .Select(bi => bi.CsvLayout)
                    .FirstOrDefault(),
                AiPromptCC = b.BancoImportacaos
                    .Where(bi => bi.ContaTipo == "C")
                    .Select(bi => bi.AiPrompt)
                    .FirstOrDefault(),
                AiPromptCR = b.BancoImportacaos
                    .Where(bi => bi.ContaTipo == "R" || bi.ContaTipo == "K")
                    .Select(bi => bi.AiPrompt)
                    .FirstOrDefault(),
                BancoCNPJ = b.BancoCNPJ,
                UpdatedAt = b.UpdatedAt,
                SyncId = b.SyncId,
                IsDeleted = b.IsDeleted
            })
            .ToListAsync();

        _logger.LogInformation("[SYNC PULL] Returning {Count} bancos", bancos.Count);
        return bancos;
    }

#if OUTRO_MODELO // escrito para outro modelo (CarneLeosDeducaoVinculos, _empresaContexto, TransacaoId/ParcelamentoId); a cópia do modelo atual é GetCarneLeoDeducaoVinculo em SyncController.PullCarneLeoDeducaoVinculos.cs
    /// <summary>
    /// Like GetAll, soft-deleted links are included, so clients learn of their deletion.
    /// Links with no BancoSync are sent to every company. usuarioId is not used in the filter.
    /// </summary>
    public async Task<List<CarneLeoDeducaoVinculoSyncDTO>> GetCarneLeoDeducaoVinculosAsync(long lastSync, short usuarioId)
    {
        var entities = await _context.CarneLeosDeducaoVinculos
            .Where(v => v.UpdatedAt > lastSync
                        && (v.BancoSync == null || v.BancoSync.EmpresaId == _empresaContexto.EmpresaId))
            .ToListAsync();

        // Mapping is done after ToListAsync, in memory, because the method group cannot be
        // translated to SQL.
        return entities.Select(MapVinculoToSyncDto).ToList();
    }

    private static CarneLeoDeducaoVinculoSyncDTO MapVinculoToSyncDto(CarneLeoDeducaoVinculo v) => new()
    {
        CarneLeoDeducaoVinculoId = v.CarneLeoDeducaoVinculoId,
        TransacaoId = v.TransacaoId,
        ParcelamentoId = v.ParcelamentoId,
        CarneLeoDeducaoId = v.CarneLeoDeducaoId,
        ValorAplicado = v.ValorAplicado,
        UpdatedAt = v.UpdatedAt,
        SyncId = v.SyncId,
        IsDeleted = v.IsDeleted
    };
#endif
}
