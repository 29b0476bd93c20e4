/*
 * Registers the migration importer with dependency injection: the spreadsheet reader, QIF parser
 * and plan analyzer are built once per application, while resolvers, staging, dry run, rule
 * generation and commit get one instance per scope, and a background worker runs with the host.
 */
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services.Migracao;

public static class MigracaoServiceCollectionExtensions
{
    public static IServiceCollection AddMigracaoImportador(this IServiceCollection services)
    {
        // Singletons live for the whole application, so these three cannot take any scoped service
        // below as a constructor dependency.
        services.AddSingleton<ISpreadsheetReader, SpreadsheetReader>();
        services.AddSingleton<IQifParser, QifParser>();
        services.AddSingleton<IPlanoImportacaoAnalyzer, PlanoImportacaoAnalyzer>();
        // The refiner asks the AI provider of the request's scope (AiProvedores).
        services.AddScoped<IAiPlanoRefiner, AiPlanoRefiner>();
        services.AddScoped<IImportProfileRegistry, ImportProfileRegistry>();
        services.AddScoped<IUserIdAllocator, UserIdAllocator>();
        services.AddScoped<ICategoriaResolver, CategoriaResolver>();
        services.AddScoped<IContaResolver, ContaResolver>();
        services.AddScoped<IMigracaoTransferDetector, MigracaoTransferDetector>();
        services.AddScoped<IMigracaoStagingService, MigracaoStagingService>();
        services.AddScoped<IMigracaoDryRunService, MigracaoDryRunService>();
        services.AddScoped<IMigracaoRegraGenerator, MigracaoRegraGenerator>();
        services.AddScoped<IMigracaoCommitService, MigracaoCommitService>();
        // The host starts and stops this worker with the application.
        services.AddHostedService<MigracaoWorker>();

        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
