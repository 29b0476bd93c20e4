using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api;

public class SaldoContasApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public SaldoContasApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Saldo_da_conta_e_o_mesmo_em_todos_os_lugares_so_realizados_ate_hoje()
    {
        var c = await _api.CreateUserClientAsync();
        var usuario = _api.UltimoUsuarioId;
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var hoje = DateTimeHelper.Today;
        async Task Lancar(decimal valor, DateTime data, string posicao, decimal? template = null) =>
            await (await c.PostAsJsonAsync("/api/Movimentacoes", new
            {
                MovimentacaoData = data, MovimentacaoDesc = "x", MovimentacaoValor = valor, ContaId = conta, MovimentacaoPosicao = posicao,
                MovimentacaoOrigemTemplateId = template, MovimentacaoParcTot = (short)1, MovimentacaoParcatual = (short)1
            })).ReadJsonAsync();
        await Lancar(1000m, hoje.AddDays(-1), "C");
        await Lancar(-300m, hoje.AddDays(5), "C");
        // Despesa fixa: o modelo e o mês de hoje ainda pendente ficam fora do saldo.
        var modelo = (await ApiData.LancarAsync(c, conta, null, -35m, hoje, "Aluguel", fixa: true)).GetProperty("movimentacaoId").GetDecimal();
        await Lancar(-35m, hoje, "A", modelo);

        Assert.Equal(1000m, (await (await c.GetAsync($"/api/Contas/{conta}/saldo-atual")).ReadJsonAsync()).GetDecimal());
        Assert.Equal(1000m, (await (await c.GetAsync($"/api/Dashboard/Summary?ano={hoje.Year}&mes={hoje.Month}")).ReadJsonAsync()).GetProperty("saldoAtual").GetDecimal());
        Assert.Equal(1000m, (await (await c.GetAsync($"/api/Relatorios/Dashboard?ano={hoje.Year}&mes={hoje.Month}")).ReadJsonAsync()).GetProperty("saldoTotalAtual").GetDecimal());
        using (var scope = _api.Services.CreateScope())
        {
            var assistente = scope.ServiceProvider.GetRequiredService<IAiAssistantService>();
            Assert.Equal(1000m, Assert.Single(await assistente.GetAccountBalancesAsync(usuario)).Balance);
            Assert.Equal(1000m, (await assistente.BuildUserContextAsync(usuario)).TotalBalance);
        }
        // Saldo baixo: nenhum aviso abaixo de 999,99; um aviso abaixo de 1000,01.
        foreach (var (limite, avisos) in new[] { (999.99m, "0 alerta"), (1000.01m, "1 alerta") })
        {
            (await c.PostAsJsonAsync("/api/Alertas/configuracao", new { AlertaSaldoBaixoAtivo = true, AlertaSaldoBaixoValor = limite })).EnsureSuccessStatusCode();
            Assert.StartsWith(avisos, (await (await c.PostAsync("/api/Alertas/verificar/saldo", null)).ReadJsonAsync()).GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task Despesa_fixa_do_cartao_nao_pesa_no_saldo_das_faturas_antes_de_comecar()
    {
        var c = await _api.CreateUserClientAsync();
        var cartao = await ApiData.CriarContaAsync(c, "Visa", tipo: "R", fechamento: 10, vencimento: 20);
        var hoje = DateTimeHelper.Today;
        await ApiData.LancarAsync(c, cartao, null, -50m, hoje.AddMonths(-1), "Compra da fatura anterior");
        await ApiData.LancarAsync(c, cartao, null, -39.90m, hoje, "Netflix", fixa: true);

        // A fatura anterior (em aberto) tem só a compra: a despesa fixa começa hoje, na fatura atual.
        var conta = (await (await c.GetAsync("/api/Contas")).ReadJsonAsync()).EnumerateArray().Single(x => x.GetProperty("contaId").GetInt16() == cartao);
        Assert.Equal(-89.90m, conta.GetProperty("saldoAtual").GetDecimal());
    }
}
