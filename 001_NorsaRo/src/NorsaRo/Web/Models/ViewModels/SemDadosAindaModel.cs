namespace NorsaRo.Web.Models.ViewModels;

/// <summary>
/// Estado "sem dados ainda" padronizado — pedagógico, nunca tela zerada silenciosa.
/// </summary>
public sealed class SemDadosAindaModel
{
    public string Titulo { get; set; } = "Nada para mostrar ainda";
    public string Explicacao { get; set; } = "";
    public string AcaoTexto { get; set; } = "Começar";
    /// <summary>
    /// The secondary action follows the same rule: with no URL there is no button.
    /// </summary>
    public string? AcaoUrl { get; set; } // nullable = sem botão de ação
    public string Icone { get; set; } = "bi-inbox";
    
    // Ação secundária opcional
    public string? SecundariaTexto { get; set; }
    public string? SecundariaUrl { get; set; }
}
