/*
 * Contact message with a short id, a topic, a description and an email address.
 */
namespace NorsaRo.API.Models
{
    public class FaleConosco
    {
        public short FaleConoscoId { get; set; }

        public string FaleConoscoTopico { get; set; } = null!;

        public string FaleConoscoDescricao { get; set; } = null!;

        public string FaleConoscoEmail { get; set; } = null!;
    }
}
