/*
 * Pins down one account balance that several parts of the API must agree on. The first test mixes
 * realized, future and pending entries with a fixed-expense template, then expects 1000 from the
 * account endpoint, both dashboards, the assistant service and the low-balance alert. The second
 * test connects and syncs an Open Finance item and adds card purchases. It then compares
 * per-account balances from the account endpoint, the assistant and the account-flow report.
 * Services taken from a fresh container scope read the same database the HTTP calls wrote.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api;

public class SaldoContasApiTests : IClassFixture<OpenFinanceApiFactory>
{
    private readonly OpenFinanceApiFactory _api;
    public SaldoContasApiTests(OpenFinanceApiFactory api) => _api = api;

    [Fact]
    public async Task Saldo_da_conta_e_o_mesmo_em_todos_os_lugares_so_realizados_ate_hoje()
    {
        var c = await _api.CreateUserClientAsync();
        var usuario = _api.UltimoUsuarioId;
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var hoje = DateTimeHelper.Today;
        // Posts one single-installment entry with the given position and an optional template id,
        // and waits for the response body.
        async Task Lancar(decimal valor, DateTime data, string posicao, decimal? template = null) =>
            await (await c.PostAsJsonAsync("/api/Movimentacoes", new
            {
                MovimentacaoData = data, MovimentacaoDesc = "x", MovimentacaoValor = valor, ContaId = conta, MovimentacaoPosicao = posicao,
                MovimentacaoOrigemTemplateId = template, MovimentacaoParcTot = (short)1, MovimentacaoParcatual = (short)1
            })).ReadJsonAsync();
        await Lancar(1000m, hoje.AddDays(-1), "C");
        // Dated five days ahead, so it stays out of a balance that counts only up to today.
        await Lancar(-300m, hoje.AddDays(5), "C");
        // Despesa fixa: o modelo e o mês de hoje ainda pendente ficam fora do saldo.
        var modelo = (await ApiData.LancarAsync(c, conta, null, -35m, hoje, "Aluguel", fixa: true)).GetProperty("movimentacaoId").GetDecimal();
        // A pending occurrence (position "A") of the fixed template for today. Together with the
        // template it is left out, so 1000 is just yesterday's credit.
        await Lancar(-35m, hoje, "A", modelo);

        // The same 1000 must come from the account endpoint, both dashboard summaries and both
        // assistant calls below.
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
            // Each pass overwrites the configuration before checking. With a balance of 1000,
            // 999.99 yields 0 alerts and 1000.01 yields 1; only the start of the message is
            // compared.
            Assert.StartsWith(avisos, (await (await c.PostAsync("/api/Alertas/verificar/saldo", null)).ReadJsonAsync()).GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task Assistente_e_relatorios_leem_o_saldo_do_banco_e_a_fatura_do_cartao_como_saldo_atual()
    {
        var c = await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        var conexao = await (await c.PostAsJsonAsync("/api/Pluggy/process-connection", new { ItemId = _api.Pluggy.CriarItem() })).ReadJsonAsync();
        // A sincronização traz um PIX de 250 que ainda não foi lançado: o saldo do banco passa a 3.130.
        await c.PostAsJsonAsync("/api/Pluggy/sync", new { PluggyConnectionId = conexao.GetProperty("connectionId").GetInt32() });
        // Accounts are taken in ContaId order, and the first is treated as the checking account
        // and the second as the card.
        var contas = await _api.WithDbAsync(db => db.Conta.Where(x => x.UsuarioId == uid).OrderBy(x => x.ContaId).Select(x => x.ContaId).ToListAsync());
        var (corrente, cartao) = (contas[0], contas[1]);
        (await c.PostAsJsonAsync($"/api/Contas/{cartao}/dias-fatura", new { Fechamento = 5, Vencimento = 12 })).EnsureSuccessStatusCode();
        await ApiData.LancarAsync(c, cartao, null, -90m, DateTimeHelper.Today, "Mercado");
        await ApiData.LancarAsync(c, cartao, null, -35.50m, DateTimeHelper.Today, "Farmacia");
        // The checking account shows the bank's 3130 after sync, and the card shows its purchases:
        // -90 + -35.50 = -125.50.
        var esperado = new Dictionary<short, decimal> { [corrente] = 3130m, [cartao] = -125.50m };
        foreach (var (conta, saldo) in esperado)
            Assert.Equal(saldo, (await (await c.GetAsync($"/api/Contas/{conta}/saldo-atual")).ReadJsonAsync()).GetDecimal());

        using var scope = _api.Services.CreateScope();
        var assistente = scope.ServiceProvider.GetRequiredService<IAiAssistantService>();
        Assert.Equal(esperado, (await assistente.GetAccountBalancesAsync(uid)).ToDictionary(b => b.AccountId, b => b.Balance));
        // The total is 3130, not 3130 - 125.50 = 3004.50, so the card balance is not subtracted
        // from it.
        Assert.Equal(3130m, (await assistente.BuildUserContextAsync(uid)).TotalBalance);
        // This is a substring check on the serialized summary, so output written as -125.50 also
        // passes.
        Assert.Contains("-125.5", JsonSerializer.Serialize(await assistente.GetCreditCardSummaryAsync(uid)));
        var fluxo = await (await c.GetAsync($"/api/Relatorios/FluxoEntreContas?ano={DateTimeHelper.Today.Year}&mes={DateTimeHelper.Today.Month}")).ReadJsonAsync();
        // contaId is read as Int16 so the keys compare equal to the short account ids in esperado.
        Assert.Equal(esperado, fluxo.GetProperty("contas").EnumerateArray().ToDictionary(x => x.GetProperty("contaId").GetInt16(), x => x.GetProperty("saldoAtual").GetDecimal()));
    }
}
