/*
 * Writes application log rows to the LogSistema table through the database context. Info entries
 * go through the same path as errors, with no error text. Save failures are caught and sent to the
 * ILogger, so callers never get an exception from logging.
 */
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services;

public class SystemLogService : ISystemLogService
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<SystemLogService> _logger;

    public SystemLogService(AlvaVanContext context, ILogger<SystemLogService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Module and type are cut to their first 50 characters, while content and error are stored at
    /// full length. A null module or type throws inside the try, so the entry is reported to the
    /// ILogger instead of the table. SaveChangesAsync also saves any other pending changes tracked
    /// by the same context.
    /// </summary>
    public async Task LogErrorAsync(int usuarioId, string modulo, string tipo, string conteudo, string? erro = null)
    {
        try
        {
            var logEntry = new LogSistema
            {
                Data = DateTimeHelper.Now,
                UsuarioId = usuarioId,
                Modulo = modulo.Length > 50 ? modulo.Substring(0, 50) : modulo,
                Tipo = tipo.Length > 50 ? tipo.Substring(0, 50) : tipo,
                Conteudo = conteudo,
                Erro = erro
            };

            _context.LogSistemas.Add(logEntry);
            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Fallback logger to console if DB is completely unreachable
            _logger.LogError(ex, "[SYSTEM LOG] Failed to write to LogSistema table");
        }
    }

    public async Task LogInfoAsync(int usuarioId, string modulo, string tipo, string conteudo)
    {
        // An info entry is an error-path row whose Erro is null.
        await LogErrorAsync(usuarioId, modulo, tipo, conteudo, null);
    }
}
