/*
 * Maps to the LogUsageLog table named in [Table], with MaxLength caps on the text columns and a
 * high-precision SQL decimal for the cost.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Models;

/// <summary>
/// Registra cada chamada à IA para cálculo de custo por requisição.
/// </summary>
[Table("LlmUsageLog")]
public class LlmUsageLog
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// A short, so user ids above 32767 cannot be stored here.
    /// </summary>
    public short UsuarioId { get; set; }

    [MaxLength(50)]
    public string Provider { get; set; } = null!;

    [MaxLength(100)]
    public string Model { get; set; } = null!;

    public int InputTokens { get; set; }

    public int OutputTokens { get; set; }

    /// <summary>
    /// decimal(18, 10) keeps ten places after the point, so very small per-call costs are not
    /// rounded to zero, leaving eight digits before the point.
    /// </summary>
    [Column(TypeName = "decimal(18, 10)")]
    public decimal TotalCost { get; set; }

    public DateTime Timestamp { get; set; }

    [MaxLength(200)]
    public string? Context { get; set; }
}
