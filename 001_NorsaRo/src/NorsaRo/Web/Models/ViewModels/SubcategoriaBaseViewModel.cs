/*
 * Form model for a base subcategory, with validation on the parent category and description, an
 * optional icon and Pluggy category id, and dropdown sources for both.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;

namespace NorsaRo.Web.Models.ViewModels
{
    public class SubcategoriaBaseViewModel
    {
        public short SubcategoriaBaseId { get; set; }

        [Required(ErrorMessage = "A categoria base é obrigatória")]
        [Display(Name = "Categoria Base")]
        public short CategoriaBaseId { get; set; }

        /// <summary>
        /// StringLength caps the description at 100 characters and the icon at 50; longer input
        /// fails validation.
        /// </summary>
        [Required(ErrorMessage = "A descrição é obrigatória")]
        [StringLength(100)]
        [Display(Name = "Descrição")]
        public string SubcategoriaBaseDes { get; set; } = null!;

        [Display(Name = "Ícone Bootstrap")]
        [StringLength(50)]
        public string? Icone { get; set; }

        [Display(Name = "ID Categoria Pluggy")]
        public string? PluggyCategoryId { get; set; }

        [Display(Name = "Status")]
        public bool SubcategoriaBaseStatus { get; set; } = true;

        /// <summary>
        /// Both dropdown sources stay null until the page code fills them.
        /// </summary>
        public SelectList? CategoriasList { get; set; }
        public List<PluggyCategorySelectItem>? PluggyCategoriesList { get; set; }
        public string? CategoriaBaseDes { get; set; }
    }
}
