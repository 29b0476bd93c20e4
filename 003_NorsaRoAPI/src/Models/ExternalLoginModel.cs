/*
 * Request body carrying an identity token and the name of its provider.
 */
namespace NorsaRo.API.Models
{
    public class ExternalLoginModel
    {
        public string IdToken { get; set; } = null!;

        public string Provider { get; set; } = null!;
    }
}
