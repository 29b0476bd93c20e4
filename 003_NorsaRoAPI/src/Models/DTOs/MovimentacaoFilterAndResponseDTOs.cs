/*
 * Shapes for searching and returning movements. The filter has only nullable fields, so a field
 * missing from the request stays null and can be told apart from false or zero. The response
 * carries each movement's account and category in three forms: a raw id, display text and a nested
 * object. The using directive is there for the JsonConverter attributes, which send the decimal
 * identifiers through a custom converter.
 */
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

/// <summary>
/// Filtros para a pesquisa de movimentações (espelha o ReportFilterRequestDTO do MVC legado).
/// </summary>
public class MovimentacaoFilterRequestDTO
{
    public DateTime? DataInicio { get; set; }
    public DateTime? DataFim { get; set; }
    public short? CategoriaId { get; set; }
    public List<short>? SubcategoriaIds { get; set; }
    public short? ContaId { get; set; }
    public short? OwnerUsuarioId { get; set; }
    public bool? IncluirCompartilhadas { get; set; }
    public bool? Status { get; set; }
    public bool? ExcluirTransferencias { get; set; }
    public bool? SomenteTransferencias { get; set; }
    public string? Descricao { get; set; }
    public bool? SomenteDespesasFixas { get; set; }
    public bool? OcultarProjetadoFatura { get; set; }
    public bool? MostrarDetalhesCartao { get; set; }
    /// <summary>
    /// Sort column and direction are free text; this type does not limit them to known columns or
    /// to a fixed set of directions.
    /// </summary>
    public string? SortColumn { get; set; }
    public string? SortDirection { get; set; }
}

public class MovimentacaoResponseDTO
{
    /// <summary>
    /// The attribute makes System.Text.Json read and write this id through
    /// IdentificadorDecimalJsonConverter instead of its default decimal handling. The same
    /// converter sits on MovimentacaoOrigemId and FixedExpenseTemplateId below, so all three ids
    /// share one wire format.
    /// </summary>
    [JsonConverter(typeof(Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public short UsuarioId { get; set; }
    public DateTime MovimentacaoData { get; set; }
    /// <summary>
    /// The null! initializer only silences nullable warnings. The property still starts as null
    /// until a mapper or the deserializer sets it, and the same holds for MovimentacaoPosicao.
    /// </summary>
    public string MovimentacaoDesc { get; set; } = null!;
    public decimal MovimentacaoValor { get; set; }
    public string? MovimentacaoObs { get; set; }
    public string MovimentacaoPosicao { get; set; } = null!;
    public bool MovimentacaoStatus { get; set; }
    public DateTime? MovimentacaoDataPagto { get; set; }
    public string? MovimentacaoTag { get; set; }
    public bool MovimentacaoDespfixa { get; set; }
    public DateTime? MovimentacaoDataFinalDespFixa { get; set; }
    public short? MovimentacaoParcTot { get; set; }
    public short? MovimentacaoParcatual { get; set; }
    // Campos de virtualização (compartilhamento)
    public bool IsVirtual { get; set; }
    public bool IsShared { get; set; }
    public string? CriadoPorNome { get; set; }
    /// <summary>
    /// Unlike FixedExpenseTemplateId, this id is a plain decimal. When no origin is set it
    /// serializes as 0 rather than null.
    /// </summary>
    [JsonConverter(typeof(Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoOrigemId { get; set; }
    public bool IsFixedExpenseInstance { get; set; }
    [JsonConverter(typeof(Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal? FixedExpenseTemplateId { get; set; }
    public int? MovimentacaoFaturaMesano { get; set; }
    public string? MovimentacaoImpId { get; set; }
    public short? MovimentacaoTrfContaOrigemId { get; set; }
    public string? MovimentacaoAnexo { get; set; }
    public bool MovimentacaoControle { get; set; }
    public short MovimentacaoPagtoCart { get; set; }
    public string? MovimentacaoConta { get; set; }
    public string? MovimentacaoCategoria { get; set; }
    public string? MovimentacaoSubcategoria { get; set; }

    // Novos campos para suporte ao App Mobile
    public short? ContaId { get; set; }
    public ContaResponseDTO? Conta { get; set; }

    public short? CategoriaId { get; set; }
    public CategoriaResponseDTO? Categoria { get; set; }
}

public class ContaResponseDTO
{
    public short ContaId { get; set; }
    public string? ContaDes { get; set; }
    public string? ContaTipo { get; set; }
}

public class CategoriaResponseDTO
{
    public short CategoriaId { get; set; }
    public string? CategoriaDes { get; set; }
    public string? CategoriaTipo { get; set; }
}
