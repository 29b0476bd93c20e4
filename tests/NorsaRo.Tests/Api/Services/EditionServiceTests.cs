/*
 * Compares the cloud edition that the test host registers with a desktop edition. The desktop
 * edition is built in a bare ServiceCollection through AddDesktopEdition and an in-memory
 * configuration. The cloud edition must enable billing, sharing and Open Finance and remove no
 * controllers. The local edition must turn those off, use the LocalModel AI mode and report none
 * of its removed controllers as present.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Tests.Api.Services;

/// <summary>The edition switch: the API as started (cloud) and the desktop registration (Edition=Local).</summary>
public class EditionServiceTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public EditionServiceTests(ApiFactory api) => _api = api;

    [Fact]
    public void Nuvem_tem_tudo_e_local_esconde_o_que_so_a_nuvem_tem()
    {
        var nuvem = _api.Services.GetRequiredService<IEditionService>();
        Assert.Equal(AppEdition.Cloud, nuvem.Edition);
        Assert.True(nuvem.BillingEnabled && nuvem.SharingEnabled && nuvem.OpenFinanceEnabled);
        Assert.Empty(nuvem.RemovedControllers);

        // The data folder is process-wide: the Desktop factories' folder is given back afterwards.
        var antes = Environment.GetEnvironmentVariable(DesktopEnvironment.DataDirOverrideVar);
        // Points the desktop data folder at a subfolder of ApiFactory.DataDir while the desktop
        // services are built.
        Environment.SetEnvironmentVariable(DesktopEnvironment.DataDirOverrideVar, Path.Combine(ApiFactory.DataDir, "desktop"));
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Edition"] = "Local", ["Ai:Mode"] = "LocalModel" })
            .Build();
        var local = new ServiceCollection().AddLogging().AddDesktopEdition(config).BuildServiceProvider()
            .GetRequiredService<IEditionService>();
        // The previous value is restored before any assertion, so a failing check cannot leave the
        // variable changed for other tests.
        Environment.SetEnvironmentVariable(DesktopEnvironment.DataDirOverrideVar, antes);

        Assert.True(local.IsLocal);
        Assert.False(local.BillingEnabled || local.SharingEnabled || local.CloudNotificationsEnabled);
        Assert.False(local.OpenFinanceEnabled);
        Assert.Equal(AiMode.LocalModel, local.AiMode);
        Assert.NotEmpty(local.RemovedControllers);
        Assert.All(local.RemovedControllers, nome => Assert.False(local.HasController(nome)));
    }
}
