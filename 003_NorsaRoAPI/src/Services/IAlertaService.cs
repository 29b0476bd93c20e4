/*
 * Declares alert creation and sending, unread listing and counting, marking as read, deletion,
 * settings and the checks that produce alerts. User ids are int in some methods and short in
 * others. A short converts implicitly to int, so a caller holding a short can use either group.
 */
using NorsaRo.API.Models;

namespace NorsaRo.API.Services
{
    public interface IAlertaService
    {
        /// <summary>
        /// Returns a bool, and the optional data dictionary defaults to null.
        /// </summary>
        Task<bool> CriarEEnviarAlertaAsync(int usuarioId, string tipo, string titulo, string mensagem, Dictionary<string, string>? dados = null);
        Task<List<AlertaUsuario>> ObterAlertasNaoLidosAsync(int usuarioId);
        Task<int> ContarAlertasNaoLidosAsync(int usuarioId);
        Task<bool> MarcarComoLidoAsync(int alertaId, int usuarioId);
        Task<ConfiguracaoAlerta> ObterConfiguracaoAsync(int usuarioId);
        Task<bool> AtualizarConfiguracaoAsync(ConfiguracaoAlerta configuracao);
        Task<bool> AtualizarFcmTokenAsync(int usuarioId, string fcmToken);
        /// <summary>
        /// apenasNaoLidos is a nullable bool defaulting to null, and limite defaults to 50.
        /// </summary>
        Task<List<AlertaUsuario>> ListarAlertasAsync(short usuarioId, bool? apenasNaoLidos = null, int limite = 50);
        Task<AlertaUsuario> ObterAlertaAsync(int alertaId, short usuarioId);
        Task<int> ContarNaoLidosAsync(short usuarioId);
        Task<int> MarcarTodosComoLidosAsync(short usuarioId);
        Task<bool> ExcluirAlertaAsync(int alertaId, short usuarioId);
        Task<int> ExcluirTodosAlertasAsync(short usuarioId);
        Task<ConfiguracaoAlerta> SalvarConfiguracaoAsync(ConfiguracaoAlerta config);
        /// <summary>
        /// The combined call and each separate Verificar method return an int.
        /// </summary>
        Task<int> ExecutarTodasVerificacoesAsync(short usuarioId);
        Task<int> VerificarAlertasVencimentoAsync(short usuarioId);
        Task<int> VerificarAlertasOrcamentoAsync(short usuarioId);
        Task<int> VerificarAlertasSaldoBaixoAsync(short usuarioId);
        Task<int> VerificarAlertasFaturaCartaoAsync(short usuarioId);
    }
}
