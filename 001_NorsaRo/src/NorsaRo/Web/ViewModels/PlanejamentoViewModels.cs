using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.ViewModels;

/// <summary>
/// Painel de um planejamento no mês (api/Planejamentos/{id}/dashboard-detail).
/// </summary>
public class BudgetDetailViewModel : NorsaRo.API.Models.DTOs.BudgetDetailResponseDTO
{
}

/// <summary>
/// Lista de planejamentos do mês, com os totais e, no V2, o painel de cada um por PlanejamentoId.
/// </summary>
public class PlanejamentoIndexViewModel
{
    public List<PlanejamentoSummaryDTO> Plans { get; set; } = new();
    public int SelectedMonth { get; set; }
    public int SelectedYear { get; set; }
    public List<int> Years { get; set; } = new();
    public string? SearchTerm { get; set; }
    public decimal TotalPlanejado { get; set; }
    public decimal TotalRealizado { get; set; }
    public decimal RendaMes { get; set; }
    public Dictionary<short, BudgetDetailViewModel> PlanDetails { get; set; } = new();
}
