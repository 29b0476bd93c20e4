/*
 * Reference rate for one indexer in one TaxaMesAno period: a required annual rate, optional
 * monthly and daily rates, an update time and the usual sync fields.
 */
using System;

namespace NorsaRo.API.Models
{
    public class InvestimentoTaxaReferencia
    {
        public int TaxaId { get; set; }
        public string TaxaIndexador { get; set; } = null!;
        public int TaxaMesAno { get; set; }
        public decimal TaxaAnual { get; set; }
        public decimal? TaxaMensal { get; set; }
        public decimal? TaxaDiaria { get; set; }
        public DateTime DataAtualizacao { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? SyncId { get; set; }
    }
}
