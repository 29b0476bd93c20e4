using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Verdito da concessão de trial pelo caminho pago.
/// </summary>
public sealed record TrialGrantResult
{
    public required bool Granted { get; init; }

    /// <summary>Motivo da recusa quando Granted==false.</summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Set on its own, so a granted trial may still carry no Open Finance access.
    /// </summary>
    public bool OpenFinanceGranted { get; init; }

    /// <summary>Trial concedido; null quando Granted==false.</summary>
    public UsuarioTrial? Trial { get; init; }
}
