using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Salvaguarda sistêmica do novo paywall (reg-premium-required-guard): todo
/// endpoint premium inclui esta action filter, que bloqueia com o contrato de upsell que o app já conhece.
/// O payload é montado pela mesma camada do endpoint dedicado de AI (<see cref="IPaywallResponses"/>).
/// <c>Entitlements:EnforcePremiumFeatureGates</c> = "false" desliga o bloqueio.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class RequirePremiumFeatureAttribute : Attribute, IAsyncActionFilter
{
    public string Recurso { get; }

    /// <summary>
    /// The resource name is shown to the user in the upsell message, so it defaults to a generic
    /// phrase.
    /// </summary>
    public RequirePremiumFeatureAttribute(string recurso = "Este recurso")
    {
        Recurso = recurso;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Endpoints marcados [AllowFree] passam por fora do filtro — escolha explícita e local de quem
        // concede acesso gratuito, no lugar de uma lista de isenções codificada no filtro em si.
        if (context.ActionDescriptor.EndpointMetadata.OfType<AllowFreeAttribute>().Any())
        {
            await next();
            return;
        }

        // Bloqueio ativo por padrão; a configuração "false" libera todos os endpoints.
        if (string.Equals(context.HttpContext.RequestServices
                .GetRequiredService<IConfiguration>()["Entitlements:EnforcePremiumFeatureGates"],
            "false", StringComparison.OrdinalIgnoreCase))
        {
            await next();
            return;
        }

        // Prefers the UsuarioId claim and falls back to the standard name identifier.
        var userIdClaim = context.HttpContext.User.FindFirst("UsuarioId")?.Value
                          ?? context.HttpContext.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // A missing, non-numeric, out-of-range or zero id is rejected as unauthenticated rather
        // than treated as free.
        if (!short.TryParse(userIdClaim, out var usuarioId) || usuarioId == 0)
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        var entitlements = context.HttpContext.RequestServices.GetRequiredService<IEntitlementService>();
        var ent = await entitlements.GetAsync(usuarioId, context.HttpContext.RequestAborted);

        if (!ent.PremiumFeatures)
        {
            var logger = context.HttpContext.RequestServices
                .GetRequiredService<ILoggerFactory>()
                .CreateLogger<RequirePremiumFeatureAttribute>();
            logger.LogInformation("[ENTITLEMENT] Usuario {UserId} (plano {Plano}) bloqueado em {Recurso}.",
                usuarioId, ent.PlanoNome, Recurso);

            var paywall = context.HttpContext.RequestServices.GetRequiredService<IPaywallResponses>();
            var payload = await paywall.PremiumRequiredPayloadAsync(ent, Recurso, context.HttpContext.RequestAborted);
            // 402 Payment Required carries the upsell payload the app already expects.
            context.Result = new ObjectResult(payload) { StatusCode = 402 };
            return;
        }

        await next();
    }
}

/// <summary>Escolha explícita e local de um endpoint protegido por <see cref="RequirePremiumFeatureAttribute"/> que deve ficar aberto a qualquer usuário.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class AllowFreeAttribute : Attribute;
