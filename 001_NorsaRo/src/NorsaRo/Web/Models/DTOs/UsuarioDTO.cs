/*
 * User profile data: id, email, names, phone numbers and birth date. It also has flags for
 * two-factor and premium status, and a nullable first-access flag, so unset differs from false.
 */
using System;

namespace NorsaRo.Web.Models.DTOs
{
    public class UsuarioDTO
    {
        public short UsuarioId { get; set; }
        public string UsuarioEmail { get; set; }
        public string UsuarioNome { get; set; }
        public string UsuarioSobrenome { get; set; }
        public string UsuarioTelefone { get; set; }
        public string UsuarioCelular { get; set; }
        public bool? UsuarioPrimeiroAcesso { get; set; }
        public bool TwoFactorEnabled { get; set; }
        public DateTime UsuarioDataNascimento { get; set; }
        public bool IsPremium { get; set; }
    }
}
