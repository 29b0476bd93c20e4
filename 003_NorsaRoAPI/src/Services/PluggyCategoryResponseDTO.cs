namespace NorsaRo.API.DTOs;

/// <summary>Categoria do catálogo da Pluggy (GET /categories).</summary>
public class PluggyCategoryResponseDTO
{
    public string Id { get; set; } = "";
    public string Description { get; set; } = "";
    public string? DescriptionTranslated { get; set; }
    public string? ParentId { get; set; }
    public string? ParentDescription { get; set; }
}
