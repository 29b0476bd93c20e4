using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Models;
 #pragma warning disable CS1591

namespace NorsaRo.API.Controllers;

public partial class AdminController : ControllerBase
{
    [HttpPost("users/{id}/anonymize")]
    public async Task<IActionResult> AnonymizeUser(short id)
    {
        var idClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
        // The parse result is discarded, so a missing or non-numeric claim leaves adminId at 0 and
        // the audit records admin 0.
        _ = short.TryParse(idClaim, out var adminId);

        var user = await _context.Usuarios.FindAsync(id);
        if (user is null) return NotFound();

        // Gate 1: block if user is still active (must be deactivated/soft-deleted first)
        if (user.UsuarioStatus)
            return Conflict(new { message = "Usuário ainda está ativo. Somente usuários desativados podem ser anonimizados." });

        // Gate 2: block if already anonymized
        if (user.UsuarioEmail?.StartsWith("deleted_") == true)
            return Conflict(new { message = "Usuário já foi anonimizado." });

        // Gate 3: 5-year retention window — Brazilian Receita Federal IRPF obligation
        var exclusionLog = await _context.UsuarioExclusaoLogs
            .Where(l => l.UsuarioId == id)
            .OrderByDescending(l => l.ExclusaoData)
            .FirstOrDefaultAsync();

        // A missing exclusion log also blocks, so a deactivated user with no exclusion record can
        // never be anonymized. The newest log is the one compared.
        if (exclusionLog is null || exclusionLog.ExclusaoData > DateTime.UtcNow.AddYears(-5))
            return Conflict(new { message = "Janela de retenção de 5 anos ainda não atingida. Anonimização bloqueada por obrigação fiscal." });

        // Anonymize personal data
        user.UsuarioCpf          = $"ANON_{user.UsuarioId:D6}";
        user.UsuarioCpfHash      = null;
        // Gate 2 detects a repeat call by the "deleted_" prefix, so this format must keep that
        // prefix.
        user.UsuarioEmail        = $"deleted_{user.UsuarioId}@anonymized.norsaro.local";
        user.UsuarioNome         = "Usuário";
        user.UsuarioSobrenome    = "Anonimizado";
        user.UsuarioCelular      = string.Empty;
        user.UsuarioTelefone     = string.Empty;
        user.UsuarioDataNascimento = new DateTime(1900, 1, 1);
        user.UsuarioFoto         = Array.Empty<byte>();
        user.UsuarioGenero       = "O";

        // Strip IP from consent records (sensitive linkage preserved, network identifier removed)
        var consents = await _context.UsuarioConsentimentos
            .Where(c => c.UsuarioId == id)
            .ToListAsync();
        foreach (var c in consents)
        {
            c.IP = null;
            c.UserAgent = null;
            c.Contexto = null;
        }

        // Audit entry
        var maxExistingLog = await _context.UsuarioLogs
            .Where(l => l.UsuarioId == user.UsuarioId)
            .MaxAsync(l => (int?)l.UsuarioLogId) ?? 0;
        // Log IDs count per user, taken as that user's current maximum plus one (so 0 becomes 1
        // for a user with no logs, and 7 becomes 8). Two anonymizations running at once for the
        // same user could compute the same value.
        var nextLogId = maxExistingLog + 1;
        // The audit time is UTC shifted back three hours, so UsuarioLogData holds the date at that
        // offset and may differ from the UTC date near midnight.
        var logNow = DateTime.UtcNow.AddHours(-3);

        _context.UsuarioLogs.Add(new UsuarioLog
        {
            UsuarioId        = user.UsuarioId,
            UsuarioLogId     = nextLogId,
            UsuarioLogChave  = "ANONIMIZADO",
            UsuarioLogValor  = $"Anonimizado por admin {adminId}",
            UsuarioLogData   = logNow.Date,
            UsuarioLogDataHora = logNow,
            UsuarioLogValorNum = adminId,
        });

        // The user changes, the consent changes and the audit entry are saved in one call, so the
        // audit row lands only if the anonymization does.
        await _context.SaveChangesAsync();

        _logger.LogInformation("[LGPD] User {UserId} anonymized by admin {AdminId}",
            id, adminId);

        return Ok(new { message = "Usuário anonimizado com sucesso." });
    }

    [HttpGet("webhook-log/cleanup-preview")]
    public async Task<IActionResult> WebhookLogCleanupPreview(int days = 365)
    {
        // The 30-day floor is the same as in WebhookLogCleanup, so a preview always matches a
        // cleanup that is allowed.
        if (days < 30) return BadRequest(new { message = "Mínimo 30 dias de retenção." });
        // The cutoff is recomputed on every call, so a later cleanup can remove slightly more rows
        // than the preview counted.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        var eligible = await _context.WebhooksRecebidos.CountAsync(w => w.RecebidoEm < cutoff);
        var byType = await _context.WebhooksRecebidos
            .Where(w => w.RecebidoEm < cutoff)
            .GroupBy(w => w.Tipo)
            .Select(g => new { tipo = g.Key, count = g.Count() })
            .OrderByDescending(g => g.count)
            .ToListAsync();
        return Ok(new { eligible, cutoff, retentionDays = days, byType });
    }

