/*
 * Describes one investment product's rules as a sync payload. They cover allowed and default
 * indexers, income-tax mode, IOF and come-cotas applicability, FGC coverage, liquidity, minimum
 * holding days and IRPF reporting codes, with no user id field.
 */
using System;

namespace NorsaRo.API.DTOs;

/// <summary>
/// DTO para sincronização de regras de produtos de investimento (catálogo global).
/// </summary>
public class InvestimentoProdutoRegraSyncDTO
{
    public int ProdutoRegraId { get; set; }
    public string ProdutoCodigo { get; set; } = string.Empty;
    public string ProdutoNome { get; set; } = string.Empty;
    public string ProdutoGrupo { get; set; } = string.Empty;
    /// <summary>
    /// A single string rather than a list, defaulting to empty like the other non-nullable strings;
    /// its contents are whatever the sender writes.
    /// </summary>
    public string IndexadoresPermitidos { get; set; } = string.Empty;
    public string IndexadorPadrao { get; set; } = string.Empty;
    public string IRTipo { get; set; } = string.Empty;
    /// <summary>
    /// IRAliquotaFixa and IRTabelaRegressiva are both optional, and nothing here ties either one to
    /// the value of IRTipo.
    /// </summary>
    public decimal? IRAliquotaFixa { get; set; }
    public string? IRTabelaRegressiva { get; set; }
    /// <summary>
    /// Each applicability flag sits beside nullable detail fields, such as IOFDiasIsencao,
    /// ComeCotasAliquota, ComeCotasPeriodo and GarantiaLimite, that this type does not require to
    /// be set.
    /// </summary>
    public bool IOFAplicavel { get; set; }
    public int? IOFDiasIsencao { get; set; }
    public bool ComeCotasAplicavel { get; set; }
    public decimal? ComeCotasAliquota { get; set; }
    public string? ComeCotasPeriodo { get; set; }
    public bool GarantiaFGC { get; set; }
    public decimal? GarantiaLimite { get; set; }
    public string LiquidezPadrao { get; set; } = string.Empty;
    public int? CarenciaMinDias { get; set; }
    public string? IRPFGrupo { get; set; }
    public string? IRPFCodigo { get; set; }
    public string? IRPFRendTipo { get; set; }
    public string? IRPFRendCodigo { get; set; }
    public string? Emoji { get; set; }
    public string? CorHex { get; set; }
    public int Ordem { get; set; }
    public bool Ativo { get; set; }
    public DateTime? DataAtualizacao { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
}
