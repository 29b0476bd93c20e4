/*
 * Tax configuration row: a type, a rate and what it applies to, valid from AtivoDesde and, when
 * AtivoAte is set, up to that date.
 */
using System;

namespace NorsaRo.API.Models
{
    public class ImpostoConfiguracao
    {
        public int ImpostoConfiguracaoId { get; set; }
        public string Tipo { get; set; } = null!;
        public decimal Aliquota { get; set; }
        public string AplicaSobre { get; set; } = null!;
        public DateOnly AtivoDesde { get; set; }
        public DateOnly? AtivoAte { get; set; }
        public string? Observacao { get; set; }
        /// <summary>
        /// Both timestamps take the UTC time at construction, so an edited row keeps that UpdatedAt
        /// unless code sets it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
