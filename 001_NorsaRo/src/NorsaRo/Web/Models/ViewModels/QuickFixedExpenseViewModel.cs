/*
 * Data for a minimal fixed-expense screen: account, category and subcategory lists, an onboarding
 * flag and an optional return URL.
 */
using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.Models.ViewModels;

/// <summary>ViewModel da Tela 2A — tela mínima pós-cadastro inicial.</summary>
public class QuickFixedExpenseViewModel
{
    public List<ContaDTO> Contas { get; set; } = new();
    public List<CategoriaDTO> Categorias { get; set; } = new();
    public List<SubcategoriaDTO> Subcategorias { get; set; } = new();
    public bool IsOnboarding { get; set; }
    public string? ReturnUrl { get; set; }
}
