/*
 * Entity linking a user's fixed expense, dated by DespesaFixaData, to one Movimentacao through
 * MovimentacaoId.
 */
using System;
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models
{
    public class DespesaFixa
    {
        public short UsuarioId { get; set; }

        public short DespesaFixaId { get; set; }

        /// <summary>
        /// Serialised to and from JSON through IdentificadorDecimalJsonConverter.
        /// </summary>
        [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
        public decimal MovimentacaoId { get; set; }

        public DateTime DespesaFixaData { get; set; }

        public virtual Movimentacao Movimentacao { get; set; } = null!;
    }
}
