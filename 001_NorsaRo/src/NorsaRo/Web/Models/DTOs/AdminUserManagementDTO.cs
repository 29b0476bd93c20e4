/*
 * Request and response shapes for admin user management: one carries a new password for a reset,
 * one a full user record with creation date and deletion details, and one the editable subset sent
 * back on update.
 */
using System;

namespace NorsaRo.Web.Models.DTOs
{
    public class AdminResetPasswordDTO
    {
        public string NewPassword { get; set; } = string.Empty;
    }

    public class AdminUserDetailDTO
    {
        public short UsuarioId { get; set; }
        /// <summary>
        /// default! marks these non-null strings as unset until the sender fills them, while a role
        /// left unset starts as "User".
        /// </summary>
        public string UsuarioNome { get; set; } = default!;
        public string UsuarioSobrenome { get; set; } = default!;
        public string UsuarioEmail { get; set; } = default!;
        public string UsuarioRole { get; set; } = "User";
        public bool UsuarioStatus { get; set; }
        public bool EmailVerificado { get; set; }
        public DateTime? UsuarioDataCriacao { get; set; }
        public string? DeletionReason { get; set; }
        public string? DeletionDescription { get; set; }
    }

    public class AdminUserUpdateDTO
    {
        public string UsuarioNome { get; set; } = default!;
        public string UsuarioSobrenome { get; set; } = default!;
        public string UsuarioEmail { get; set; } = default!;
        public string UsuarioRole { get; set; } = "User";
        public bool UsuarioStatus { get; set; }
        public bool EmailVerificado { get; set; }
    }
}
