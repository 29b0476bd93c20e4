namespace NorsaRo.API.Services.Conversao;

/// <summary>Decisão de acesso à IA e corpo padrão das respostas de paywall.</summary>
public interface IPaywallResponses
{
    Task<AiAccessDecision> CheckAiAsync(short usuarioId, CancellationToken ct = default);
    Task<object> PremiumRequiredPayloadAsync(Entitlements ent, string recurso, CancellationToken ct = default);
}
