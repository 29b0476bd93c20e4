namespace NorsaRo.Web.Models.DTOs;

/// <summary>
/// DTO para criação rápida de despesa fixa
/// </summary>
public class QuickFixedExpenseDTO
{
    public string Descricao { get; set; } = string.Empty;
    /// <summary>
    /// Days past the end of a short month need handling, for example 31 in February.
    /// </summary>
    public int DiaVencimento { get; set; } // Dia do mês (1-31)
    public decimal Valor { get; set; }
    public short ContaId { get; set; }
    /// <summary>
    /// Owner of the expense, which may differ from the current user on a shared account.
    /// </summary>
    public short OwnerUsuarioId { get; set; }
    public short CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    /// <summary>
    /// When null, the expense repeats with no end date.
    /// </summary>
    public DateTime? DataFinal { get; set; } // Opcional: última ocorrência
    public string? Observacao { get; set; }
}

/// <summary>
/// Request para criar múltiplas despesas fixas de uma vez
/// </summary>
public class BatchQuickFixedExpenseRequestDTO
{
    /// <summary>
    /// Batch of expenses created together; an empty list creates nothing.
    /// </summary>
    public List<QuickFixedExpenseDTO> Despesas { get; set; } = new();
}
