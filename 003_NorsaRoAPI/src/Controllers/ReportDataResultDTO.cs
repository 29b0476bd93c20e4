namespace NorsaRo.API.Models.DTOs;

/// <summary>Resposta do Report Builder: linhas cruas (campo → valor) e totais do período.</summary>
public class ReportDataResultDTO
{
    public List<string> Fields { get; set; } = new();
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    public ReportSummaryDTO Summary { get; set; } = new();
    public int TotalRows { get; set; }
}
