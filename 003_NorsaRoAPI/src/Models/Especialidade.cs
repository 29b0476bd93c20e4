/*
 * Entity for a speciality, with name, product, an optional description and optional inclusion date
 * and user. Solicitacaos holds the Solicitacao rows that reference it and starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models
{
    public class Especialidade
    {
        public short EspecialidadeId { get; set; }

        public string EspecialidadeNome { get; set; } = null!;

        public string EspecialidadeProduto { get; set; } = null!;

        public string? EspecialidadeDescricao { get; set; }

        public DateTime? EspecialidadeDataInclusao { get; set; }

        public string? EspecialidadeUsuarioInclusao { get; set; }

        public virtual ICollection<Solicitacao> Solicitacaos { get; set; } = new List<Solicitacao>();
    }
}
