/*
 * Stores a per-user rule that assigns a category, and optionally a subcategory, to a text pattern.
 * It counts applications, confirmations and rejections and has a priority and an active flag.
 * TaxaAcerto is computed and not stored. The decimal cast prevents integer division, so 3
 * confirmations and 1 rejection give 75, and zero of both gives 0 instead of dividing by zero.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using NorsaRo.API.Helpers;

namespace NorsaRo.API.Models;

/// <summary>
/// Pins the table name, so renaming the class does not change the mapped table.
/// </summary>
[Table("CategorizacaoRegra")]
public class CategorizacaoRegra
{
    [Key]
    public int RegraId { get; set; }

    [Required]
    public short UsuarioId { get; set; }

    [Required]
    public short CategoriaId { get; set; }

    public short? SubcategoriaId { get; set; }

    /// <summary>
    /// The pattern is required, capped at 500 characters, and starts as an empty string rather than
    /// null.
    /// </summary>
    [Required]
    [MaxLength(500)]
    public string Padrao { get; set; } = string.Empty;

    /// <summary>
    /// A free string capped at 50 characters; new rules start as "KEYWORD".
    /// </summary>
    [MaxLength(50)]
    public string TipoPadrao { get; set; } = "KEYWORD";

    /// <summary>
    /// decimal(5,2) holds at most 999.99 with two decimals, so larger confidence values cannot be
    /// stored.
    /// </summary>
    [Column(TypeName = "decimal(5,2)")]
    public decimal Confianca { get; set; } = 0.0m;

    /// <summary>
    /// The counters start at zero, which makes TaxaAcerto return 0 until feedback arrives.
    /// </summary>
    public int TotalAplicacoes { get; set; } = 0;

    public int TotalConfirmacoes { get; set; } = 0;

    public int TotalRejeicoes { get; set; } = 0;

    public DateTime? UltimaAplicacao { get; set; }

    public int Prioridade { get; set; } = 0;

    public DateTime DataCriacao { get; set; } = DateTimeHelper.Now;

    public DateTime DataAtualizacao { get; set; } = DateTimeHelper.Now;

    public bool Ativo { get; set; } = true;

    public Guid? SyncId { get; set; }

    [ForeignKey("UsuarioId")]
    public virtual Usuario Usuario { get; set; } = null!;

    [ForeignKey("CategoriaId")]
    public virtual Categoria Categoria { get; set; } = null!;

    [ForeignKey("SubcategoriaId")]
    public virtual SubCategoria? Subcategoria { get; set; }

    /// <summary>Taxa de acerto da regra (0-100). Usada para ordenacao e UI de confianca.
    /// Calculada: TotalConfirmacoes / (TotalConfirmacoes + TotalRejeicoes) * 100.
    /// Quanto mais rejeicoes do usuario, mais baixa a taxa — sinalizando regra ruim.</summary>
    [NotMapped]
    public decimal TaxaAcerto =>
        (TotalConfirmacoes + TotalRejeicoes) <= 0
            ? 0m
            : ((decimal)TotalConfirmacoes / (TotalConfirmacoes + TotalRejeicoes)) * 100m;
}
