/*
 * Builds the responses sent back when a user is denied a paid feature, as anonymous objects that
 * share the same trial flags, `upgradeAvailable = false` and the URLs from `PaywallUrls.Para`.
 * `CheckAiAsync` loads the user's entitlements itself and returns a decision that carries a
 * payload only when access is refused. `PremiumRequiredPayloadAsync` reuses entitlements the
 * caller already loaded. The private message helpers switch to a reassuring text whenever the
 * trial has expired.
 */
namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Monta as respostas canônicas de premium required uma só vez (reg-premium-required-payload).
/// </summary>
public sealed class PaywallResponses : IPaywallResponses
{
    private readonly IEntitlementService _entitlements;

    public PaywallResponses(IEntitlementService entitlements)
    {
        _entitlements = entitlements;
    }

    public async Task<AiAccessDecision> CheckAiAsync(short usuarioId, CancellationToken ct = default)
    {
        var ent = await _entitlements.GetAsync(usuarioId, ct);

        // When AI is enabled the decision carries the entitlements but leaves `Payload` unset, so
        // callers should read it only when `Allowed` is false.
        if (ent.AiEnabled)
        {
            return new AiAccessDecision { Allowed = true, Ent = ent };
        }

        return new AiAccessDecision
        {
            Allowed = false,
            Ent = ent,
            Payload = new
            {
                code = ent.TrialExpirado ? "AI_TRIAL_EXPIRED" : "AI_REQUIRES_PREMIUM",
                message = MensagemIa(ent),
                upgradeAvailable = false,
                isTrial = ent.IsTrial,
                jaTeveTrial = ent.JaTeveTrial,
                trialExpirado = ent.TrialExpirado,
                trialEndsAt = ent.TrialEndsAt,
                urls = PaywallUrls.Para(ent),
            },
        };
    }

    /// <summary>
    /// No asynchronous work happens here: the payload is built synchronously and wrapped with
    /// `Task.FromResult`, and the caller supplies the entitlements so no second lookup is made.
    /// </summary>
    public Task<object> PremiumRequiredPayloadAsync(Entitlements ent, string recurso, CancellationToken ct = default)
    {
        object payload = new
        {
            code = "PREMIUM_REQUIRED",
            recurso,
            message = MensagemRecurso(ent, recurso),
            upgradeAvailable = false,
            isTrial = ent.IsTrial,
            jaTeveTrial = ent.JaTeveTrial,
            trialExpirado = ent.TrialExpirado,
            urls = PaywallUrls.Para(ent),
        };

        return Task.FromResult(payload);
    }

    /// <summary>
    /// Mensagem para o bloqueio do Assistente IA, com texto próprio para o caso de trial expirado.
    /// </summary>
    private static string MensagemIa(Entitlements ent)
    {
        if (ent.TrialExpirado)
        {
            return "Seu teste terminou — nada foi cobrado e nenhum lançamento foi apagado. Assine para voltar a usar o Assistente IA.";
        }

        return "O Assistente IA faz parte do Premium.";
    }

    /// <summary>
    /// Mensagem para o bloqueio de uma feature premium específica.
    /// </summary>
    private static string MensagemRecurso(Entitlements ent, string recurso)
    {
        if (ent.TrialExpirado)
        {
            // The resource name is inserted as given, e.g. `recurso` "Relatórios" yields
            // "Relatórios faz parte do Premium." when the trial has not expired.
            return $"{recurso} voltou a ser exclusivo do Premium porque seu teste terminou. Nada foi cobrado e seus lançamentos continuam todos aqui.";
        }

        return $"{recurso} faz parte do Premium.";
    }
}
