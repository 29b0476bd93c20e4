/*
 * Response shapes for movements. MovimentacaoResponseDTO mirrors most of MovimentacaoDTO but makes
 * MovimentacaoDesc nullable. It drops the control flag, invoice month, shared-account fields,
 * transfer origin, import id and attachment. Its nested account and category use two light types
 * holding just an id, a description and a type.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.Web.Models.DTOs;

/// <summary>DTO de resposta para movimentações (GET). Usado pelo frontend MVC.</summary>
public class MovimentacaoResponseDTO
{
    /// <summary>
    /// Uses the same converter as MovimentacaoDTO for both decimal ids, so ids are written and read
    /// the same way in both shapes.
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public short UsuarioId { get; set; }
    public DateTime MovimentacaoData { get; set; }
    /// <summary>
    /// Nullable here, whereas MovimentacaoDTO declares it non-nullable with null!.
    /// </summary>
    public string? MovimentacaoDesc { get; set; }
    public decimal MovimentacaoValor { get; set; }
    public string? MovimentacaoObs { get; set; }
    public string? MovimentacaoPosicao { get; set; }
    public bool MovimentacaoStatus { get; set; }
    public DateTime? MovimentacaoDataPagto { get; set; }
    public string? MovimentacaoTag { get; set; }
    public bool MovimentacaoDespfixa { get; set; }
    public DateTime? MovimentacaoDataFinalDespFixa { get; set; }
    public short? MovimentacaoParcTot { get; set; }
    public short? MovimentacaoParcatual { get; set; }
    public bool IsVirtual { get; set; }
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoOrigemId { get; set; }

    // Denormalized nullable strings
    public string? MovimentacaoConta { get; set; }
    public string? MovimentacaoCategoria { get; set; }
    public string? MovimentacaoSubcategoria { get; set; }

    // FK fields (some still used for write DTO)
    public short? ContaId { get; set; }

    // Nested objects
    public ContaResponseDTO? Conta { get; set; }

    public short? CategoriaId { get; set; }
    public CategoriaResponseDTO? Categoria { get; set; }
    public short? SubcategoriaId { get; set; }
}

/// <summary>DTO leve para Conta na resposta de movimentações.</summary>
public class ContaResponseDTO
{
    /// <summary>
    /// Non-nullable here although the parent's ContaId is nullable; when there is no account, the
    /// parent's Conta object is null instead.
    /// </summary>
    public short ContaId { get; set; }
    public string? ContaDes { get; set; }
    public string? ContaTipo { get; set; }
}

/// <summary>DTO leve para Categoria na resposta de movimentações.</summary>
public class CategoriaResponseDTO
{
    public short CategoriaId { get; set; }
    public string? CategoriaDes { get; set; }
    public string? CategoriaTipo { get; set; }
}
