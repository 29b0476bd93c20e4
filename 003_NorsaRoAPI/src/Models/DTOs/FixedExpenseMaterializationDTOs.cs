using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

public class ConvertToMaterializationDTO
{
    /// <summary>
    /// Both ids go through the identifier converter so they read the same as in the other
    /// contracts.
    /// </summary>
    [JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    [JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal TemplateId { get; set; }
}

/// <summary>
/// Materializa uma ocorrência da despesa fixa a partir do template.
/// Campos nullable = "use o valor do template": sem override, a linha é idêntica ao template.
/// </summary>
public class MaterializeFixedExpenseDTO
{
    [JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal TemplateId { get; set; }
    /// <summary>
    /// TargetDate is required; it picks which occurrence of the template is materialized.
    /// </summary>
    public DateTime TargetDate { get; set; }
    public short? ContaId { get; set; }
    public string? MovimentacaoDesc { get; set; }
    public decimal? MovimentacaoValor { get; set; }
    public short? CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    public string? MovimentacaoObs { get; set; }
    public string? MovimentacaoPosicao { get; set; }

    /// <summary>
    /// Data do comprovante de pagamento.
    /// </summary>
    public DateTime? MovimentacaoDataPagto { get; set; }

    /// <summary>
    /// Null here means the template owner is kept, following the nullable-means-template rule
    /// above.
    /// </summary>
    public short? OwnerUsuarioId { get; set; }
}
