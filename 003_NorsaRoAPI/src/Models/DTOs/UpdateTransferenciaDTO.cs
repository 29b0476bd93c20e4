/*
 * Fields for changing an existing transfer; unlike TransferenciaDTO, Descricao is nullable with no
 * default, NumeroParcelas is an int that defaults to 0, and the UpdateFuture flag defaults to
 * false.
 */
namespace NorsaRo.API.Models.DTOs
{
    public class UpdateTransferenciaDTO
    {
        public DateTime DataTransferencia { get; set; }
        public decimal Valor { get; set; }
        public short ContaOrigemId { get; set; }
        public short ContaDestinoId { get; set; }
        public string? Descricao { get; set; }
        public string? Observacao { get; set; }
        public bool UpdateFuture { get; set; }
        public int NumeroParcelas { get; set; }
        public bool MovimentacaoStatus { get; set; }
        public short? OwnerUsuarioId { get; set; }
        public int? FaturaMesAnoOrigem { get; set; }
        public int? FaturaMesAnoDestino { get; set; }
    }
}
