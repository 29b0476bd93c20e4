namespace NorsaRo.API.Models.DTOs;

/// <summary>Movimentação do mês em formato resumido, na tela de detalhe do orçamento.</summary>
public class BudgetTransactionDTO
{
    /// <summary>Data da movimentação como texto (yyyy-MM-dd).</summary>
    public string Date { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Value { get; set; }
    public string CategoriaNome { get; set; } = string.Empty;
    public string? SubcategoriaNome { get; set; }
    public string? ContaNome { get; set; }
    /// <summary>True para lançamento previsto (despesa fixa ainda não lançada).</summary>
    public bool IsVirtual { get; set; }
}
