namespace NorsaRo.API.Models.DTOs;

/// <summary>
/// Análise da IA sobre a diferença entre o total da fatura e o total calculado
/// (ver <see cref="FaturaReconciliacaoDTO.AnaliseIa"/>).
/// </summary>
public class AnaliseAiDTO
{
    /// <summary>Explicação da IA para a diferença encontrada.</summary>
    public string Resumo { get; set; } = string.Empty;
}
