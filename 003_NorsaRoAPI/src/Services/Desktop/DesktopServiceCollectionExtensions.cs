using System.Reflection;
using NorsaRo.Licensing;
using NorsaRo.API.Filters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Liga a edição do produto (Nuvem / Desktop). Ponto onde o <see cref="EditionService"/> é
/// criado e injetado.
/// </summary>
public static class DesktopServiceCollectionExtensions
{
    public static IServiceCollection AddDesktopEdition(this IServiceCollection services, IConfiguration configuration)
    {
        // O modo de IA é guardado num store que depende da edição.
        var local = string.Equals(configuration["Edition"], "Local", StringComparison.OrdinalIgnoreCase);
        // A single store instance is chosen here and also passed to EditionService, so both see
        // the same AI mode.
        IAiModeStore store = local ? new DesktopAiModeStore(NullLogger<DesktopAiModeStore>.Instance) : new CloudAiModeStore();
        services.AddSingleton(store);

        // Perfis locais, retratos de direitos e sessão da conta só existem na edição Local.
        IProfileRegistry? raizLocal = null;
        IDireitoNuvemStore? retratos = null;
        IContaNuvemStore? contaStore = null;
        if (local)
        {
            // These are created before the container is built because the EditionService delegate
            // captures them; the same instances are registered further down so the delegate and
            // injected consumers share state.
            raizLocal = new ProfileRegistry(null);

            retratos = new DireitoNuvemStore(NullLogger<DireitoNuvemStore>.Instance);

            contaStore = new ContaNuvemStore(NullLogger<ContaNuvemStore>.Instance);
        }

        // This delegate is read each time it is called, not once: it reports whether the active
        // local profile's stored rights carry a non-zero openFinanceMax. In the Cloud edition
        // raizLocal is null, so it is always false.
        var edition = new EditionService(configuration, store, () =>
        {
            var ativo = raizLocal?.ActiveId;
            return ativo != null && retratos != null
                && (retratos.Ler(ativo.Value)?.Campo<int?>("openFinanceMax", null) ?? 0) != 0;
        });
        services.AddSingleton<IEditionService>(edition);

        services.AddSingleton<INuvemEndpoints>(new NuvemEndpoints(configuration));
        services.AddScoped<ILicenseSigner, LicenseSigner>();

        // Vínculo com a conta on-line (código curto + senha): só na Nuvem, no host principal.
        if (!local && (Assembly.GetEntryAssembly()?.GetName().Name == "NorsaRo.API"))
        {
            services.AddScoped<DeviceCodeStore>();
            services.AddScoped<VinculoDesktopService>();
        }

        // Filtro de origem do Desktop só na Nuvem.
        if (!local)
        {
            services.Configure<MvcOptions>(options => options.Filters.Add(new OrigemDesktopFilter()));
        }

        // Venda direta do Desktop (checkout MP + emissão de licença): só na Nuvem, no host principal.
        if (!local && (Assembly.GetEntryAssembly()?.GetName().Name == "NorsaRo.API"))
        {
            services.AddScoped<IDesktopSalesService, DesktopSalesService>();
        }

        // IA paga só aparece quando a edição em curso a permite.
        services.Configure<MvcOptions>(options => options.Filters.Add(new RequiresAiFilter(edition)));

        // Controllers só da Nuvem ficam de fora conforme a edição.
        services.Configure<MvcOptions>(options => options.Conventions.Add(new CloudOnlyControllerConvention(edition)));

        if (local)
        {
            services.AddScoped<IAttachmentStorage, LocalAttachmentStorage>();
            services.AddSingleton<ILocalLlmProbe, LocalLlmProbe>();
            // The null-forgiving operators hold because these are assigned in the same local
            // branch above.
            services.AddSingleton<IProfileRegistry>(raizLocal!);
            services.AddScoped<UserImportService>();                  // importar backup sem senha
            services.AddSingleton<IContaNuvemStore>(contaStore!);      // sessão da conta, em nivel de CONTA
            services.AddSingleton<IDireitoNuvemStore>(retratos!);
            services.AddSingleton<IContaNuvemClient, ContaNuvemClient>();
            services.AddScoped<DesktopOpenFinanceSync>();

            // Ponte da chave de IA do Desktop a partir do modo guardado no store.
            AiKeyBridge.Apply(configuration, store.Get());

            Console.WriteLine($"[DESKTOP] edicao=Local ai={edition.AiMode} anexos=LocalAttachmentStorage(BLOB no .db)");
        }
        return services;
    }

    /// <summary>
    /// Override do <c>IEntitlementService</c> no processo Desktop: entra só quando a edição é Local
    /// E o host é o principal.
    /// </summary>
    public static IServiceCollection AddDesktopEntitlementOverride(this IServiceCollection services, IConfiguration configuration)
    {
        var local = string.Equals(configuration["Edition"], "Local", StringComparison.OrdinalIgnoreCase);
        // Both conditions are required; in any other case the existing IEntitlementService
        // registration stays in place.
        if (!local || Assembly.GetEntryAssembly()?.GetName().Name != "NorsaRo.API")
        {
            return services;
        }
        services.AddScoped<NorsaRo.API.Services.Conversao.IEntitlementService, LocalEntitlementService>();
        Console.WriteLine("[DESKTOP] direitos = retrato da conta vinculada (LocalEntitlementService)");
        return services;
    }
}
