/*
 * Entity for one band of a monthly income-tax reduction table, picked by year of validity and band
 * order, with lower and upper limits. The reduction is given either as a fixed amount or as two
 * coefficients, and RedutorTipo defaults to NENHUM. UpdatedAt, IsDeleted and SyncId are the same
 * sync fields the other table entities carry.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorsaRo.API.Models
{
    public class IRPFRedutorMensal
    {
        [Key]
        public int RedutorId { get; set; }
        
        public int AnoVigencia { get; set; }
        public int FaixaOrdem { get; set; }

        [MaxLength(10)]
        public string RedutorTipo { get; set; } = "NENHUM";

        [Column(TypeName = "decimal(10,2)")]
        public decimal LimiteInferior { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal LimiteSuperior { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal? RedutorFixo { get; set; }

        [Column(TypeName = "decimal(10,2)")]
        public decimal? RedutorCoefA { get; set; }

        /// <summary>
        /// Keeps six fractional digits where the other decimal columns keep two: for example
        /// 0.133145 is stored as is, whereas decimal(10,2) would round it to 0.13.
        /// </summary>
        [Column(TypeName = "decimal(10,6)")]
        public decimal? RedutorCoefB { get; set; }

        [MaxLength(200)]
        public string? Descricao { get; set; }

        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? SyncId { get; set; }
    }
}
