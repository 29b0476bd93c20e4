namespace NorsaRo.API.Models;

// ── logger-mobile ───────────────────────────────────────────────────────────
// Log de operações do app para troubleshooting (sync, auth, perf).
// Mapeado para a tabela "AppAuditLog".

public class AppAuditLog
{
    /// <summary>
    /// Client-side audit entry; most fields are optional because different sources fill different
    /// subsets.
    /// </summary>
    public long Id { get; set; }

    /// <summary>Timestamp UTC da operação no cliente.</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>ID do usuário autenticado quando o evento ocorreu. Null antes do login.</summary>
    public short? UsuarioId { get; set; }

    // ── Identificação da operação ────────────────────────────────────────────

    /// <summary>Módulo/serviço que originou o log: "sync", "auth", "db", "cache", "migration".</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>Operação específica: "push", "pull", "login_biometrico", "migration_4_to_5", etc.</summary>
    public string Operation { get; set; } = string.Empty;

    /// <summary>"OK", "ERROR", "RETRY", "SKIP".</summary>
    public string Status { get; set; } = "OK";

    /// <summary>Entidade afetada. Null para operações sem entidade ("sync/pull").
    /// Ex.: "Movimentacao", "Categoria", "Planejamento", "Conta".</summary>
    public string? EntityType { get; set; }

    /// <summary>ID numérico da entidade no banco local. Null quando a operação é em lote sem entidade única.</summary>
    public long? EntityId { get; set; }

    /// <summary>
    /// Free-form text with no fixed set of values in this model.
    /// </summary>
    public string? Action { get; set; }

    // ── Métricas de performance ──────────────────────────────────────────────

    /// <summary>Duração da operação em milissegundos. Null quando não mensurado.</summary>
    public int? DurationMs { get; set; }

    // ── Sync — campos específicos ────────────────────────────────────────────

    /// <summary>UpdatedAt de entrada (pull) ou saída (push) na sincronização. Correlaciona com frames do backend.</summary>
    public long? LastSyncIn { get; set; }

    /// <summary>UpdatedAt do servidor retornado na resposta de pull.</summary>
    public long? ServerTimestampOut { get; set; }

    /// <summary>Qtd de registros afetados: linhas inseridas na migration, itens processados no sync, etc.</summary>
    public int? ItemCount { get; set; }

    // ── Contexto do cliente ──────────────────────────────────────────────────

    /// <summary>Plataforma: "android", "ios", "desktop".</summary>
    public string? Platform { get; set; }

    /// <summary>Versão semântica do app (ex: "1.0.7"). Facilita correlacionar bugs por versão.</summary>
    public string? ClientVersion { get; set; }

    // ── Correlação de fluxos ─────────────────────────────────────────────────

    /// <summary>GUID gerado pelo cliente para correlacionar ações de um mesmo fluxo (ex: login → migration).</summary>
    public Guid? CorrelationId { get; set; }

    // ── Detalhes e erro ──────────────────────────────────────────────────────

    /// <summary>JSON flexível com metadata da operação: tabelas, IDs em lote, motivo de falha, contagem por módulo, etc.</summary>
    public string? DetailJson { get; set; }

    /// <summary>Mensagem de exceção registrada.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Stack trace da exceção, quando disponível.</summary>
    public string? StackTrace { get; set; }
}
