/*
 * Checks the monthly dashboard summary. One test covers totals, upcoming bills and the category
 * ranking built from one paid and one open expense on a checking account. The other covers a
 * card's open invoice, which adds a fixed expense to an ordinary purchase. A second class in this
 * file checks the marketing templates endpoints, which open to the admin only after the role
 * change and a fresh login.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.Tests.Api;

public class DashboardApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public DashboardApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Resumo_do_mes_traz_saldo_da_conta_e_os_lancamentos()
    {
        var c = await _api.CreateUserClientAsync();
        // Creates the account directly so it starts with a balance of 1000. Its id comes back as a
        // 16-bit number.
        var conta = (await (await c.PostAsJsonAsync("/api/Contas", new
        {
            ContaDes = "Corrente", ContaTipo = "C", ContaSaldoInicial = 1000m, BancoId = ApiFactory.BancoId, ContaAg = "", ContaNum = "", ContaCartaoFinalnum = ""
        })).ReadJsonAsync()).GetProperty("contaId").GetInt16();
        // Both expenses use this one category, which the ranking below relies on.
        var categoria = await ApiData.CriarCategoriaAsync(c, "Mercado");
        var hoje = DateTimeHelper.Today;
        // Um lançamento pago (entra no saldo) e um em aberto (a pagar no mês).
        await (await c.PostAsJsonAsync("/api/Movimentacoes", new
        {
            MovimentacaoData = hoje, MovimentacaoDesc = "Padaria", MovimentacaoValor = -50m, ContaId = conta, CategoriaId = categoria,
            MovimentacaoPosicao = "C", MovimentacaoParcTot = (short)1, MovimentacaoParcatual = (short)1
        })).ReadJsonAsync();
        await ApiData.LancarAsync(c, conta, categoria, -200m, hoje, "Feira");

        var r = await (await c.GetAsync($"/api/Dashboard/Summary?ano={hoje.Year}&mes={hoje.Month}")).ReadJsonAsync();
        // The 1000 starting balance minus the 50 paid gives 950; the 200 open expense leaves the
        // balance alone.
        Assert.Equal(950m, r.GetProperty("saldoAtual").GetDecimal());
        Assert.Equal(50m, r.GetProperty("despesasRealizadas").GetDecimal());
        Assert.Equal(200m, r.GetProperty("despesasPrevistas").GetDecimal());
        // The month's expenses are the 50 paid plus the 200 open, which is 250.
        Assert.Equal(250m, r.GetProperty("despesasMes").GetDecimal());
        Assert.Contains(r.GetProperty("proximasContas").EnumerateArray(), m => m.GetProperty("movimentacaoDesc").GetString() == "Feira");
        // Both expenses share Mercado, so it tops the ranking with their sum of 250.
        var top = r.GetProperty("despesasPorCategoriaTop5")[0];
        Assert.Equal("Mercado", top.GetProperty("label").GetString());
        Assert.Equal(250m, top.GetProperty("value").GetDecimal());
        // The summary was asked for today's year and month, so it reports the current month.
        Assert.True(r.GetProperty("isCurrentMonth").GetBoolean());
        Assert.True(r.GetProperty("onboarding").GetProperty("temLancamento").GetBoolean());
    }

    [Fact]
    public async Task Fatura_aberta_do_painel_soma_o_mes_da_despesa_fixa_do_cartao()
    {
        var c = await _api.CreateUserClientAsync();
        var cartao = await ApiData.CriarContaAsync(c, "Visa", "R", fechamento: 28, vencimento: 5);
        // Both purchases fall on day 10 of a fixed month ahead of today, before the day-28
        // closing. The summary below asks for that same month.
        var data = new DateTime(2027, 3, 10);
        await ApiData.LancarAsync(c, cartao, null, -40m, data, "Padaria");
        await ApiData.LancarAsync(c, cartao, null, -60m, data, "Streaming", fixa: true);

        var r = await (await c.GetAsync("/api/Dashboard/Summary?ano=2027&mes=3")).ReadJsonAsync();
        // 40 from the purchase plus 60 from the fixed expense, so the open invoice has to count
        // the fixed expense's entry for that month.
        Assert.Equal(100m, r.GetProperty("faturasAbertas")[0].GetProperty("valor").GetDecimal());
    }

}

public class MarketingTemplatesApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MarketingTemplatesApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Templates_de_marketing_so_para_o_admin()
    {
        // Sem AdminAllowlist configurada, a política AdminOnly aceita só o e-mail padrão do handler.
        var email = "admin@finance-app.example";
        // The account uses the address the policy accepts, yet its first request gets 403 while
        // its role is not yet Admin.
        var c = await _api.CreateUserClientAsync(email, "Senha123abc");
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/MarketingTemplates")).StatusCode);

        await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioRole, "Admin")));
        // Logs in again so the token is issued after the role update.
        var login = await (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Senha123abc" })).ReadJsonAsync();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());

        // Creates an active template, which the active list below has to include.
        await (await c.PostAsJsonAsync("/api/MarketingTemplates", new { Name = "Boas-vindas", TemplateType = 1, Subject = "Oi", BodyContent = "<p>Olá</p>", Active = true })).ReadJsonAsync();
        var ativos = await (await c.GetAsync("/api/MarketingTemplates/active")).ReadJsonAsync();
        Assert.Contains(ativos.EnumerateArray(), t => t.GetProperty("name").GetString() == "Boas-vindas");
    }
}
