/*
 * Checks how fixed-expense templates reach their due state and balances. A template paid only in
 * an earlier month must still be pending this month. On a card, a template starting today must
 * weigh only on the current invoice. In another class, months paid by another owner's entries with
 * the same template numbers must not count as mine.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;

namespace NorsaRo.Tests.Api;

public class DespesaFixaVencimentoApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public DespesaFixaVencimentoApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Mes_antigo_pago_nao_quita_o_mes_atual_do_modelo()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var hoje = DateTimeHelper.Today;
        // The template starts two months back, so its first month is not the current one.
        var inicio = hoje.AddMonths(-2);
        // movimentacaoId is read as a decimal, the type the payment's MovimentacaoOrigemTemplateId
        // takes.
        var modelo = (await ApiData.LancarAsync(c, conta, null, -1200m, inicio, "Aluguel", fixa: true)).GetProperty("movimentacaoId").GetDecimal();
        // O primeiro mês foi pago; o deste mês ainda não foi lançado.
        (await c.PostAsJsonAsync("/api/Movimentacoes", new
        {
            MovimentacaoData = inicio, MovimentacaoDesc = "Aluguel", MovimentacaoValor = -1200m, ContaId = conta, MovimentacaoPosicao = "C",
            MovimentacaoOrigemId = 0m, MovimentacaoOrigemTemplateId = modelo, MovimentacaoParcTot = (short)1, MovimentacaoParcatual = (short)1
        })).EnsureSuccessStatusCode();

        var modelos = await (await c.GetAsync("/api/Movimentacoes/FixedExpenseTemplates")).ReadJsonAsync();
        var aluguel = modelos.EnumerateArray().Single(t => t.GetProperty("movimentacaoId").GetDecimal() == modelo);
        // The next due date is this month on the template's start day; a start on the 15th two
        // months back gives this month's 15th.
        Assert.Equal(new DateTime(hoje.Year, hoje.Month, inicio.Day), aluguel.GetProperty("proximoVencimento").GetDateTime());
        // Paid only in its first month, the template still owes the current one.
        Assert.True(aluguel.GetProperty("temPagamentoPendente").GetBoolean());
    }

    [Fact]
    public async Task Despesa_fixa_do_cartao_nao_pesa_no_saldo_das_faturas_antes_de_comecar()
    {
        var c = await _api.CreateUserClientAsync();
        // A card closing on day 10 and due on day 20.
        var cartao = await ApiData.CriarContaAsync(c, "Visa", tipo: "R", fechamento: 10, vencimento: 20);
        var hoje = DateTimeHelper.Today;
        // A purchase a month back falls in the earlier invoice, still open.
        await ApiData.LancarAsync(c, cartao, null, -50m, hoje.AddMonths(-1), "Compra da fatura anterior");
        await ApiData.LancarAsync(c, cartao, null, -39.90m, hoje, "Netflix", fixa: true);

        // A fatura anterior (em aberto) tem só a compra: a despesa fixa começa hoje, na fatura atual.
        var conta = (await (await c.GetAsync("/api/Contas")).ReadJsonAsync()).EnumerateArray().Single(x => x.GetProperty("contaId").GetInt16() == cartao);
        // -50 plus -39.90 gives -89.90; the fixed expense counts once, from the invoice it starts
        // in, and adds no -39.90 to the earlier one.
        Assert.Equal(-89.90m, conta.GetProperty("saldoAtual").GetDecimal());
    }
}

/// <summary>In a class of its own: each API factory allows a few sign-ups and logins a minute.</summary>
public class DespesaFixaCompartilhadaApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public DespesaFixaCompartilhadaApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Mes_pago_de_outro_dono_nao_quita_o_meu_modelo_de_mesmo_numero()
    {
        var c = await _api.CreateUserClientAsync();
        // My user id, the account the other owner shares with.
        var me = _api.UltimoUsuarioId;
        var hoje = DateTimeHelper.Today;
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var modelo = (await ApiData.LancarAsync(c, conta, null, -100m, hoje, "Internet", fixa: true)).GetProperty("movimentacaoId").GetDecimal();
        // A fixed transfer template: fixed flag, TRANSFERENCIA tag, the account as its own origin,
        // and position A.
        var transferencia = (await (await c.PostAsJsonAsync("/api/Movimentacoes", new { MovimentacaoData = hoje, MovimentacaoDesc = "Reserva", MovimentacaoValor = -50m,
            ContaId = conta, MovimentacaoDespfixa = true, MovimentacaoTag = "TRANSFERENCIA", MovimentacaoTrfContaOrigemId = conta, MovimentacaoPosicao = "A" })).ReadJsonAsync())
            .GetProperty("movimentacaoId").GetDecimal();
        // Um dono que compartilha uma conta comigo pagou este mês os modelos dele de mesmo número.
        await ApiData.DonoQueCompartilhaAsync(_api, me, (db, dono) =>
        {
            // Ids 7 and 8 are in the other owner's numbering, with origins equal to my two
            // template ids, which is the case under test.
            foreach (var (id, origem) in new[] { (7m, modelo), (8m, transferencia) })
                db.Movimentacaos.Add(new Movimentacao { UsuarioId = dono, MovimentacaoId = id, ContaId = 1, MovimentacaoDesc = "Luz", MovimentacaoValor = -10m,
                    MovimentacaoData = hoje, MovimentacaoPosicao = "C", MovimentacaoOrigemTemplateId = origem, SyncId = Guid.NewGuid(), UpdatedAt = 1 });
        });

        var modelos = await (await c.GetAsync("/api/Movimentacoes/FixedExpenseTemplates")).ReadJsonAsync();
        var internet = modelos.EnumerateArray().Single(t => t.GetProperty("movimentacaoId").GetDecimal() == modelo);
        Assert.True(internet.GetProperty("temPagamentoPendente").GetBoolean());
        // None of the other owner's rows count as occurrences of my template.
        Assert.Equal(0, internet.GetProperty("ocorrenciasGeradas").GetInt32());
        var reserva = (await (await c.GetAsync("/api/Movimentacoes/FixedTransferTemplates")).ReadJsonAsync()).EnumerateArray()
            .Single(t => t.GetProperty("movimentacaoId").GetDecimal() == transferencia);
        Assert.True(reserva.GetProperty("temPagamentoPendente").GetBoolean());
        // The transfer template is kept apart from the other owner's rows too: still pending, with
        // no occurrences.
        Assert.Equal(0, reserva.GetProperty("ocorrenciasGeradas").GetInt32());
    }
}
