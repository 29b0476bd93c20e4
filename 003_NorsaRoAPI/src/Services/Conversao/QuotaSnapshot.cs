namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Leitura das duas cotas (teto global e pool trial). Os campos derivados
/// reaplicam as caps no getter.
/// </summary>
public sealed record QuotaSnapshot
{
    public required int Ocupadas { get; init; }

    public required int OcupadasPorTrial { get; init; }

    public required int TetoGlobal { get; init; }

    public required int PoolTrial { get; init; }

    public required int AlertaPct { get; init; }

    /// <summary>
    /// Free global slots; clamped at zero so an over-filled ceiling never yields a negative count.
    /// </summary>
    public int LivresGlobal => Math.Max(0, TetoGlobal - Ocupadas);

    /// <summary>
    /// Trial slots are capped by both the trial pool and the free global slots. Example: pool 50,
    /// 40 used by trial, 5 free global gives 5, not 10.
    /// </summary>
    public int LivresTrial => Math.Max(0, Math.Min(PoolTrial - OcupadasPorTrial, LivresGlobal));

    /// <summary>
    /// Percentage of the global ceiling in use; a zero or negative ceiling reports 0 instead of
    /// dividing by zero. Example: 30 of 120 gives 25.0.
    /// </summary>
    public double OcupacaoPct => TetoGlobal > 0 ? (double)Ocupadas / TetoGlobal * 100.0 : 0;
}
