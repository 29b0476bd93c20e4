/*
 * Edit payload for a transfer between an origin and a destination account. It carries date,
 * amount, description, note, status, an UpdateFuture flag, installment count, owner id and an
 * optional invoice month-year for each side.
 */
using System;

namespace NorsaRo.Web.Models.DTOs
{
    public class UpdateTransferenciaDTO
    {
        public DateTime DataTransferencia { get; set; }
        public decimal Valor { get; set; }
        public short ContaOrigemId { get; set; }
        public short ContaDestinoId { get; set; }
        public string Descricao { get; set; }
        public string? Observacao { get; set; }
        public bool UpdateFuture { get; set; }
        public int NumeroParcelas { get; set; }
        public bool MovimentacaoStatus { get; set; }
        public short? MovimentacaoTrfContaOrigemId { get; set; }

        public short OwnerUsuarioId { get; set; }
        public int? FaturaMesAnoOrigem { get; set; }
        public int? FaturaMesAnoDestino { get; set; }
    }
}
