namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Resumo de uma varredura de notificações de trial.
/// </summary>
public sealed record TrialNotificationReport
{
    /// <summary>Quantos convites o método varreu.</summary>
    public int Avaliados { get; init; }

    /// <summary>
    /// Sent, skipped and failed counts are tallied separately from the evaluated total.
    /// </summary>
    public int Enviados { get; init; }

    public int Pulados { get; init; }

    public int Falhas { get; init; }

    /// <summary>Contagem de envios por marco.</summary>
    public Dictionary<string, int> PorMarco { get; init; } = new();
}
