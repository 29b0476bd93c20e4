/*
 * Holds a plan id, a category id and a decimal value together.
 */
namespace NorsaRo.Web.Controllers;

public class PlanCategoryMetaRequest
{
    public short PlanId { get; set; }
    public short CategoriaId { get; set; }
    public decimal Valor { get; set; }
}
