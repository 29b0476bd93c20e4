namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Verdito da admissão, com a leitura das cotas que o fundamentou.
/// </summary>
public sealed record QuotaDecision
{
    public required bool Allowed { get; init; }

    /// <summary>Motivo da recusa; null quando Allowed.</summary>
    public string? Reason { get; init; }

    /// <summary>Mensagem ao usuário, só presente quando Allowed==false.</summary>
    public string? Message { get; init; }

    /// <summary>
    /// Carries the snapshot even when allowed, so callers can read free slots and occupancy from
    /// the same reading that decided.
    /// </summary>
    public required QuotaSnapshot Snapshot { get; init; }
}
