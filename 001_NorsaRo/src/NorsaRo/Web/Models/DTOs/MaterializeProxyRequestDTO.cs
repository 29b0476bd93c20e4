/*
 * Two proxy request bodies. One asks to materialize a template for a target date and an owner. The
 * other links an existing movimentação to a template. Each decimal id is read and written through
 * IdentificadorDecimalJsonConverter.
 */
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.Web.Models.DTOs;

public class MaterializeProxyRequestDTO
{
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal TemplateId { get; set; }
    public DateTime TargetDate { get; set; }
    public string? Posicao { get; set; }
    public short OwnerUsuarioId { get; set; }
}

public class ConvertToMaterializationProxyDTO
{
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal TemplateId { get; set; }
}
