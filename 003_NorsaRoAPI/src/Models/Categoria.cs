/*
 * Holds a user's category with its description, type, icon bytes plus a Gxi string, and an
 * optional IconId. It carries its movements, planning entries and subcategories. SyncId and
 * IsDeleted let rows travel through sync.
 */
namespace NorsaRo.API.Models;

public class Categoria
{
    public short UsuarioId { get; set; }
    public short CategoriaId { get; set; }
    /// <summary>
    /// These strings have no initializer and are not marked nullable, so they stay null until set.
    /// </summary>
    public string CategoriaDes { get; set; }
    public byte[] CategoriaIco { get; set; }
    public string CategoriaIcoGxi { get; set; }
    public string CategoriaTipo { get; set; }
    public short? IconId { get; set; }
    public Guid? SyncId { get; set; }
    public string? PluggyCategoryId { get; set; }
    public virtual Usuario Usuario { get; set; }
    public long UpdatedAt { get; set; }         // epoch ms — preenchido pela trigger BU_CATEGORIA
    public bool IsDeleted { get; set; }         // false = ativo, true = soft delete (replaces CategoriaStatus bool)
    public virtual ICollection<Movimentacao> Movimentacaos { get; set; } = new List<Movimentacao>();
    public virtual ICollection<PlanejamentoCategoria> PlanejamentoCategoria { get; set; } = new List<PlanejamentoCategoria>();
    public virtual ICollection<SubCategoria> Subcategoria { get; set; } = new List<SubCategoria>();
}
