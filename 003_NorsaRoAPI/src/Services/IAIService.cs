using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    public interface IAIService
    {
        /// <summary>
        /// metadata is optional and may be null.
        /// </summary>
        Task<List<OfxTransactionDTO>> ParseStatementTextAsync(string text, Dictionary<string, string>? metadata = null);

        /// <summary>
        /// Resposta do modelo a um prompt (assistente, comandos, conciliação, migração, relatório).
        /// modelo é a preferência (GEMINI_PRO, OPENAI_MINI, gpt-4o, LOCAL, ...; null = o padrão do
        /// provedor); json pede só JSON; a imagem vai junto quando o provedor lê imagens.
        /// </summary>
        Task<RespostaIa> ResponderAsync(string prompt, string? modelo = null, double temperatura = 0.2, int maxTokens = 2000,
            bool json = false, string? imagemBase64 = null, string? imagemMime = null);
    }

    /// <summary>Texto da resposta, tokens de entrada e saída, provedor e modelo que respondeu.</summary>
    public sealed record RespostaIa(string Texto, int Entrada, int Saida, string Provedor, string Modelo);
}
