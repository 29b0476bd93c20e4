using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using OtpNet;

namespace NorsaRo.API.Controllers
{
    public partial class SyncController : ControllerBase
    {
        // ── Autoria das movimentações compartilhadas ──────────────────────────
        private async Task<List<MovimentacaoAutoriaSyncDTO>> GetAutoriasCompartilhadas(long lastSync, List<long> sharedKeys)
        {
            // With no shared keys, skip the query and return an empty list.
            if (sharedKeys.Count == 0)
                return new List<MovimentacaoAutoriaSyncDTO>();

            // Each shared key packs the owner id above the last five digits, so dividing by 100000
            // yields the owner; key 1200045 gives owner 12. Rows are then kept only when their
            // movement is in one of the shared accounts, as in the movements pull.
            var ownerIds = sharedKeys
                .Select(k => (short)(k / 100000L))
                .Distinct()
                .ToList();

            // A lastSync of 0 returns every row for these owners. The left join keeps rows whose
            // creator is null or has no user, with CriadoPorNome left null.
            return await (
                from a in _context.MovimentacaoAutorias
                where (lastSync == 0 || a.UpdatedAt > lastSync) && ownerIds.Contains(a.OwnerUsuarioId)
                    && a.Movimentacao.ContaId != null && sharedKeys.Contains((long)a.OwnerUsuarioId * 100000L + (long)a.Movimentacao.ContaId.Value)
                join u in _context.Usuarios on a.CriadoPorUsuarioId equals (short?)u.UsuarioId into uj
                from u in uj.DefaultIfEmpty()
                select new MovimentacaoAutoriaSyncDTO
                {
                    OwnerUsuarioId          = a.OwnerUsuarioId,
                    MovimentacaoId          = (long)a.MovimentacaoId,
                    CriadoPorUsuarioId      = a.CriadoPorUsuarioId,
                    CriadoPorNome           = u != null ? u.UsuarioNome : null,
                    AtualizadoPorUsuarioId  = a.AtualizadoPorUsuarioId,
                    SyncId                  = a.SyncId,
                    UpdatedAt               = a.UpdatedAt,
                    IsDeleted               = a.IsDeleted
                })
                .ToListAsync();
        }
    }
}
