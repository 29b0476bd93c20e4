/*
 * Saved investment simulation for a user. It holds the inputs (initial amount, optional monthly
 * contribution, term in months, product, indexer, rates and IR exemption) and the computed
 * results. The results are nullable, so a row can exist before they are filled in.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorsaRo.API.Models
{
    public class InvestimentoSimulacao
    {
        public int SimulacaoId { get; set; }
        public short UsuarioId { get; set; }
        public string? SimulacaoNome { get; set; }

        public decimal ValorInicial { get; set; }
        public decimal? AporteMensal { get; set; }
        public int PrazoMeses { get; set; }

        public string? Produto { get; set; }
        public string? Indexador { get; set; }
        /// <summary>
        /// TaxaPct is required and TaxaPre optional, the same pairing as in
        /// InvestmentSimulationRequestDTO, where TaxaPct is a percentage of the indexer and TaxaPre
        /// an annual fixed rate.
        /// </summary>
        public decimal TaxaPct { get; set; }
        public decimal? TaxaPre { get; set; }
        public bool IsentoIR { get; set; }

        public decimal? ResultadoBruto { get; set; }
        public decimal? ResultadoIR { get; set; }
        public decimal? ResultadoLiquido { get; set; }
        public decimal? ValorFinal { get; set; }
        public decimal? TaxaEfetivaLiq { get; set; }

        public DateTime DataCriacao { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? SyncId { get; set; }

        public virtual Usuario? Usuario { get; set; }
    }
}
