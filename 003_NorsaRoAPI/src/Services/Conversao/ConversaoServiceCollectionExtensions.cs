/*
 * Registers the conversion-area services (entitlement, paywall, Pluggy quota guard, trial with two
 * hosted services, step-up and export security). It then decorates the email provider with
 * auditing and adds the "export" rate-limit policy. AddConversao must run after IEmailProvider is
 * registered; otherwise InstrumentarEmail finds nothing and returns silently. The export limit is
 * read once, at registration, and captured by the policy closure.
 */
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;
using NorsaRo.API.Services.Email;

namespace NorsaRo.API.Services.Conversao;

public static class ConversaoServiceCollectionExtensions
{
    public static IServiceCollection AddConversao(this IServiceCollection services)
    {
        services.AddScoped<IEntitlementService, EntitlementService>();
        services.AddScoped<IPaywallResponses, PaywallResponses>();

        // Guarda de cota Pluggy.
        services.AddScoped<IPluggyQuotaGuard, PluggyQuotaGuard>();

        // Trial.
        services.AddScoped<ITrialService, TrialService>();
        services.AddHostedService<TrialExpirationService>();

        // Comunicação multi-canal do trial.
        services.AddScoped<ITrialNotificationService, TrialNotificationService>();
        services.AddHostedService<TrialNotificationBackgroundService>();

        // Step-up + pacote de exportação seguro.
        services.AddScoped<IStepUpVerifier, StepUpVerifier>();
        services.AddScoped<IExportSecurityService, ExportSecurityService>();

        // Decorates whichever IEmailProvider registration is last at this point; any registered
        // later is not wrapped.
        InstrumentarEmail(services);

        RegistrarPolicyExport(services);

        return services;
    }

    /// <summary>
    /// Rate-limit do endpoint de exportação: 3/h por usuário autenticado
    /// (configurável em Export:RateLimitPerHour); fallback por IP quando não
    /// há usuário identificado.
    /// </summary>
    private static void RegistrarPolicyExport(IServiceCollection services)
    {
        int porHora = 3;
        // A throwaway provider built only to read configuration and disposed at the end of the
        // block. A missing, non-numeric, zero or negative value keeps 3; "10" gives 10 per hour.
        using (var sp = services.BuildServiceProvider())
        {
            var config = sp.GetService<Microsoft.Extensions.Configuration.IConfiguration>();
            if (int.TryParse(config?["Export:RateLimitPerHour"], out var v) && v > 0)
                porHora = v;
        }
        services.Configure<Microsoft.AspNetCore.RateLimiting.RateLimiterOptions>(options =>
        {
            options.AddPolicy("export", httpContext =>
            {
                // Authenticated users get their own bucket via the "UsuarioId" claim. Without it,
                // the remote IP is the key, and requests with no IP all share the single
                // "ip:unknown" bucket.
                var usuarioId = httpContext.User?.Claims?.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
                var chave = !string.IsNullOrEmpty(usuarioId)
                    ? "user:" + usuarioId
                    : "ip:" + (httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown");
                // One fixed one-hour window per key. QueueLimit 0 rejects excess requests at once
                // instead of queueing them, so with the default of 3, the 4th call in the same
                // window is refused.
                return RateLimitPartition.GetFixedWindowLimiter(chave, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = porHora,
                    Window = TimeSpan.FromHours(1),
                    QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    QueueLimit = 0,
                });
            });
        });
    }

    /// <summary>
    /// Instrumenta o IEmailProvider já registrado com auditoria centralizada —
    /// sem tocar os consumidores (o último registro de AddScoped prevalece).
    /// </summary>
    private static void InstrumentarEmail(IServiceCollection services)
    {
        // Takes the last descriptor, the one a single resolution would use; it stays in the
        // collection and is captured for the wrapper.
        var anterior = services.LastOrDefault(d => d.ServiceType == typeof(IEmailProvider));
        if (anterior is null)
            return; // sem provider registrado — nada a instrumentar
        // Added after the original, so it wins when IEmailProvider is resolved, and it is always
        // scoped, whatever the original lifetime was.
        services.AddScoped<IEmailProvider>(sp =>
        {
            // constrói a partir do descriptor original (reusa a cadeia inteira)
            var original = Construir(anterior, sp);
            return new AuditingEmailProvider(
                original,
                sp.GetRequiredService<IAppAuditLogger>(),
                sp.GetRequiredService<ILogger<AuditingEmailProvider>>());
        });
    }

    /// <summary>
    /// Checks factory, then instance, then type. A type descriptor gets a fresh instance on each
    /// call, with constructor arguments resolved from sp.
    /// </summary>
    private static IEmailProvider Construir(ServiceDescriptor d, IServiceProvider sp)
    {
        if (d.ImplementationFactory is not null)
            return (IEmailProvider)d.ImplementationFactory(sp);
        if (d.ImplementationInstance is not null)
            return (IEmailProvider)d.ImplementationInstance;
        if (d.ImplementationType is not null)
            return (IEmailProvider)ActivatorUtilities.CreateInstance(sp, d.ImplementationType);
        throw new InvalidOperationException("Descriptor de IEmailProvider sem forma de construção.");
    }
}
