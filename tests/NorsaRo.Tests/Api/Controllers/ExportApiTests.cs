/*
 * Integration tests that drive the export endpoints over HTTP against one ApiFactory host shared
 * by the class. The first test checks that a full-history CSV download is refused until the user
 * re-enters the password, and is then served through the returned URL. The second checks the
 * monthly report's totals for a single expense.
 */
using System.Net;
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class ExportApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public ExportApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Historico_todo_so_sai_com_reautenticacao_e_vem_em_CSV()
    {
        // A fresh address per run keeps sign-up from colliding with users made by other tests on
        // the shared host.
        var email = $"e{Guid.NewGuid():N}@teste.com.br";
        var c = await _api.CreateUserClientAsync(email, "Senha123abc");
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var cat = await ApiData.CriarCategoriaAsync(c, "Lazer");
        var hoje = DateTimeHelper.Today;
        await ApiData.LancarAsync(c, conta, cat, -42.50m, hoje, "Cinema");

        // Sem data inicial é o histórico inteiro: só com step-up (o limite é de 3 exports por hora).
        var tudo = await c.GetAsync("/api/Export/transactions");
        Assert.Equal(HttpStatusCode.Forbidden, tudo.StatusCode);
        Assert.Contains("STEP_UP_REQUIRED", await tudo.Content.ReadAsStringAsync());

        // The grant's downloadUrl is fetched as-is with the same signed-in client, and the CSV it
        // returns must contain the entry's description.
        var grant = await (await c.PostAsJsonAsync("/api/Export/request", new { Senha = "Senha123abc" })).ReadJsonAsync();
        var url = grant.GetProperty("downloadUrl").GetString();
        var csv = await c.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
        Assert.Contains("Cinema", await csv.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Relatorio_mensal_conta_lancamento_do_ultimo_dia_com_hora()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        (await c.PostAsJsonAsync("/api/Movimentacoes", new
        {
            MovimentacaoData = new DateTime(2024, 3, 31, 15, 30, 0), MovimentacaoDesc = "Mercado", MovimentacaoValor = -80m, ContaId = conta,
            MovimentacaoPosicao = "C", MovimentacaoParcTot = (short)1, MovimentacaoParcatual = (short)1
        })).EnsureSuccessStatusCode();

        // The expense sits on the month's last day at 15:30, so a range ending at that day's
        // midnight would miss it; the report must count it once and show the -80 as 80 in
        // outflows.
        var relatorio = await (await c.GetAsync("/api/Export/monthly-report?ano=2024&mes=3")).ReadJsonAsync();
        Assert.Equal(1, relatorio.GetProperty("totalTransacoes").GetInt32());
        Assert.Equal(80m, relatorio.GetProperty("totalSaidas").GetDecimal());
    }
}
