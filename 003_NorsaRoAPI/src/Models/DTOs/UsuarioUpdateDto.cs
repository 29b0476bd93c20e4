/*
 * Holds the fields of a user update request, all nullable except the id, so an unsent field stays
 * null; annotations check only the two name fields.
 */
using System.ComponentModel.DataAnnotations;

namespace NorsaRo.API.Models.DTOs
{
    public class UsuarioUpdateDTO
    {
  
        /// <summary>
        /// Not nullable, so it is 0 when the request omits it.
        /// </summary>
        public short UsuarioId { get; set; }


        /// <summary>
        /// StringLength passes null, so only a supplied value must be 3 to 50 characters long.
        /// </summary>
        [StringLength(50, MinimumLength = 3, ErrorMessage = "O nome deve ter entre 3 e 100 caracteres.")]
        public string? UsuarioNome { get; set; } // Opcional, permite atualização

        [StringLength(50, MinimumLength = 3, ErrorMessage = "O sobrenome deve ter entre 3 e 100 caracteres.")]
        public string? UsuarioSobrenome { get; set; } // Opcional, permite atualização

        public string? UsuarioTelefone { get; set; } // Opcional

        public string? UsuarioCelular { get; set; } // Opcional

        public DateTime? UsuarioDataNascimento { get; set; } // Opcional

        public bool? UsuarioStatus { get; set; } // Opcional

        public bool? UsuarioPrimeiroAcesso { get; set; } // Opcional

        /// <summary>Onde o usuario conheceu o app.</summary>
        public string? ReferralSource { get; set; } // Opcional
    }
}
