using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Llm;

/// <summary>Painel admin de uso de LLM: consumo, custo e rótulos por plano.</summary>
public interface ILlmPainelService
{
    Task<AdminLlmPainelDTO> MontarAsync(DateTime? de, DateTime? ate, string? recurso, CancellationToken ct = default);
}
