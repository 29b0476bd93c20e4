/*
 * A user's subcategory under a category, with a soft-delete flag, an icon and a count of movements
 * that reference it.
 */
namespace NorsaRo.Web.Models.DTOs
{
    public class SubcategoriaDTO
    {
        public short SubcategoriaId { get; set; }
        public short UsuarioId { get; set; }
        public short CategoriaId { get; set; }
        public string? SubcategoriaDes { get; set; }
        public bool IsDeleted { get; set; }
        public string? SubcategoriaIcoGxi { get; set; }
        public int MovimentacaoCount { get; set; }
    }
}
