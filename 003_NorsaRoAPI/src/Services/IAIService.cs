using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    public interface IAIService
    {
        /// <summary>
        /// metadata is optional and may be null.
        /// </summary>
        Task<List<OfxTransactionDTO>> ParseStatementTextAsync(string text, Dictionary<string, string>? metadata = null);
    }
}
