/*
 * Plain data holder for the values used to create a movimentacao, with no logic of its own. When
 * System.Text.Json fills it, omitted value-type members keep their defaults: UsuarioId becomes 0,
 * MovimentacaoData becomes DateTime.MinValue, MovimentacaoValor becomes 0 and the bools become
 * false. Omitted nullable members stay null, so only the nullable ones let reading code tell an
 * absent value from a sent one.
 */
namespace NorsaRo.API.Models.DTOs;

public class CreateMovimentacaoDTO
{
    public short UsuarioId { get; set; }
    /// <summary>
    /// Nullable, unlike UsuarioId, so a request can leave the owner unset and it arrives as null
    /// rather than 0.
    /// </summary>
    public short? OwnerUsuarioId { get; set; }
    public DateTime MovimentacaoData { get; set; }
    public string? MovimentacaoDesc { get; set; }
    public decimal MovimentacaoValor { get; set; }
    public short? ContaId { get; set; }
    public string? MovimentacaoConta { get; set; }
    public short? CategoriaId { get; set; }
    public string? MovimentacaoCategoria { get; set; }
    public short? SubcategoriaId { get; set; }
    public string? MovimentacaoSubcategoria { get; set; }
    public int? MovimentacaoFaturaMesano { get; set; }
    public string? MovimentacaoObs { get; set; }
    public short? MovimentacaoParcTot { get; set; }
    public short? MovimentacaoParcatual { get; set; }
    public bool MovimentacaoStatus { get; set; }
    public bool MovimentacaoDespfixa { get; set; }
    public DateTime? MovimentacaoDataFinalDespFixa { get; set; }
    public string? MovimentacaoTag { get; set; }
    public string? MovimentacaoPosicao { get; set; }
    public short? MovimentacaoTrfContaOrigemId { get; set; }
    public short? MovimentacaoPagtoCart { get; set; }
    public decimal? MovimentacaoValorImport { get; set; }
    /// <summary>
    /// System.Text.Json reads and writes this identifier through the named converter instead of its
    /// built-in decimal handling; MovimentacaoOrigemTemplateId carries the same attribute.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal? MovimentacaoOrigemId { get; set; }
    [System.Text.Json.Serialization.JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal? MovimentacaoOrigemTemplateId { get; set; }
    public string? MovimentacaoImpId { get; set; }
    public string? MovimentacaoDescOriginal { get; set; }
    public DateTime? MovimentacaoDataGasto { get; set; }
    public DateTime? MovimentacaoDataPagto { get; set; }
    public DateTime? MovimentacaoDataOriginal { get; set; }
    public bool ForceCreate { get; set; }
    public bool MovimentacaoControle { get; set; }
}
