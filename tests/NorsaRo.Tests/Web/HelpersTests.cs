/*
 * Tests the web helpers for premium status, paywall links, local licence state and plan offers.
 * ApiFalsa feeds them canned API replies. PremiumHelper.IsLocalEdition and the data-folder
 * environment variable are shared by the whole process. For that reason the classes that change
 * them join one non-parallel collection and restore the old values in finally blocks.
 */
extern alias web;
using web::NorsaRo.Web.Helpers;
using web::NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Tests.Web;

/// <summary>
/// xUnit runs test classes in parallel by default, and this definition turns that off for the
/// classes that mutate process-wide state.
/// </summary>
[CollectionDefinition(Nome, DisableParallelization = true)]
public class EstadoGlobalDaWeb
{
    public const string Nome = "Estado global da Web (edição e pasta de dados)";
}

[Collection(EstadoGlobalDaWeb.Nome)]
public class PremiumHelperTests
{
    [Fact]
    public async Task Edicao_local_e_premium_com_o_limite_de_open_finance_da_licenca()
    {
        // The static flag affects every test in the process, which is why finally resets it.
        PremiumHelper.IsLocalEdition = true;
        try
        {
            // In the local edition the open-finance limit comes from the entitlements reply, here
            // 3.
            var api = new ApiFalsa(new() { ["api/Entitlements/status"] = """{"openFinanceMax":3}""" });
            var status = await PremiumHelper.GetPremiumStatusAsync(api.CreateClient("API"));
            Assert.True(status!.HasPremiumFeatures);
            Assert.Equal(3, status.OpenFinanceMax);
        }
        finally { PremiumHelper.IsLocalEdition = false; }
    }

    [Fact]
    public async Task Na_nuvem_sem_resposta_da_cobranca_nao_ha_premium()
        => Assert.Null(await PremiumHelper.GetPremiumStatusAsync(new ApiFalsa(new()).CreateClient("API")));

    [Fact]
    public void Teste_expirado_leva_ao_fim_do_teste()
    {
        // An expired trial leads to FimDoTeste with the feature name URL-encoded, so its space
        // becomes %20. With no status at all, the link is the plain upgrade page.
        Assert.Equal("/Premium/FimDoTeste?feature=open%20finance", PremiumHelper.PaywallUrl(new PremiumStatusDTO { TrialExpirado = true }, "open finance"));
        Assert.Equal("/Premium/Upgrade", PremiumHelper.PaywallUrl(null));
    }
}

[Collection(EstadoGlobalDaWeb.Nome)]
public class LicencaLocalHelperTests
{
    [Fact]
    public void Nuvem_nao_tem_licenca_nem_teste()
        => Assert.Equal(new LicencaLocalHelper.Estado(false, false, 0, null), LicencaLocalHelper.Ler(new EdicaoFixa(false)));

    [Fact]
    public void Local_sem_licenca_comeca_o_teste_de_30_dias()
    {
        var dir = Directory.CreateTempSubdirectory("nr-web-lic").FullName;
        // The previous value, possibly null, is saved so that finally can put it back.
        var antes = Environment.GetEnvironmentVariable("MONEYGENIE_DATA_DIR");
        Environment.SetEnvironmentVariable("MONEYGENIE_DATA_DIR", dir);
        try
        {
            // An empty data folder holds no licence, so reading the state starts a 30-day trial.
            var estado = LicencaLocalHelper.Ler(new EdicaoFixa(true));
            Assert.False(estado.Licenciada);
            Assert.True(estado.EmAvaliacao);
            Assert.Equal(30, estado.DiasRestantes);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MONEYGENIE_DATA_DIR", antes);
            Directory.Delete(dir, true);
        }
    }
}

public class PlanosOfertaHelperTests
{
    [Fact]
    public async Task Ofertas_da_api_vem_por_preco_com_selos()
    {
        // The offers arrive in the order 4, 1, 3. The helper sorts them by price (19.90, 54.90,
        // 99.90), badges the cheapest, and badges the one with the most banks.
        var api = new ApiFalsa(new()
        {
            ["api/Billing/Ofertas"] = """[{"billId":4,"nome":"P10","preco":99.90,"maxBancos":10,"isAddOn":true},{"billId":1,"nome":"Mensal","preco":19.90,"maxBancos":2},{"billId":3,"nome":"P5","preco":54.90,"maxBancos":5,"isAddOn":true}]"""
        });
        var ofertas = await PlanosOfertaHelper.CarregarAsync(api.CreateClient("API"));
        Assert.Equal(new short[] { 1, 3, 4 }, ofertas.Select(o => o.BillId));
        Assert.Equal(new[] { "Mais barato", null, "Mais bancos" }, ofertas.Select(o => o.Selo));
    }

    [Fact]
    public async Task Api_fora_do_ar_usa_o_catalogo_local()
    {
        // When the API answers nothing, a built-in catalogue with the same ids and the same
        // cheapest badge is used.
        var ofertas = await PlanosOfertaHelper.CarregarAsync(new ApiFalsa(new()).CreateClient("API"));
        Assert.Equal(new short[] { 1, 3, 4 }, ofertas.Select(o => o.BillId));
        Assert.Equal("Mais barato", ofertas[0].Selo);
    }
}
