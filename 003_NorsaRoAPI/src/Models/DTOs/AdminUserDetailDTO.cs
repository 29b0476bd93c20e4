/*
 * Gives an admin view of one user. UsuarioRole defaults to "User", and the other strings and the
 * creation date may be null, including both deletion fields.
 */
namespace NorsaRo.API.Models.DTOs
{
    public class AdminUserDetailDTO
    {
        public short UsuarioId { get; set; }
        public string? UsuarioNome { get; set; }
        public string? UsuarioSobrenome { get; set; }
        public string? UsuarioEmail { get; set; }
        public bool UsuarioStatus { get; set; }
        public string UsuarioRole { get; set; } = "User";
        public bool EmailVerificado { get; set; }
        public System.DateTime? UsuarioDataCriacao { get; set; }
        public string? DeletionReason { get; set; }
        public string? DeletionDescription { get; set; }
    }
}
