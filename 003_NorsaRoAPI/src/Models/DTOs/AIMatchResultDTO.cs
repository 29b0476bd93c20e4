using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models.DTOs;

/// <summary>Sugestão de conciliação da IA: o lançamento existente que casa com a transação do OFX.</summary>
public class AIMatchResultDTO
{
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public DateTime MovimentacaoData { get; set; }
    public decimal MovimentacaoValor { get; set; }
    public string MovimentacaoDesc { get; set; } = "";
    public string ContaDes { get; set; } = "";
    public string CategoriaDes { get; set; } = "";
    public int Confidence { get; set; }
    public string Reasoning { get; set; } = "";
    public string Source { get; set; } = "";
}
