namespace NorsaRo.API.Models;

/// <summary>
/// Maps a user's description text to a category id and an optional subcategory id.
/// </summary>
public class CategoriaIndex
{
    public short UsuarioId { get; set; }
    public string CategoriaIndexDesc { get; set; }
    public short CategoriaIndexCatId { get; set; }
    public short? CategoriaIndexSubcatid { get; set; }

    public virtual Usuario Usuario { get; set; }
}
