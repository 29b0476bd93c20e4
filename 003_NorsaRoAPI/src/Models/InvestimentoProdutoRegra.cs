/*
 * Rule set for one investment product, identified by ProdutoRegraId and a product code. It holds
 * the allowed and default indexers; how income tax applies (type, fixed rate or a regressive-table
 * reference); whether IOF and come-cotas apply; the guarantee, liquidity and minimum holding days;
 * the tax-return codes; and the display emoji, colour and order.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorsaRo.API.Models
{
    public class InvestimentoProdutoRegra
    {
        public int ProdutoRegraId { get; set; }

        public string ProdutoCodigo { get; set; } = null!;
        public string ProdutoNome { get; set; } = null!;
        public string ProdutoGrupo { get; set; } = null!;

        /// <summary>
        /// Held as a single nullable string, not as a list.
        /// </summary>
        public string? IndexadoresPermitidos { get; set; }
        public string? IndexadorPadrao { get; set; }

        public string IRTipo { get; set; } = null!;
        public decimal? IRAliquotaFixa { get; set; }
        public string? IRTabelaRegressiva { get; set; }

        public bool IOFAplicavel { get; set; }
        /// <summary>
        /// Nullable even when IOFAplicavel is true, so a product can have IOF with no exempt-day
        /// count set.
        /// </summary>
        public int? IOFDiasIsencao { get; set; }

        public bool ComeCotasAplicavel { get; set; }
        public decimal? ComeCotasAliquota { get; set; }
        public string? ComeCotasPeriodo { get; set; }

        public bool GarantiaFGC { get; set; }
        public decimal? GarantiaLimite { get; set; }

        public string? LiquidezPadrao { get; set; }
        public int? CarenciaMinDias { get; set; }

        public string? IRPFGrupo { get; set; }
        public string? IRPFCodigo { get; set; }
        public string? IRPFRendTipo { get; set; }
        public string? IRPFRendCodigo { get; set; }

        public string? Emoji { get; set; }
        public string? CorHex { get; set; }

        public int Ordem { get; set; }
        public bool Ativo { get; set; }

        /// <summary>
        /// DataAtualizacao is a DateTime and UpdatedAt a long; they are separate values, and
        /// setting one leaves the other unchanged.
        /// </summary>
        public DateTime DataAtualizacao { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? SyncId { get; set; }
    }
}