    [HttpPost("webhook-log/cleanup")]
    public async Task<IActionResult> WebhookLogCleanup(int days = 365)
    {
        if (days < 30) return BadRequest(new { message = "Mínimo 30 dias de retenção." });
        var cutoff = DateTime.UtcNow.AddDays(-days);
        // ExecuteDeleteAsync runs directly in the database. It bypasses the change tracker and
        // does not wait for SaveChanges.
        var deleted = await _context.WebhooksRecebidos
            .Where(w => w.RecebidoEm < cutoff)
            .ExecuteDeleteAsync();
        var adminIdRaw = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
        _logger.LogInformation("[LGPD] WebhookRecebido cleanup: {Count} linhas > {Days}d deletadas por admin {AdminId}",
            deleted, days, adminIdRaw);
        return Ok(new { deleted, cutoff, retentionDays = days });
    }

    // ── Desktop client analytics ────────────────────────────────────────

#if NR_LEFT_OUT // reads ClientInstallProfiles, a table of another data model; api/Admin/vinculos-desktop (AdminController.DesktopVinculos) reports the same DesktopVinculos
    // Detecta máquinas compartilhadas entre perfis de usuários diferentes
    [HttpGet("desktop/vinculos")]
    public async Task<IActionResult> DesktopVinculos(CancellationToken ct = default)
    {
        // A mesma máquina física tem MachineSeedHash consistente; sem ele, cai no InstalacaoPerfilId.
        var maquinas = await _context.ClientInstallProfiles.AsNoTracking()
            .Where(p => p.DeletedAt == null)
            .Select(p => new
            {
                p.InstalacaoPerfilId,
                p.UsuarioId,
                p.MachineId,
                p.MachineSeedHash,
                p.AmbienteNomeMaquina,
                p.AmbienteNomeComputadorHash,
                p.InstaladoEm,
                p.UltimoSync,
            })
            .ToListAsync(ct);

        // Rows without a seed hash get a per-profile key, so they never group with another profile
        // and never show as shared. Only keys with two or more distinct UsuarioIds are kept.
        var grupos = maquinas
            .GroupBy(m => MachineIdentity(m.MachineSeedHash, m.InstalacaoPerfilId), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(x => x.UsuarioId).Distinct().Count() > 1)
            .Select(g => new
            {
                maquina = g.Key,
                descricao = g
                    .Where(x => !string.IsNullOrWhiteSpace((string?)x.AmbienteNomeMaquina))
                    .Select(x => (string?)x.AmbienteNomeMaquina)
                    .FirstOrDefault()
                    ?? g.Where(x => !string.IsNullOrWhiteSpace((string?)x.AmbienteNomeComputadorHash))
                        .Select(x => (string?)x.AmbienteNomeComputadorHash)
                        .FirstOrDefault(),
                usuarios = g
                    .GroupBy(x => x.UsuarioId)
                    .Select(u => new
                    {
                        usuarioId = u.Key,
                        perfis = u.Select(p => new
                        {
                            p.InstalacaoPerfilId,
                            p.MachineId,
                            p.MachineSeedHash,
                            p.InstaladoEm,
                            p.UltimoSync,
                        }).ToList(),
                        ultimoSync = u.Max(p => (DateTime?)p.UltimoSync),
                    })
                    .OrderByDescending(v => v.ultimoSync ?? DateTime.MinValue)
                    .ToList(),
            })
            .OrderByDescending(g => g.usuarios.First().ultimoSync ?? DateTime.MinValue)
            .ToList();

        return Ok(new
        {
            total = grupos.Count,
            grupos,
        });
    }
#endif

    /// <summary>
    /// For billId 2 the yearly amount is spread over 12 months (1200.00 becomes 100.00, and 100
    /// becomes 8.33). Any other value is taken as already monthly.
    /// </summary>
    internal static decimal MonthlyValue(short billId, decimal valor)
        => billId == 2 ? Math.Round(valor / 12m, 2) : valor;

    internal static string MachineIdentity(string? seed, Guid perfil)
        => !string.IsNullOrWhiteSpace(seed) ? seed : "perfil:" + perfil.ToString("N");

    /// <summary>
    /// Null or blank values fall into one "(nao informado)" bucket. The counts come out largest
    /// first.
    /// </summary>
    internal static object[] CountByValue(IEnumerable<string?> valores)
        => valores
            .Select(v => string.IsNullOrWhiteSpace(v) ? "(nao informado)" : v)
            .GroupBy(v => v)
            .OrderByDescending(g => g.Count())
            .Select(g => (object)new { valor = g.Key, total = g.Count() })
            .ToArray();
}
