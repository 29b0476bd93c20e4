/*
 * Lists the kinds of marketing message template.
 */
namespace NorsaRo.Web.Models.DTOs
{
    public enum MarketingTemplateType
    {
        General,
        Promotion,
        Warning,
        Activation
    }
}
