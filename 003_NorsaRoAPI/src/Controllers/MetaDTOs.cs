/*
 * Data shapes for the goal (Meta) endpoints: a goal's read model and a detailed form that adds its
 * deposits, the request bodies for creating and updating a goal, and a deposit's request and
 * response. They hold no logic and are only mapped to and from JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.API.Controllers;

// ── DTOs ──────────────────────────────────────────────────────────────────────

public class MetaResponseDTO
{
    public int MetaId { get; set; }
    public string MetaNome { get; set; } = "";
    public decimal MetaValorAlvo { get; set; }
    public decimal MetaValorAtual { get; set; }
    public DateTime MetaDataInicio { get; set; }
    public DateTime? MetaDataMeta { get; set; }
    public string? MetaIcone { get; set; }
    public string? MetaCor { get; set; }
    public bool MetaStatus { get; set; }
    public bool MetaConcluida { get; set; }
    public string? MetaObs { get; set; }
    public decimal Percentual { get; set; }
    public int? DiasRestantes { get; set; }
    public int TotalDepositos { get; set; }
    public short? MetaContaDestinoId { get; set; }
    public short? MetaContaOrigemId { get; set; }
    public decimal? MetaValorMensal { get; set; }
    
}

/// <summary>
/// Depositos starts as an empty list, so a goal without deposits serializes as [] rather than null.
/// </summary>
public class MetaDetailDTO : MetaResponseDTO
{
    public List<DepositoResponseDTO> Depositos { get; set; } = [];
}

/// <summary>
/// Unlike the response, MetaDataInicio is optional here, and MetaStatus, MetaConcluida, Percentual
/// and the other response-only fields are absent, so a client cannot send them on creation.
/// </summary>
public class MetaCreateDTO
{
    public string MetaNome { get; set; } = "";
    public decimal MetaValorAlvo { get; set; }
    public DateTime? MetaDataInicio { get; set; }
    public DateTime? MetaDataMeta { get; set; }
    public string? MetaIcone { get; set; }
    public string? MetaCor { get; set; }
    public string? MetaObs { get; set; }
    public short? MetaContaDestinoId { get; set; }
    public short? MetaContaOrigemId { get; set; }
    public decimal? MetaValorMensal { get; set; }
}

/// <summary>
/// Every property is nullable, so a body may omit any field; an omitted field and an explicit null
/// both arrive as null.
/// </summary>
public class MetaUpdateDTO
{
    public string? MetaNome { get; set; }
    public decimal? MetaValorAlvo { get; set; }
    public DateTime? MetaDataMeta { get; set; }
    public string? MetaIcone { get; set; }
    public string? MetaCor { get; set; }
    public string? MetaObs { get; set; }
    public bool? MetaStatus { get; set; }
    public short? MetaContaDestinoId { get; set; }
    public short? MetaContaOrigemId { get; set; }
    public decimal? MetaValorMensal { get; set; }
}

/// <summary>
/// Valor is non-nullable, so a body without it binds as 0, while Data may be omitted and stays
/// null.
/// </summary>
public class DepositoDTO
{
    public decimal Valor { get; set; }
    public DateTime? Data { get; set; }
    public string? Obs { get; set; }
}

public class DepositoResponseDTO
{
    public int MetaDepositoId { get; set; }
    public decimal Valor { get; set; }
    public DateTime Data { get; set; }
    public string? Obs { get; set; }
}
