using System;

namespace NorsaRo.API.Services;

/// <summary>
/// Result of a balance anchoring operation.
/// <list type="bullet">
///   <item><description><c>Applied</c> tells whether the anchor took effect.</description></item>
///   <item><description><c>SkippedReason</c> explains why a no-op happened.</description></item>
/// </list>
/// </summary>
public class AnchorResult
{
    public bool Applied { get; set; }
    public string? SkippedReason { get; set; }
    /// <summary>
    /// SaldoSemPlug, ValorPlug, Alvo and Data carry the operation's values. Data is null when no
    /// date applies.
    /// </summary>
    public decimal SaldoSemPlug { get; set; }
    public decimal ValorPlug { get; set; }
    public decimal Alvo { get; set; }
    public DateTime? Data { get; set; }
}
