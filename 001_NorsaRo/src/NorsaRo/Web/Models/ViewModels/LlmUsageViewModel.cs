/*
 * Page state for LLM usage: filters, the panel, legacy rows, a total and an error text.
 */
using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.Models.ViewModels;

public class LlmUsageViewModel
{
    public AdminLlmPainelDTO? Painel { get; set; }
    public List<AdminLlmUsageDTO> Items { get; set; } = new();
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Provider { get; set; }
    public string? UserEmail { get; set; }
    public string? Recurso { get; set; }
    public decimal TotalCost { get; set; }
    public string? Erro { get; set; }

    /// <summary>
    /// Returns 0 when Painel is null, so amounts shown before the panel is set read as zero.
    /// </summary>
    public decimal EmReais(decimal usd) => Painel != null ? usd * Painel.UsdBrl : 0m;
}
