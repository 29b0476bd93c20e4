using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class MovimentacoesApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MovimentacoesApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Lancamento_com_categoria_aparece_no_mes_e_despesa_fixa_materializa()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var categoria = await ApiData.CriarCategoriaAsync(c, "Mercado");
        var hoje = DateTime.Today;

        var mov = await ApiData.LancarAsync(c, conta, categoria, -123.45m, hoje, "Feira");
        Assert.Equal(categoria, mov.GetProperty("categoriaId").GetInt16());

        var inicio = new DateTime(hoje.Year, hoje.Month, 1);
        var mes = await (await c.GetAsync($"/api/Movimentacoes/filtro?DataInicio={inicio:yyyy-MM-dd}&DataFim={inicio.AddMonths(1).AddDays(-1):yyyy-MM-dd}")).ReadJsonAsync();
        Assert.Contains(mes.EnumerateArray(), m => m.GetProperty("movimentacaoDesc").GetString() == "Feira"
            && m.GetProperty("movimentacaoValor").GetDecimal() == -123.45m && m.GetProperty("movimentacaoCategoria").GetString() == "Mercado");

        // Despesa fixa: o template gera a instância do mês pedido, uma só vez.
        var template = await ApiData.LancarAsync(c, conta, categoria, -80m, hoje, "Internet", fixa: true);
        var templateId = template.GetProperty("movimentacaoId").GetDecimal();
        var alvo = hoje.AddMonths(1);
        var inst = await (await c.PostAsJsonAsync("/api/Movimentacoes/materialize-fixed", new { TemplateId = templateId, TargetDate = alvo })).ReadJsonAsync();
        Assert.Equal(templateId, inst.GetProperty("movimentacaoOrigemTemplateId").GetDecimal());
        Assert.False(inst.GetProperty("movimentacaoDespfixa").GetBoolean());
        var repetida = await (await c.PostAsJsonAsync("/api/Movimentacoes/materialize-fixed", new { TemplateId = templateId, TargetDate = alvo })).ReadJsonAsync();
        Assert.Equal(inst.GetProperty("movimentacaoId").GetDecimal(), repetida.GetProperty("movimentacaoId").GetDecimal());
    }
}
