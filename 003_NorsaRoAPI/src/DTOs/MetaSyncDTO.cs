/*
 * Carries one goal as a sync payload: target and current values, dates, icon and color, status
 * flags, linked source and destination accounts, and a monthly amount.
 */
using System;

namespace NorsaRo.API.DTOs;

/// <summary>DTO para sincronização da meta com campos UUID para sync cross-device.</summary>
public class MetaSyncDTO
{
    public int MetaId { get; set; }
    public short UsuarioId { get; set; }
    public string MetaNome { get; set; } = string.Empty;
    public decimal MetaValorAlvo { get; set; }
    public decimal MetaValorAtual { get; set; }
    /// <summary>
    /// MetaDataInicio is required while MetaDataMeta is nullable, so a goal's target date may be
    /// absent.
    /// </summary>
    public DateTime MetaDataInicio { get; set; }
    public DateTime? MetaDataMeta { get; set; }
    public string? MetaIcone { get; set; }
    public string? MetaCor { get; set; }
    public bool MetaStatus { get; set; }
    public bool MetaConcluida { get; set; }
    public string? MetaObs { get; set; }
    /// <summary>
    /// These are local account keys, and MetaContaDestinoSyncId and MetaContaOrigemSyncId carry the
    /// matching UUIDs; all four are nullable, so either link may be missing.
    /// </summary>
    public short? MetaContaDestinoId { get; set; }
    public short? MetaContaOrigemId { get; set; }
    public decimal? MetaValorMensal { get; set; }
    public decimal? MetaDespFixaTemplateId { get; set; }
    public Guid? MetaContaDestinoSyncId { get; set; }
    public Guid? MetaContaOrigemSyncId { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
}
