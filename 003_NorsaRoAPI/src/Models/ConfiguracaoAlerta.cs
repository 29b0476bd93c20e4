/*
 * Holds a user's alert settings for anomaly, due date, budget, low balance and card statement
 * alerts, with push, email and SMS channel switches and an FCM token. Defaults apply only to
 * objects built in code. A row read from the database takes its stored values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models;

/// <summary>
/// Configuracao de alertas do usuario — 1 registro por usuario (PK = UsuarioId).
/// </summary>
[Table("ConfiguracaoAlerta")]
public class ConfiguracaoAlerta
{
    /// <summary>
    /// UsuarioId is both the key and the foreign key to Usuario, so a user can have at most one
    /// row.
    /// </summary>
    [Key]
    public short UsuarioId { get; set; }

    public bool AlertaAnomaliaAtivo { get; set; }

    /// <summary>
    /// Vencimento, budget, low-balance and card alerts start on, while anomaly alerts start off.
    /// </summary>
    public bool AlertaVencimentoAtivo { get; set; } = true;

    public int AlertaVencimentoDiasAntecedencia { get; set; } = 3;

    public bool AlertaOrcamentoAtivo { get; set; } = true;

    /// <summary>
    /// The two budget thresholds are percents: alerts at 80 and at 100 unless the user changes
    /// them.
    /// </summary>
    public int AlertaOrcamentoPercentual80 { get; set; } = 80;

    public int AlertaOrcamentoPercentual100 { get; set; } = 100;

    public bool AlertaSaldoBaixoAtivo { get; set; } = true;

    /// <summary>
    /// Low balance alert fires under this amount; defaults to 100.00.
    /// </summary>
    public decimal AlertaSaldoBaixoValor { get; set; } = 100.00m;

    public bool AlertaFaturaCartaoAtivo { get; set; } = true;

    public int AlertaFaturaCartaoDiasAntecedencia { get; set; } = 5;

    /// <summary>
    /// Push and SMS start off and email starts on, so a new user gets alerts by email only.
    /// </summary>
    public bool CanalPushAtivo { get; set; }

    public bool CanalEmailAtivo { get; set; } = true;

    public bool CanalSMSAtivo { get; set; }

    /// <summary>
    /// Stored up to 500 characters, with no initializer, so it is null until a token is set.
    /// </summary>
    [MaxLength(500)]
    public string FcmToken { get; set; }

    public DateTime? FcmTokenDataAtualizacao { get; set; }

    public Guid SyncId { get; set; }

    public long UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }

    /// <summary>
    /// JsonIgnore keeps the Usuario navigation out of System.Text.Json output, so a serialized
    /// config does not include the user entity.
    /// </summary>
    [ForeignKey("UsuarioId")]
    [JsonIgnore]
    public virtual Usuario Usuario { get; set; }
}
