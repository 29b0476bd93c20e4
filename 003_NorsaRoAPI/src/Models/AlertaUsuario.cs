using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models;

/// <summary>
/// Alerta/notificação para o usuário (alerta de gasto, meta atingida, etc.)
/// Server-of-record — multi-device TIER 1.
/// </summary>
[Table("AlertaUsuario")]
public class AlertaUsuario
{
    /// <summary>
    /// An alert belongs to one user, and the optional ids below only point at the source record so
    /// the client can open it.
    /// </summary>
    [Key]
    public int AlertaId { get; set; }

    [Required]
    public short UsuarioId { get; set; }

    [Required]
    [MaxLength(50)]
    public string AlertaTipo { get; set; } = string.Empty;

    [Required]
    [MaxLength(200)]
    public string AlertaTitulo { get; set; } = string.Empty;

    [Required]
    [MaxLength(500)]
    public string AlertaMensagem { get; set; } = string.Empty;

    [Required]
    public DateTime AlertaData { get; set; }

    public bool AlertaLido { get; set; } = false;

    public DateTime? AlertaDataLeitura { get; set; }

    // ── PONTA 4: links opcionais para o objeto de origem ────────────────
    // Permitem ao cliente abrir a tela da movimentação/categoria/conta
    // ao clicar no alerta. Todos opcionais.

    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal? MovimentacaoId { get; set; }

    /// <summary>
    /// These ids carry no foreign key mapping, so the database does not enforce that the referenced
    /// record exists.
    /// </summary>
    public short? CategoriaId { get; set; }

    public short? ContaId { get; set; }

    public int? PlanejamentoId { get; set; }

    // ── Sync (TIER 0 + TIER 1) ───────────────────────────────────────────
    public Guid    SyncId    { get; set; }
    /// <summary>
    /// Sync fields: UpdatedAt is the change marker compared in sync, and IsDeleted removes a row
    /// softly so other devices learn of the deletion.
    /// </summary>
    public long    UpdatedAt { get; set; }
    public bool    IsDeleted { get; set; } = false;

    // ── Navigation properties ────────────────────────────────────────────
    [ForeignKey("UsuarioId")]
    public virtual Usuario? Usuario { get; set; }

    /// <summary>
    /// Not mapped, so EF never loads or saves it; it must be filled by hand if it is needed.
    /// </summary>
    [NotMapped]
    public virtual Movimentacao? Movimentacao { get; set; }

    [NotMapped]
    public virtual Conta? Conta { get; set; }
}
