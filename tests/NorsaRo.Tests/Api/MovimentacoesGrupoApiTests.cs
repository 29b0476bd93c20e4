/*
 * Checks how related transactions are grouped, and how fixed expenses are created in bulk.
 * Installments link to the first one through MovimentacaoOrigemId. Months of a fixed expense link
 * to their template through MovimentacaoOrigemTemplateId with origin 0. BatchQuickFixedExpenses
 * creates only the valid templates and reports the others as errors.
 */
using System.Net;
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

/// <summary>Lançamentos relacionados (parcelas do grupo) e despesas fixas rápidas em lote.</summary>
public class MovimentacoesGrupoApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MovimentacoesGrupoApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Related_lista_as_parcelas_do_grupo_o_modelo_fixo_com_seus_meses_e_avulsa_nao_tem_grupo()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var hoje = DateTimeHelper.Today;
        // The first installment is the group head. The next two point back to it.
        var mae = (await ApiData.LancarAsync(c, conta, null, -100m, hoje, "TV (1/3)")).GetProperty("movimentacaoId").GetDecimal();
        var ids = new List<decimal> { mae };
        // Installments 2 and 3 fall one and two months after today.
        for (short i = 2; i <= 3; i++)
            ids.Add((await (await c.PostAsJsonAsync("/api/Movimentacoes", new
            {
                MovimentacaoData = hoje.AddMonths(i - 1), MovimentacaoDesc = $"TV ({i}/3)", MovimentacaoValor = -100m, ContaId = conta,
                MovimentacaoPosicao = "A", MovimentacaoParcTot = (short)3, MovimentacaoParcatual = i, MovimentacaoOrigemId = mae
            })).ReadJsonAsync()).GetProperty("movimentacaoId").GetDecimal());
        var avulsa = (await ApiData.LancarAsync(c, conta, null, -7m, hoje, "Café")).GetProperty("movimentacaoId").GetDecimal();

        var grupo = await (await c.GetAsync($"/api/Movimentacoes/Related/{ids[2]}")).ReadJsonAsync();
        // Asking from the last installment returns the whole group, head first and in this order.
        Assert.Equal(ids, grupo.EnumerateArray().Select(m => m.GetProperty("movimentacaoId").GetDecimal()));
        // A standalone entry has no group, so it gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/Movimentacoes/Related/{avulsa}")).StatusCode);

        // Meses de despesa fixa lançados como o "Lançar" da Web: ligados ao modelo por MovimentacaoOrigemTemplateId, origem 0.
        var modelo = (await ApiData.LancarAsync(c, conta, null, -80m, hoje, "Academia", fixa: true)).GetProperty("movimentacaoId").GetDecimal();
        var fixos = new List<decimal> { modelo };
        // Months 1 and 2 after the template, with origin 0 and the template's id.
        for (var i = 1; i <= 2; i++)
            fixos.Add((await (await c.PostAsJsonAsync("/api/Movimentacoes", new
            {
                MovimentacaoData = hoje.AddMonths(i), MovimentacaoDesc = "Academia", MovimentacaoValor = -80m, ContaId = conta,
                MovimentacaoPosicao = "A", MovimentacaoOrigemId = 0m, MovimentacaoOrigemTemplateId = modelo
            })).ReadJsonAsync()).GetProperty("movimentacaoId").GetDecimal());
        var meses = await (await c.GetAsync($"/api/Movimentacoes/Related/{fixos[1]}")).ReadJsonAsync();
        // Asking from a month returns the template and both months.
        Assert.Equal(fixos, meses.EnumerateArray().Select(m => m.GetProperty("movimentacaoId").GetDecimal()));
    }

    [Fact]
    public async Task BatchQuickFixedExpenses_cria_as_despesas_fixas_e_devolve_o_erro_por_item()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var cat = await ApiData.CriarCategoriaAsync(c, "Casa");
        var r = await (await c.PostAsJsonAsync("/api/Movimentacoes/BatchQuickFixedExpenses", new
        {
            Despesas = new object[]
            {
                new { Descricao = "Aluguel", DiaVencimento = 31, Valor = 1200m, ContaId = conta, CategoriaId = cat },
                new { Descricao = "Internet", DiaVencimento = 10, Valor = 99.9m, ContaId = conta, CategoriaId = cat },
                new { Descricao = "Sem categoria", DiaVencimento = 5, Valor = 10m, ContaId = conta, CategoriaId = (short)999 },
            }
        })).ReadJsonAsync();
        Assert.Equal(2, r.GetProperty("totalCriadas").GetInt32());
        Assert.Equal(1, r.GetProperty("totalErros").GetInt32());
        // The error message names the item by its description.
        Assert.Contains("Sem categoria", r.GetProperty("erros")[0].GetString());

        var modelos = (await (await c.GetAsync("/api/Movimentacoes/GetFixedExpenseTemplates")).ReadJsonAsync()).EnumerateArray().ToList();
        var aluguel = modelos.Single(m => m.GetProperty("movimentacaoDesc").GetString() == "Aluguel");
        // The positive amount sent is stored as an expense, negative.
        Assert.Equal(-1200m, aluguel.GetProperty("movimentacaoValor").GetDecimal());
        var hoje = DateTimeHelper.Today;
        // Day 31 is clamped to the month's last day, for example the 30th in April.
        Assert.Equal(new DateTime(hoje.Year, hoje.Month, DateTime.DaysInMonth(hoje.Year, hoje.Month)), aluguel.GetProperty("movimentacaoData").GetDateTime());
        Assert.Equal("Casa", aluguel.GetProperty("movimentacaoCategoria").GetString());
        // The failed item created no template.
        Assert.Equal(2, modelos.Count);
    }
}
