/*
 * Key-value pair made of a string id and a string value.
 */
namespace NorsaRo.API.Models
{
    public class Gxparameter
    {
        public string Gxparid { get; set; }

        public string Gxparvalue { get; set; }
    }
}
