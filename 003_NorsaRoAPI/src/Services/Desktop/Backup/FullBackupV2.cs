/*
 * Holds a desktop full backup as JSON, mapped by System.Text.Json through the JsonPropertyName
 * names. Core collections start as empty lists and keep each record as a raw JsonElement.
 * Collections added in schema 2 are nullable, so a backup without them stays null rather than
 * empty. ColecoesAusentes walks the NovasNaV2 table to name the null ones, and Resumo counts
 * records per collection, counting null as zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Services.Desktop.Backup;

/// <summary>O backup completo (.mzbackup) do DESKTOP.</summary>
public sealed class FullBackupV2
{
    /// <summary>
    /// IsLegacyV1 compares against a literal 2, so changing this constant alone does not move that
    /// boundary.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Each entry pairs a display label with its null test, and ColecoesAusentes returns labels in
    /// this order. A backup lacking all nine keys yields all nine labels; one carrying only
    /// "metas": [] yields eight, since an empty list is not absent.
    /// </summary>
    private static readonly (string colecao, Func<FullBackupV2, bool> ausente)[] NovasNaV2 =
    [
        ("metas", b => b.Metas == null),            ("depósitos de metas", b => b.MetaDepositos == null),
        ("investimentos", b => b.Investimentos == null),
        ("alertas", b => b.Alertas == null), ("configurações de alerta", b => b.ConfiguracoesAlerta == null),
        ("Carnê-Leão", b => b.CarneLeoMensal == null),
        ("regras de categorização", b => b.CategorizacaoRegras == null),
        ("histórico de saldo", b => b.ContaSaldoHistorico == null),
        ("anexos", b => b.Anexos == null)
    ];

    /// <summary>Coleções que um .mzbackup anterior ao schema 2 <i>não tem</i>.</summary>
    public List<string> ColecoesAusentes() => NovasNaV2.Where(c => c.ausente(this)).Select(c => c.colecao).ToList();

    /// <summary>
    /// A backup without this key keeps 0, which IsLegacyV1 treats as schema 1.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    [JsonPropertyName("exportDate")] public long ExportDate { get; set; }
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("userId")] public int UserId { get; set; }

    /// <summary>
    /// An absent key leaves these empty lists in place, so Resumo reads Count on them without a
    /// null check.
    /// </summary>
    [JsonPropertyName("usuarios")] public List<JsonElement> Usuarios { get; set; } = [];
    [JsonPropertyName("bancos")] public List<JsonElement> Bancos { get; set; } = [];
    [JsonPropertyName("contas")] public List<JsonElement> Contas { get; set; } = [];
    [JsonPropertyName("cartoes")] public List<JsonElement> Cartoes { get; set; } = [];
    [JsonPropertyName("categorias")] public List<JsonElement> Categorias { get; set; } = [];
    [JsonPropertyName("subcategorias")] public List<JsonElement> Subcategorias { get; set; } = [];
    [JsonPropertyName("transacoes")] public List<JsonElement> Transacoes { get; set; } = [];
    [JsonPropertyName("planejamentos")] public List<JsonElement> Planejamentos { get; set; } = [];

    /// <summary>
    /// These three are serialized but not counted in Resumo.
    /// </summary>
    [JsonPropertyName("planejamentoCategorias")] public List<JsonElement> PlanejamentoCategorias { get; set; } = [];
    [JsonPropertyName("planejamentoSubCategorias")] public List<JsonElement> PlanejamentoSubCategorias { get; set; } = [];
    [JsonPropertyName("planejamentoResultados")] public List<JsonElement> PlanejamentoResultados { get; set; } = [];

    // null = ausente (um backup que não as traz), diferente de lista vazia (o usuário não as tem).

    [JsonPropertyName("metas")] public List<JsonElement>? Metas { get; set; }
    /// <summary>
    /// Both a missing key and an explicit JSON null leave these null, which ColecoesAusentes
    /// reports as absent.
    /// </summary>
    [JsonPropertyName("metaDepositos")] public List<JsonElement>? MetaDepositos { get; set; }
    [JsonPropertyName("investimentos")] public List<JsonElement>? Investimentos { get; set; }
    [JsonPropertyName("alertas")] public List<JsonElement>? Alertas { get; set; }
    [JsonPropertyName("configuracoesAlerta")] public List<JsonElement>? ConfiguracoesAlerta { get; set; }
    [JsonPropertyName("carneLeoMensal")] public List<JsonElement>? CarneLeoMensal { get; set; }
    [JsonPropertyName("categorizacaoRegras")] public List<JsonElement>? CategorizacaoRegras { get; set; }
    [JsonPropertyName("contaSaldoHistorico")] public List<JsonElement>? ContaSaldoHistorico { get; set; }
    /// <summary>
    /// Unlike the other collections, attachments are read into a typed class instead of raw
    /// JsonElement.
    /// </summary>
    [JsonPropertyName("anexos")] public List<BackupAttachment>? Anexos { get; set; }

    /// <summary>Coleção + quantidade — o que a confirmação do reset <b>nomeia</b>.</summary>
    public Dictionary<string, int> Resumo() => new()
    {
        ["contas"] = Contas.Count,
        ["cartões"] = Cartoes.Count,
        ["categorias"] = Categorias.Count,
        ["subcategorias"] = Subcategorias.Count,
        ["lançamentos"] = Transacoes.Count,
        ["orçamentos"] = Planejamentos.Count,
        ["metas"] = Metas?.Count ?? 0,
        ["investimentos"] = Investimentos?.Count ?? 0,
        ["alertas"] = Alertas?.Count ?? 0,
        ["Carnê-Leão"] = CarneLeoMensal?.Count ?? 0,
        ["anexos"] = Anexos?.Count ?? 0
    };

    /// <summary>Um .mzbackup de schema 1 — antes das coleções novas.</summary>
    public bool IsLegacyV1 => SchemaVersion < 2;
}

/// <summary>
/// Carries one attachment inline, with its bytes as base64 text in DataBase64.
/// </summary>
public sealed class BackupAttachment
{
    [JsonPropertyName("ref")] public string Ref { get; set; } = "";
    [JsonPropertyName("fileName")] public string FileName { get; set; } = "";
    /// <summary>
    /// The only nullable field here; the others default to an empty string when their key is
    /// missing.
    /// </summary>
    [JsonPropertyName("contentType")] public string? ContentType { get; set; }
    [JsonPropertyName("dataBase64")] public string DataBase64 { get; set; } = "";
}
