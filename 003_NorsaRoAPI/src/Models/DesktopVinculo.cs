/*
 * Entity for the DesktopVinculo table, one row per trusted desktop link between a user and an
 * installation profile. Status and RevogadoMotivo take their values from the string constants
 * declared here, and EstaVivo reads Status to decide whether the link is live. Besides the current
 * refresh-token hash, a row can keep the previous hash, with its own expiry in AnteriorValidoAte.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorsaRo.API.Models
{
    /// <summary>
    /// Um vinculo eh a instalacao confiada do desktop: o par
    /// (usuario, dispositivo). Guarda APENAS hashes — a apresentacao em
    /// claro do refresh token so acontece no corpo da resposta do
    /// /desktop/auth.
    /// </summary>
    [Table("DesktopVinculo")]
    public class DesktopVinculo
    {
        /// <summary>
        /// Only StatusAtivo makes EstaVivo true, and it is also the default Status of a new
        /// instance.
        /// </summary>
        public const string StatusAtivo = "ATIVO";
        public const string StatusRevogado = "REVOGADO";
        public const string StatusSubstituido = "SUBSTITUIDO";
        public const string StatusComprometido = "COMPROMETIDO";

        /// <summary>
        /// Reason codes written to RevogadoMotivo, which allows at most 40 characters.
        /// </summary>
        public const string MotivoUsuario = "USUARIO";
        public const string MotivoReuso = "REUSO";
        public const string MotivoSubstituido = "SUBSTITUIDO";
        public const string MotivoDesktop = "DESKTOP";

        [Key]
        public int VinculoId { get; set; }

        public short UsuarioId { get; set; }

        public Guid InstalacaoPerfilId { get; set; }

        [MaxLength(60)]
        public string? Apelido { get; set; }

        [MaxLength(40)]
        public string? SistemaOperacional { get; set; }

        [MaxLength(20)]
        public string? AppVersao { get; set; }

        [MaxLength(64)]
        public string? MachineSeedHash { get; set; }

        [MaxLength(64)]
        public string RefreshTokenHash { get; set; } = "";

        [MaxLength(64)]
        public string? RefreshTokenAnteriorHash { get; set; }

        public DateTime? AnteriorValidoAte { get; set; }

        public int Geracao { get; set; } = 1;

        [MaxLength(20)]
        public string Status { get; set; } = StatusAtivo;

        public DateTime CriadoEm { get; set; }

        [MaxLength(45)]
        public string? CriadoIp { get; set; }

        public DateTime? UltimoUsoEm { get; set; }

        [MaxLength(45)]
        public string? UltimoUsoIp { get; set; }

        public DateTime? RevogadoEm { get; set; }

        [MaxLength(40)]
        public string? RevogadoMotivo { get; set; }

        /// <summary>
        /// NotMapped keeps this out of the table, so EF Core cannot translate it inside a database
        /// query; filter on Status instead.
        /// </summary>
        [NotMapped]
        public bool EstaVivo => Status == StatusAtivo;
    }
}
