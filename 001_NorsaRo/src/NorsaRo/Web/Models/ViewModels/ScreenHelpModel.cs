/*
 * Settings for a screen help button: id, title, body partial name, button label and extra CSS
 * class.
 */
namespace NorsaRo.Web.Models.ViewModels;

public class ScreenHelpModel
{
    public string Id { get; set; } = ""; // "conceito", "cadastros", etc.
    public string Title { get; set; } = "";
    public string BodyPartial { get; set; } = ""; // "_HelpConceito"
    public string ButtonTitle { get; set; } = "Como funciona esta tela?";
    public string ButtonExtraClass { get; set; } = "";
}
