namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Implementação para a Nuvem: o modo de IA é governado pelo servidor, não por uma
/// escolha do usuário.
/// </summary>
public sealed class CloudAiModeStore : IAiModeStore
{
    /// <summary>
    /// One shared instance is returned to every caller, so mutating the result of Get changes it
    /// for all.
    /// </summary>
    private static readonly AiSettings Fixed = new() { Mode = AiMode.Hosted };

    public AiSettings Get() => Fixed;
    public bool IsConfigured => true;

    /// <summary>
    /// Callers must check the edition before saving; here it always throws.
    /// </summary>
    public void Save(AiSettings settings) =>
        throw new InvalidOperationException("O modo de IA só é configurável na edição Local.");
}
