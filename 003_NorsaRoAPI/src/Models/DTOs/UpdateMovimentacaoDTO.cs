/*
 * Holds the editable fields of one movimentação, pairing ids such as ContaId, CategoriaId and
 * SubcategoriaId with string fields on the same topics.
 */
namespace NorsaRo.API.Models.DTOs
{
    public class UpdateMovimentacaoDTO
    {
        public short? OwnerUsuarioId { get; set; }
        public DateTime MovimentacaoData { get; set; }
        /// <summary>
        /// MovimentacaoDesc and MovimentacaoConta have no initializer, so they hold null until set;
        /// non-nullable value fields such as MovimentacaoData and MovimentacaoStatus fall back to
        /// DateTime.MinValue and false when absent from JSON.
        /// </summary>
        public string MovimentacaoDesc { get; set; }
        public decimal MovimentacaoValor { get; set; }
        public short ContaId { get; set; }
        public string MovimentacaoConta { get; set; }
        public short? CategoriaId { get; set; }
        public string? MovimentacaoCategoria { get; set; }
        public short? SubcategoriaId { get; set; }
        public string? MovimentacaoSubcategoria { get; set; }
        public string? MovimentacaoObs { get; set; }
        public bool MovimentacaoStatus { get; set; }
        public int? MovimentacaoFaturaMesano { get; set; }
        public string? MovimentacaoPosicao { get; set; }
        public DateTime? MovimentacaoDataPagto { get; set; }
        public bool MovimentacaoDespfixa { get; set; }
        public DateTime? MovimentacaoDataFinalDespFixa { get; set; }
        public short? MovimentacaoTrfContaOrigemId { get; set; }
    }
}
