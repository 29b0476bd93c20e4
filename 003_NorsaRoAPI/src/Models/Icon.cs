/*
 * Icon entry with an integer id, a description and a code string.
 */
namespace NorsaRo.API.Models
{
    public class Icon
    {
        public int IconId { get; set; }

        public string IconDes { get; set; } = null!;

        public string IconCodigo { get; set; } = null!;
    }
}
