/*
 * Entity for a timestamped message about one email recipient, which it references by the pair
 * EmailEnviadoId and EmailEnviadoDestinatarioEmail.
 */
using System;

namespace NorsaRo.API.Models
{
    public class EmailEnviadoDestinatarioMensagem
    {
        public int EmailEnviadoId { get; set; }

        public string EmailEnviadoDestinatarioEmail { get; set; } = null!;

        public DateTime EmailEnviadoDestMensagemData { get; set; }

        public string EmailEnviadoDestMensagemMsg { get; set; } = null!;

        public virtual EmailEnviadoDestinatario EmailEnviadoDestinatario { get; set; } = null!;
    }
}
