/*
 * User record with identity fields (a GUID string, CPF, name, surname, birth date), photo bytes
 * and a separate photo string, gender, contact data and status flags. Its reference-type
 * properties have no initialisers, so on a new instance each of them holds null until set.
 */
using System;

namespace NorsaRo.API.Models
{
    public class Gxa0002
    {
        public short UsuarioId { get; set; }

        public string UsuarioGamGuid { get; set; }

        public string UsuarioCpf { get; set; }

        public string UsuarioNome { get; set; }

        public string UsuarioSobrenome { get; set; }

        public DateTime UsuarioDataNascimento { get; set; }

        public byte[] UsuarioFoto { get; set; }

        public string UsuarioFotoGxi { get; set; }

        public string UsuarioGenero { get; set; }

        public string UsuarioEmail { get; set; }

        public string UsuarioTelefone { get; set; }

        public string UsuarioCelular { get; set; }

        public bool UsuarioStatus { get; set; }

        public DateTime? UsuarioDataCriacao { get; set; }

        public bool UsuarioFlagCadastro { get; set; }

        public bool? UsuarioPrimeiroAcesso { get; set; }
    }
}
