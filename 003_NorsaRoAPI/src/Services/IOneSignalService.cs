/*
 * Declares one push send to a short user id with title, message and optional data, returning a
 * bool.
 */
namespace NorsaRo.API.Services
{
    public interface IOneSignalService
    {
        Task<bool> EnviarNotificacaoAsync(short usuarioId, string titulo, string mensagem, Dictionary<string, string>? dados = null);
    }
}
