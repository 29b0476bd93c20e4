namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// URLs canônicas do freio de monetização. Constantes, não configuração.
/// </summary>
public static class PaywallUrls
{
    /// <summary>Trial expirado: usuário vai para o fim do teste.</summary>
    public const string FimDoTeste = "/Premium/FimDoTeste";

    /// <summary>Upgrade pago.</summary>
    public const string Upgrade = "/Premium/Upgrade";

    /// <summary>
    /// Rota do paywall para a Entitlement do usuário: trial expirado vai para
    /// «FimDoTeste»; qualquer outro caso, «Upgrade».
    /// </summary>
    /// <param name="ent">
    /// A Entitlement JÁ carregada pelo consumidor — o paywall é por usuário,
    /// nunca global.
    /// </param>
    public static string Para(Entitlements ent)
    {
        // Only an expired trial goes to the end-of-trial page; every other state, including an
        // active trial, goes to upgrade.
        return ent.TrialExpirado ? FimDoTeste : Upgrade;
    }
}
