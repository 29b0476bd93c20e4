/*
 * Declares error and info logging by int user id, module, type and content. Only the error method
 * takes an optional error string.
 */
using NorsaRo.API.Data;

namespace NorsaRo.API.Services
{
    public interface ISystemLogService
    {
        Task LogErrorAsync(int usuarioId, string modulo, string tipo, string conteudo, string? erro = null);
        Task LogInfoAsync(int usuarioId, string modulo, string tipo, string conteudo);
    }
}
