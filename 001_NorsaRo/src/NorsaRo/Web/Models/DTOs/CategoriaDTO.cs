namespace NorsaRo.Web.Models.DTOs;

/// <summary>
/// Categoria do usuário como a API devolve em api/Categorias.
/// </summary>
public class CategoriaDTO
{
    public short CategoriaId { get; set; }
    public short UsuarioId { get; set; }
    public string CategoriaDes { get; set; } = string.Empty;
    public string CategoriaTipo { get; set; } = string.Empty;
    public string? CategoriaIcoGxi { get; set; }
    public short? IconId { get; set; }
    public string? PluggyCategoryId { get; set; }
    public bool IsDeleted { get; set; }
    /// <summary>Preenchido pela Web na listagem, não vem da API.</summary>
    public int MovimentacaoCount { get; set; }
}

/// <summary>
/// Categoria base (modelo comum a todos os usuários).
/// </summary>
public class CategoriaBaseDTO
{
    public short CategoriaBaseId { get; set; }
    public string CategoriaBaseDes { get; set; } = string.Empty;
    public bool CategoriaBaseStatus { get; set; }
    public string CategoriaBaseTipo { get; set; } = string.Empty;
    public short? IconId { get; set; }
    public string? Icone { get; set; }
    public string? PluggyCategoryId { get; set; }
}
