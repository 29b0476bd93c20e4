using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api;

public class CartoesFaturasApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public CartoesFaturasApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Lista_de_faturas_marca_a_atual_que_a_Web_abre_sem_mes()
    {
        var c = await _api.CreateUserClientAsync();
        var cartao = await ApiData.CriarContaAsync(c, "Visa", tipo: "R", fechamento: 10, vencimento: 20);
        var categoria = await ApiData.CriarCategoriaAsync(c, "Cinema");
        await ApiData.LancarAsync(c, cartao, categoria, -60m, DateTimeHelper.Today.AddMonths(-3), "Filme");
        await ApiData.LancarAsync(c, cartao, categoria, -40m, DateTimeHelper.Today, "Pipoca");

        // /Cartoes/Fatura/{id} sem mesAno abre a fatura com IsAtual (senão a mais antiga).
        var faturas = await (await c.GetAsync($"/api/Cartoes/{cartao}/Faturas")).ReadJsonAsync();
        var atual = faturas.EnumerateArray().Single(f => f.GetProperty("isAtual").GetBoolean());
        Assert.Equal(FaturaRules.CalcularFaturaMesAno("R", 10, DateTimeHelper.Today), atual.GetProperty("mesAno").GetInt32());
    }
}
