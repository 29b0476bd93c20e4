/*
 * Carries the fields of a transfer from ContaOrigemId to ContaDestinoId, with defaults for
 * Descricao and NumeroParcelas.
 */
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models.DTOs
{
    public class TransferenciaDTO
    {
        public string? Posicao { get; set; }
        public DateTime DataTransferencia { get; set; }
        public decimal Valor { get; set; }
        public short ContaOrigemId { get; set; }
        public short ContaDestinoId { get; set; }
        public string Descricao { get; set; } = "Transferência";
        public string? Observacao { get; set; }
        /// <summary>
        /// Defaults to 1, so JSON that omits it yields 1 rather than 0.
        /// </summary>
        public short NumeroParcelas { get; set; } = 1;
        public int? OfxTransactionId { get; set; }

        /// <summary>
        /// IdentificadorDecimalJsonConverter replaces System.Text.Json's default decimal handling
        /// for this property only.
        /// </summary>
        [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
        public decimal? MovimentacaoOrigemTemplateId { get; set; }
        public short? OwnerUsuarioId { get; set; }
        public int? FaturaMesAnoOrigem { get; set; }
        public int? FaturaMesAnoDestino { get; set; }
    }
}
