/*
 * Entity for one attachment of an EmailEnviado, with the file path, display name and a status
 * flag, linked by EmailEnviadoId.
 */
namespace NorsaRo.API.Models
{
    public class EmailEnviadoAnexo
    {
        public int EmailEnviadoId { get; set; }

        public string EmailEnviadoAnexoPath { get; set; } = null!;

        public string EmailEnviadoAnexoNome { get; set; } = null!;

        public bool EmailEnviadoAnexoStatus { get; set; }

        public virtual EmailEnviado EmailEnviado { get; set; } = null!;
    }
}
