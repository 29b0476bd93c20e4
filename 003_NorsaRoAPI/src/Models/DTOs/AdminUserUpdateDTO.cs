/*
 * Holds the fields an admin edits on a user. Role defaults to "User", and the three strings start
 * as null until assigned.
 */
namespace NorsaRo.API.Models.DTOs
{
    public class AdminUserUpdateDTO
    {
        public string UsuarioNome { get; set; }
        public string UsuarioSobrenome { get; set; }
        public string UsuarioEmail { get; set; }
        public bool UsuarioStatus { get; set; }
        public bool EmailVerificado { get; set; }
        public string UsuarioRole { get; set; } = "User";
    }
}
