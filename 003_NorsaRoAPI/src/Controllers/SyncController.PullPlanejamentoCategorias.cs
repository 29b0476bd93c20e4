/*
 * Two private helpers read one user's planning-category and planning-subcategory rows through the
 * controller's _context and project them into sync DTOs. Each DTO carries the SyncId of its parent
 * rows next to the numeric keys, so a client can link records by SyncId. Both queries filter by
 * usuarioId and send UpdatedAt as 0 and IsDeleted as false. Neither depends on the other, so they
 * can be called in any order.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using System.Security.Claims;
using NorsaRo.API;
using NorsaRo.API.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{
    public partial class SyncController : ControllerBase
    {
        /// <summary>
        /// Returns all PlanejamentoCategoria rows of the user. PcValorPlanejado copies
        /// PlanejamentoCategoriaValor but turns null into 0m, while PlanejamentoCategoriaValor
        /// itself keeps the null; for example, a null value is sent as 0m and null.
        /// </summary>
        private async Task<List<PlanejamentoCategoriaSyncDTO>> GetPlanejamentoCategoriasAsync(short usuarioId)
        {
            // The query runs in the database when ToListAsync is awaited, and the parent SyncIds
            // are read through the Planejamento and Categoria navigations inside the projection.
            return await _context.PlanejamentoCategoria
                .Include(pc => pc.Planejamento)
                .Include(pc => pc.Categoria)
                .Where(pc => pc.UsuarioId == usuarioId)
                .Select(pc => new PlanejamentoCategoriaSyncDTO
                {
                    UsuarioId = pc.UsuarioId,
                    PlanejamentoId = (int)pc.PlanejamentoId,
                    CategoriaId = (int)pc.CategoriaId,
                    PcValorPlanejado = pc.PlanejamentoCategoriaValor ?? 0m,
                    PlanejamentoCategoriaValor = pc.PlanejamentoCategoriaValor,
                    PlanejamentoCategoriaTotalApur = pc.PlanejamentoCategoriaTotalApur,
                    PlanejamentoCategoriaPercentua = pc.PlanejamentoCategoriaPercentua,
                    IsPlanejamentoCategoriaPercent = pc.IsPlanejamentoCategoriaPercent,
                    UpdatedAt = 0,
                    IsDeleted = false,
                    SyncId = pc.SyncId,
                    PlanejamentoSyncId = pc.Planejamento.SyncId,
                    CategoriaSyncId = pc.Categoria.SyncId,
                })
                .ToListAsync();
        }

        /// <summary>
        /// Does the same for subcategory plans, with PscValorPlanejado taken from
        /// PlanejamentoSubCategoriaMetaGa or 0m when that is null.
        /// </summary>
        private async Task<List<PlanejamentoSubCategoriaSyncDTO>> GetPlanejamentoSubCategoriasAsync(short usuarioId)
        {
            // PlanejamentoSyncId is reached through PlanejamentoCategoria. CategoriaSyncId is null
            // when the subcategory or its category is missing, and SubCategoriaSyncId is null when
            // the subcategory is missing.
            return await _context.PlanejamentoSubCategoria
                .Include(psc => psc.PlanejamentoCategoria).ThenInclude(pc => pc.Planejamento)
                .Include(psc => psc.SubCategoria).ThenInclude(sc => sc.Categoria)
                .Where(psc => psc.UsuarioId == usuarioId)
                .Select(psc => new PlanejamentoSubCategoriaSyncDTO
                {
                    UsuarioId = psc.UsuarioId,
                    PlanejamentoId = (int)psc.PlanejamentoId,
                    CategoriaId = (int)psc.CategoriaId,
                    SubcategoriaId = (int)psc.SubcategoriaId,
                    PscValorPlanejado = psc.PlanejamentoSubCategoriaMetaGa ?? 0m,
                    PlanejamentoSubCategoriaMetaGa = psc.PlanejamentoSubCategoriaMetaGa,
                    PlanejamentoSubCategoriaNotifi = psc.PlanejamentoSubCategoriaNotifi,
                    PlanejamentoSubCategoriaGastoV = psc.PlanejamentoSubCategoriaGastoV,
                    UpdatedAt = 0,
                    IsDeleted = false,
                    SyncId = psc.SyncId,
                    PlanejamentoSyncId = psc.PlanejamentoCategoria.Planejamento.SyncId,
                    CategoriaSyncId = psc.SubCategoria != null && psc.SubCategoria.Categoria != null ? psc.SubCategoria.Categoria.SyncId : null,
                    SubCategoriaSyncId = psc.SubCategoria != null ? psc.SubCategoria.SyncId : null,
                })
                .ToListAsync();
        }
    }
}
