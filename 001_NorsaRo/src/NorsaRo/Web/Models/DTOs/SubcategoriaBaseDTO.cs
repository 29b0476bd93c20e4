/*
 * Template subcategory tied to a base category, with description, active flag, icon, an optional
 * Pluggy category id and the parent category's description.
 */
namespace NorsaRo.Web.Models.DTOs
{
    public class SubcategoriaBaseDTO
    {
        public short SubcategoriaBaseId { get; set; }
        public short CategoriaBaseId { get; set; }
        public string? SubcategoriaBaseDes { get; set; }
        public bool SubcategoriaBaseStatus { get; set; }
        public string? Icone { get; set; }
        public string? PluggyCategoryId { get; set; }
        public string? CategoriaBaseDes { get; set; }
    }
}
