namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Resultado da verificação de acesso à IA: permissão, Entitlement calculada e
/// claims opcionais.
/// </summary>
public sealed record AiAccessDecision
{
    /// <summary>`ok` do envelope. true em todo caminho de passagem.</summary>
    public required bool Allowed { get; init; }

    /// <summary>Entitlement recém-calculada pelo serviço.</summary>
    public required Entitlements Ent { get; init; }

    /// <summary>
    /// Claims extras flat (sem aninhar em "dados"). null em permissão simples de logado.
    /// </summary>
    public object? Payload { get; init; }
}
