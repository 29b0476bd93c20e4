namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Relatório de uma execução de expiração de trials — sempre resolvido para um resumo de contagens,
/// sem expor qual usuario/trial foi alterado (zero PII).
/// </summary>
public sealed record TrialExpirationReport
{
    public int TrialsExpirados { get; init; }

    public int TrialsComCleanup { get; init; }

    public int AssinaturasRevogadas { get; init; }

    public int AssinaturasComCleanup { get; init; }

    public int ConexoesPluggyDeletadas { get; init; }

    public int Falhas { get; init; }

    /// <summary>
    /// When true the run reports counts only; the other fields describe what would have changed.
    /// </summary>
    public bool DryRun { get; init; }
}
