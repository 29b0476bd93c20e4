/*
 * Entity for one recipient of an EmailEnviado, with address, name and a status flag. Its message
 * rows point back to it by EmailEnviadoId together with EmailEnviadoDestinatarioEmail, and that
 * collection starts empty.
 */
using System.Collections.Generic;

namespace NorsaRo.API.Models
{
    public class EmailEnviadoDestinatario
    {
        public int EmailEnviadoId { get; set; }

        public string EmailEnviadoDestinatarioEmail { get; set; } = null!;

        public string EmailEnviadoDestinatarioNome { get; set; } = null!;

        public bool EmailEnviadoDestinatarioStatus { get; set; }

        public virtual EmailEnviado EmailEnviado { get; set; } = null!;

        public virtual ICollection<EmailEnviadoDestinatarioMensagem> EmailEnviadoDestinatarioMensags { get; set; } = new List<EmailEnviadoDestinatarioMensagem>();
    }
}
