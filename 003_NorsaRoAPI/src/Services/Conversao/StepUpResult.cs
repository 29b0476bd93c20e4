namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Verdito da verificação de confirmação, com o método resolvido.
/// </summary>
public sealed record StepUpResult
{
    public required bool Ok { get; init; }

    /// <summary>
    /// Resolved method of the check; the other fields explain a failure.
    /// </summary>
    public string? Metodo { get; init; }

    public string? Erro { get; init; }

    public string? Mensagem { get; init; }
}
