/*
 * Resolves a user's premium status and loads plan data for views, either from a fixed in-memory
 * local profile or from billing API endpoints. When IsLocalEdition is set, GetPremiumStatusAsync
 * returns a copy of LocalStatus with only OpenFinanceMax read from the entitlements endpoint.
 * Otherwise it returns the billing API's DTO, or null. CreateAuthenticatedClient builds a named
 * "API" client carrying the user's AccessToken claim as a Bearer header, and that client can be
 * passed to the other methods. Failures are swallowed rather than thrown.
 */
using System.Net.Http.Json;
using NorsaRo.API.Models.DTOs;
using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.Helpers;

public static class PremiumHelper
{
    // Edição Local: status fixo em memória.
    public static bool IsLocalEdition { get; set; } = false;

    private static readonly PremiumStatusDTO LocalStatus = new()
    {
        IsPremium = true,
        PlanName = "Local",
        AutoRenew = false,
        DaysRemaining = int.MaxValue,
        LifecycleStatus = "ACTIVE",
        HasPremiumFeatures = true,
        AiEnabled = true,
        ContasMax = -1,
        CartoesMax = -1
        // OpenFinanceMax não é fixado aqui: é lido em GetPremiumStatusAsync
        // a partir de api/Entitlements/status.
    };

    /// <summary>
    /// Builds a new instance so that setting OpenFinanceMax on the result never alters the shared
    /// static LocalStatus.
    /// </summary>
    private static PremiumStatusDTO Clonar(PremiumStatusDTO o) => new()
    {
        IsPremium = o.IsPremium,
        PlanName = o.PlanName,
        AutoRenew = o.AutoRenew,
        DaysRemaining = o.DaysRemaining,
        LifecycleStatus = o.LifecycleStatus,
        HasPremiumFeatures = o.HasPremiumFeatures,
        AiEnabled = o.AiEnabled,
        ContasMax = o.ContasMax,
        CartoesMax = o.CartoesMax
    };

    // Leitura de api/Entitlements/status: lê apenas o que importa aqui.
    private sealed class EntitlementsLeitura
    {
        /// <summary>
        /// Only this property is bound; other JSON members of the response are ignored.
        /// </summary>
        public int OpenFinanceMax { get; set; }
    }

    public static async Task<PremiumStatusDTO?> GetPremiumStatusAsync(HttpClient client)
    {
        if (IsLocalEdition) {
            var local = Clonar(LocalStatus);
            try {
                var e = await client.GetFromJsonAsync<EntitlementsLeitura>(
                    "api/Entitlements/status");
                // A null body (JSON "null") yields 0.
                local.OpenFinanceMax = e?.OpenFinanceMax ?? 0;
            } catch {
                local.OpenFinanceMax = 0;
            }
            return local;
        }
        try
        {
            var response = await client.GetAsync("api/Billing/SubscriptionStatus");
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<PremiumStatusDTO>();
        }
        catch { }
        // Reached on a non-success status or any exception, so callers must handle null.
        return null;
    }

    /// <summary>
    /// URL da página de paywall adequada ao status: após o teste expirar,
    /// /Premium/FimDoTeste; caso contrário, /Premium/Upgrade.
    /// </summary>
    public static string PaywallUrl(PremiumStatusDTO? status, string? feature = null)
    {
        // Only an explicit TrialExpirado of true selects FimDoTeste; a null status goes to
        // Upgrade. For example, feature "ai" gives "/Premium/Upgrade?feature=ai".
        var baseUrl = status?.TrialExpirado == true ? "/Premium/FimDoTeste" : "/Premium/Upgrade";
        return string.IsNullOrWhiteSpace(feature)
            ? baseUrl
            : $"{baseUrl}?feature={Uri.EscapeDataString(feature)}";
    }

    public static HttpClient CreateAuthenticatedClient(IHttpClientFactory factory, System.Security.Claims.ClaimsPrincipal user)
    {
        var client = factory.CreateClient("API");
        // Only the first AccessToken claim is used; without one the client is returned with no
        // Authorization header.
        var tokenClaim = user.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (tokenClaim != null)
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokenClaim.Value);
        return client;
    }

    public static async Task LoadPlansIntoViewBagAsync(HttpClient client, dynamic viewBag)
    {
        // Offers are loaded first, and this step is not covered by the try below.
        viewBag.Ofertas = await PlanosOfertaHelper.CarregarAsync(client);

        try
        {
            var response = await client.GetAsync("api/Billing/Products");
            if (response.IsSuccessStatusCode)
            {
                var products = await response.Content.ReadFromJsonAsync<List<ProductDTO>>();
                viewBag.Plans = (products ?? new List<ProductDTO>())
                    .Where(p => p.IsActive)
                    .OrderBy(p => p.ProductId)
                    .ToList();
                return;
            }
        }
        catch { }

        // Set on every failure path, so Plans is always assigned a list.
        viewBag.Plans = new List<ProductDTO>();
    }
}
