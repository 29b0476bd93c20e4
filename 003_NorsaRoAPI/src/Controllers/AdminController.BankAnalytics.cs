/*
 * Builds the admin bank analytics: per-bank account and user counts, per-bank Pluggy connection
 * counts, and the share of accounts that have a Pluggy account. Account groups are read from the
 * database first, and Pluggy connections are loaded into memory and grouped by bank name. Both
 * rankings are then joined by exact name equality, so a connector name only adds to a bank's count
 * when it matches that bank's name exactly.
 */
using System.Security.Claims;
using Google.Apis.Auth.OAuth2;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class AdminController : ControllerBase
{
    // GET /api/admin/bank-analytics — bancos populares + distribuições (agregado por banco, sem PII de transações)
    [HttpGet("bank-analytics")]
    public async Task<ActionResult<BankAnalyticsDTO>> GetBankAnalytics()
    {
        // Any failure in the queries or aggregation is logged and turned into a 500 with a generic
        // message instead of an unhandled exception.
        try
        {
            // Only non-deleted accounts with a positive BancoId are counted; users are counted
            // once per bank even if they hold several accounts there.
            var bancosComContas = await _context.Conta
                .Where(c => !c.IsDeleted && c.BancoId > 0)
                .GroupBy(c => new { c.BancoId, BancoNome = c.Banco.BancoNome, BancoPluggyHabilitado = c.Banco.BancoPluggyHabilitado })
                .Select(g => new
                {
                    g.Key.BancoId,
                    g.Key.BancoNome,
                    PluggyHabilitado = g.Key.BancoPluggyHabilitado,
                    TotalContas = g.Count(),
                    TotalUsuarios = g.Select(c => c.UsuarioId).Distinct().Count(),
                })
                .OrderByDescending(x => x.TotalUsuarios)
                .ToListAsync();

            // Pluggy conexões por banco: bancoId exato + fallback para pessoa física (bancoId=null, ConnectorName)
            var pluggyBanco = await _context.PluggyConnections
                .Where(pc => pc.Status != "DISCONNECTED" && pc.BancoId != null)
                .Select(pc => new { pc.UsuarioId, BancoNome = pc.Banco!.BancoNome })
                .ToListAsync();

            // Connections without a bank link fall back to the connector name, or "Desconhecido"
            // when that is null, so they still appear in the Pluggy ranking.
            var pluggyByConnector = await _context.PluggyConnections
                .Where(pc => pc.Status != "DISCONNECTED" && pc.BancoId == null)
                .Select(pc => new { pc.UsuarioId, BancoNome = pc.ConnectorName ?? "Desconhecido" })
                .ToListAsync();

            // The two lists can be concatenated because both projections have the same anonymous
            // type shape.
            var allPluggy = pluggyBanco.Concat(pluggyByConnector).ToList();

            var pluggyPerBank = allPluggy
                .GroupBy(pc => pc.BancoNome ?? "Desconhecido")
                .Select(g => new
                {
                    BancoNome = g.Key,
                    Conexoes = g.Count(),
                    Usuarios = g.Select(pc => pc.UsuarioId).Distinct().Count(),
                })
                .OrderByDescending(x => x.Usuarios)
                .ToList();

            // The FirstOrDefault lookup scans pluggyPerBank once per bank; a bank with no matching
            // name gets 0 connections.
            var rankingBancos = bancosComContas.Select(b => new BankRankingItem
            {
                BancoNome = b.BancoNome ?? "Sem nome",
                TotalContas = b.TotalContas,
                TotalUsuarios = b.TotalUsuarios,
                ConexoesPluggy = pluggyPerBank.FirstOrDefault(p => p.BancoNome == b.BancoNome)?.Conexoes ?? 0,
                PluggyHabilitado = b.PluggyHabilitado,
            }).ToList();

            // Items built here leave TotalContas at 0 and PluggyHabilitado false, since
            // connections carry no account data.
            var rankingPluggy = pluggyPerBank.Select(p => new BankRankingItem
            {
                BancoNome = p.BancoNome,
                TotalUsuarios = p.Usuarios,
                ConexoesPluggy = p.Conexoes,
            }).ToList();

            // Sugestões: bancos com muitos usuários mas sem Open Finance habilitado
            var bancosPopularesSemPluggy = rankingBancos
                .Where(b => !b.PluggyHabilitado && b.TotalUsuarios >= 2)
                .OrderByDescending(b => b.TotalUsuarios)
                .ToList();

            // This total includes accounts with BancoId of 0 or less, unlike the grouped query
            // above.
            var totalContas = await _context.Conta.CountAsync(c => !c.IsDeleted);
            var contasComPluggy = await _context.Conta
                .CountAsync(c => !c.IsDeleted && c.ContaPluggyId != null);

            // The percentage is rounded to one decimal: for example, 3 Pluggy accounts out of 8
            // gives 37.5, and no accounts gives 0 instead of dividing by zero.
            return new BankAnalyticsDTO
            {
                TotalBancosUsados = bancosComContas.Count,
                TotalConexoesPluggy = pluggyPerBank.Sum(p => p.Conexoes),
                PctContasComOpenFinance = totalContas > 0
                    ? Math.Round(contasComPluggy / (double)totalContas * 100, 1)
                    : 0,
                RankingBancos = rankingBancos,
                RankingPluggy = rankingPluggy,
                BancosPopularesSemPluggy = bancosPopularesSemPluggy,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro em bank-analytics");
            return StatusCode(500, new { error = "Erro ao gerar analytics de bancos" });
        }
    }
}
