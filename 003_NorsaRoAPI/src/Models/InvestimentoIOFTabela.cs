/*
 * IOF rate per day number, plus the UpdatedAt, IsDeleted and SyncId sync fields.
 */
using System;

namespace NorsaRo.API.Models
{
    public class InvestimentoIOFTabela
    {
        public int Dia { get; set; }
        public decimal Aliquota { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? SyncId { get; set; }
    }
}
