/*
 * User profile data with no behavior. Its string properties have no initializer, so they hold null
 * until set. UsuarioDataNascimento is a non-nullable DateTime and falls back to DateTime.MinValue,
 * while UsuarioPrimeiroAcesso and UsuarioDataCriacao are nullable and may be absent.
 */
using System;

namespace NorsaRo.API.Models.DTOs
{
    public class UsuarioDTO
    {
        public short UsuarioId { get; set; }
        public string UsuarioNome { get; set; }
        public string UsuarioSobrenome { get; set; }
        public string UsuarioEmail { get; set; }
        public string UsuarioTelefone { get; set; }
        public string UsuarioCelular { get; set; }
        public DateTime UsuarioDataNascimento { get; set; }
        public string UsuarioGenero { get; set; }
        public string UsuarioCpf { get; set; }
        public string UsuarioGamGuid { get; set; }
        public string UsuarioRole { get; set; }
        public bool UsuarioStatus { get; set; }
        public bool? UsuarioPrimeiroAcesso { get; set; }
        public DateTime? UsuarioDataCriacao { get; set; }
        public bool TwoFactorEnabled { get; set; }
    }
}
