namespace NorsaRo.API.Models;

/// <summary>
/// Holds a category with no UsuarioId, with description, status, type, icon references and an
/// optional PluggyCategoryId.
/// </summary>
public class CategoriaBase
{
    public short CategoriaBaseId { get; set; }
    public string CategoriaBaseDes { get; set; }
    public bool CategoriaBaseStatus { get; set; }
    public string CategoriaBaseTipo { get; set; }
    public short? IconId { get; set; }
    public string Icone { get; set; }
    public string? PluggyCategoryId { get; set; }
}
