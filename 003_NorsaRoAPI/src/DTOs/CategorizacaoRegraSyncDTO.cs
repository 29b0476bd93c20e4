/*
 * Carries one categorization rule as a sync payload: a pattern and its type, the target category
 * and subcategory, usage counters, priority and active flag, plus display names for the linked
 * categories.
 */
using System;

namespace NorsaRo.API.DTOs;

/// <summary>
/// DTO para sincronização de regras de categorização com suporte a sync cross-device via UUID.
/// </summary>
public class CategorizacaoRegraSyncDTO
{
    public int RegraId { get; set; }
    public short UsuarioId { get; set; }
    public string Padrao { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to KEYWORD when the sender leaves it unset, and Padrao defaults to an empty string,
    /// so neither is null on a new instance.
    /// </summary>
    public string TipoPadrao { get; set; } = "KEYWORD";
    public short CategoriaId { get; set; }
    public Guid? CategoriaSyncId { get; set; }
    public short? SubcategoriaId { get; set; }
    public Guid? SubcategoriaSyncId { get; set; }
    public decimal Confianca { get; set; }
    /// <summary>
    /// The confirmation and rejection counters are nullable while TotalAplicacoes is not, so only
    /// these two may arrive unset.
    /// </summary>
    public int? TotalConfirmacoes { get; set; }
    public int? TotalRejeicoes { get; set; }
    public int TotalAplicacoes { get; set; }
    public DateTime? UltimaAplicacao { get; set; }
    public DateTime? DataCriacao { get; set; }
    public DateTime? DataAtualizacao { get; set; }
    public int Prioridade { get; set; }
    public bool Ativo { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
    public string? CategoriaNome { get; set; }
    public string? SubcategoriaNome { get; set; }
    public string? CategoriaTipo { get; set; }
}
