/*
 * Entity for one outgoing email: subject, text, sender, template, send status, send date and
 * attempt count. Its attachment and recipient collections start as empty lists, so callers can add
 * to them without a null check, and each child row points back through EmailEnviadoId.
 */
using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models
{
    public class EmailEnviado
    {
        public int EmailEnviadoId { get; set; }

        public DateTime EmailEnviadoData { get; set; }

        public string EmailEnviadoAssunto { get; set; } = null!;

        public string EmailEnviadoTxto { get; set; } = null!;

        public string EmailEnviadoFromNome { get; set; } = null!;

        public string EmailEnviadoFromEmail { get; set; } = null!;

        public string EmailEnviadoTemplate { get; set; } = null!;

        public short EmailEnviadoStatusEnvio { get; set; }

        public DateTime EmailEnviadoDataEnvio { get; set; }

        public string EmailEnviadoMensagem { get; set; } = null!;

        /// <summary>
        /// Nullable, so null is distinct from zero attempts.
        /// </summary>
        public short? EmailEnviadoTantativasenvio { get; set; }

        public virtual ICollection<EmailEnviadoAnexo> EmailEnviadoAnexos { get; set; } = new List<EmailEnviadoAnexo>();

        public virtual ICollection<EmailEnviadoDestinatario> EmailEnviadoDestinatarios { get; set; } = new List<EmailEnviadoDestinatario>();
    }
}
