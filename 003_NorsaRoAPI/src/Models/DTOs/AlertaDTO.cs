/*
 * Data shapes for user alerts. AlertaUsuarioDTO carries one alert with its read state and optional
 * links to a transaction, category, account or plan. ConfiguracaoAlertaDTO holds a user's alert
 * switches, thresholds and delivery channels, and AlertaSyncResponseDTO bundles both into one sync
 * reply. FcmTokenDTO and AlertaTesteDTO are small request bodies.
 */
using NorsaRo.API.Services.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

public class AlertaUsuarioDTO
{
    public int AlertaId { get; set; }
    public short UsuarioId { get; set; }
    public string AlertaTipo { get; set; } = null!;
    public string AlertaTitulo { get; set; } = null!;
    public string? AlertaMensagem { get; set; }
    public DateTime AlertaData { get; set; }
    public bool AlertaLido { get; set; }
    public DateTime? AlertaDataLeitura { get; set; }
    /// <summary>
    /// This id is serialized through IdentificadorDecimalJsonConverter, not the default decimal
    /// handling.
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal? MovimentacaoId { get; set; }
    public short? CategoriaId { get; set; }
    public short? ContaId { get; set; }
    public int? PlanejamentoId { get; set; }

    /// <summary>
    /// These sync fields cannot be null here, unlike in ConfiguracaoAlertaDTO, so an UpdatedAt or
    /// IsDeleted left unset reads as 0 or false.
    /// </summary>
    public string? SyncId { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}

public class ConfiguracaoAlertaDTO
{
    public short UsuarioId { get; set; }
    public bool AlertaVencimentoAtivo { get; set; }
    public int AlertaVencimentoDiasAntecedencia { get; set; }
    public bool AlertaOrcamentoAtivo { get; set; }
    public int AlertaOrcamentoPercentual80 { get; set; }
    public int AlertaOrcamentoPercentual100 { get; set; }
    public bool AlertaSaldoBaixoAtivo { get; set; }
    public decimal AlertaSaldoBaixoValor { get; set; }
    public bool AlertaFaturaCartaoAtivo { get; set; }
    public int AlertaFaturaCartaoDiasAntecedencia { get; set; }
    public bool AlertaAnomaliaAtivo { get; set; }
    /// <summary>
    /// Push is the only channel switched on by default; email and SMS start off.
    /// </summary>
    public bool CanalPushAtivo { get; set; } = true;
    public bool CanalEmailAtivo { get; set; }
    public bool CanalSMSAtivo { get; set; }

    public string? SyncId { get; set; }
    public long? UpdatedAt { get; set; }
    public bool? IsDeleted { get; set; }
}

public class AlertaSyncResponseDTO
{
    public ConfiguracaoAlertaDTO?    Configuracao { get; set; }
    /// <summary>
    /// Starts as an empty list, so a reply with no alerts gives an empty array instead of null.
    /// </summary>
    public List<AlertaUsuarioDTO>    Alertas      { get; set; } = new();
}

public class FcmTokenDTO
{
    public string FcmToken { get; set; } = string.Empty;
}

public class AlertaTesteDTO
{
    /// <summary>Tipo do alerta: SALDO_BAIXO, GASTO_ANOMALO, ORCAMENTO_80, ORCAMENTO_100, VENCIMENTO</summary>
    public string? Tipo { get; set; }
    public string? Titulo { get; set; }
    public string? Mensagem { get; set; }
}
