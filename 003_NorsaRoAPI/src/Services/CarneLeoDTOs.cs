/*
 * Plain data classes with no logic. One holds a category/subcategory pair with flags for whether
 * it counts as taxable income or as a deduction. One holds a month's tax result: totals, rate, tax
 * due, payment due date and payment state. The last is the line item listed under either receipts
 * or deductions.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;

namespace NorsaRo.API.Services;

public class CarneLeoConfigDTO
{
    public short CategoriaId { get; set; }
    public short SubcategoriaId { get; set; }
    public string CategoriaNome { get; set; } = null!;
    public string SubcategoriaNome { get; set; } = null!;
    public bool IsTributavel { get; set; }
    public bool IsDeducao { get; set; }
}

public class CarneLeoCalculationResultDTO
{
    /// <summary>
    /// The month is stored as one int; its layout is set by whoever fills it in.
    /// </summary>
    public int MesAno { get; set; }
    public decimal ReceitaTributavel { get; set; }
    public decimal DeducaoTotal { get; set; }
    public decimal BaseCalculo { get; set; }
    public decimal Aliquota { get; set; }
    public decimal IRDevido { get; set; }
    public DateTime VencimentoDARF { get; set; }
    public bool Pago { get; set; }
    public DateTime? DataPagamento { get; set; }
    
    /// <summary>
    /// Both lists start empty rather than null, so callers can add or iterate without a null check.
    /// </summary>
    public List<CarneLeoItemDTO> ItensReceita { get; set; } = new();
    public List<CarneLeoItemDTO> ItensDeducao { get; set; } = new();
}

public class CarneLeoItemDTO
{
    public DateTime Data { get; set; }
    public string Descricao { get; set; } = null!;
    public decimal Valor { get; set; }
    public string Categoria { get; set; } = null!;
}
