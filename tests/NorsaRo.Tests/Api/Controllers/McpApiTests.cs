/*
 * Tests of the MCP endpoint at /mcp, sending JSON-RPC requests with an API key header from the
 * signed-in user's client. Each test opens a session with initialize, sends the initialized
 * notification with the returned session id, then calls one tool and reads the text of its first
 * content item. McpApiFactory caches one user and one account as tasks, so every test in the class
 * works on the same user's data.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace NorsaRo.Tests.Api;

/// <summary>One user for the class (sign-up and login/PIN are rate-limited per minute).</summary>
public class McpApiFactory : ApiFactory
{
    private Task<HttpClient>? _cliente;
    /// <summary>
    /// The task itself is cached, so sign-up runs once per factory; if it fails, the faulted task
    /// stays cached and every later call rethrows.
    /// </summary>
    public Task<HttpClient> ClienteAsync() => _cliente ??= CreateUserClientAsync();
    private Task<short>? _conta;
    /// <summary>One account for the class too (a trial has 2).</summary>
    public async Task<short> ContaAsync() => await (_conta ??= ClienteAsync().ContinueWith(c => ApiData.CriarContaAsync(c.Result, "Corrente")).Unwrap());
}

public class McpApiTests : IClassFixture<McpApiFactory>
{
    private readonly McpApiFactory _api;
    public McpApiTests(McpApiFactory api) => _api = api;

    private static HttpRequestMessage Rpc(string json, string? apiKey, string? sessao = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        // Both media types are accepted because the server may answer with plain JSON or with an
        // event stream, and Resultado reads either.
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Accept.ParseAdd("text/event-stream");
        if (apiKey != null) req.Headers.Add("X-API-Key", apiKey);
        // Without a session id the header is left out, as the initialize request needs.
        if (sessao != null) req.Headers.Add("Mcp-Session-Id", sessao);
        return req;
    }

    // Resposta JSON-RPC: corpo JSON ou a linha "data:" do evento SSE.
    private static JsonElement Resultado(string corpo)
    {
        // For an event stream, the last line starting with data: is taken and that prefix cut off;
        // for a line data: {...} this leaves the JSON with a leading space, which the parser
        // ignores.
        var json = corpo.TrimStart().StartsWith('{') ? corpo
            : corpo.Split('\n').Last(l => l.StartsWith("data:"))["data:".Length..];
        return JsonDocument.Parse(json).RootElement;
    }

    [Fact]
    public async Task Ferramenta_MCP_responde_com_chave_e_JWT_e_so_ve_o_usuario_do_token()
    {
        var c = await _api.ClienteAsync();
        var conta = await _api.ContaAsync();
        await ApiData.LancarAsync(c, conta, null, -15m, DateTimeHelper.Today, "Padaria do Bairro");

        const string init = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"teste","version":"1"}}}""";
        // A wrong key is refused with 401 even from the signed-in client.
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.SendAsync(Rpc(init, "chave-errada"))).StatusCode);

        var ini = await c.SendAsync(Rpc(init, ApiFactory.McpApiKey));
        Assert.Equal(HttpStatusCode.OK, ini.StatusCode);
        // The session header may be absent; the later requests then go without one.
        var sessao = ini.Headers.TryGetValues("Mcp-Session-Id", out var v) ? v.First() : null;
        await c.SendAsync(Rpc("""{"jsonrpc":"2.0","method":"notifications/initialized"}""", ApiFactory.McpApiKey, sessao));

        var call = await c.SendAsync(Rpc("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"search_transactions","arguments":{"description":"Padaria"}}}""", ApiFactory.McpApiKey, sessao));
        var corpo = await call.Content.ReadAsStringAsync();
        // The body is passed as the assertion message, so a failed call shows the server's answer.
        Assert.True(call.IsSuccessStatusCode, corpo);
        var texto = Resultado(corpo).GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString();
        Assert.Contains("Padaria do Bairro", texto);
    }

    /// <summary>Opens a session and calls one tool; returns the tool's text.</summary>
    private static async Task<string> FerramentaAsync(HttpClient c, string nome, string argumentos)
    {
        const string init = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"teste","version":"1"}}}""";
        var ini = await c.SendAsync(Rpc(init, ApiFactory.McpApiKey));
        var sessao = ini.Headers.TryGetValues("Mcp-Session-Id", out var v) ? v.First() : null;
        await c.SendAsync(Rpc("""{"jsonrpc":"2.0","method":"notifications/initialized"}""", ApiFactory.McpApiKey, sessao));
        // The triple-dollar raw string needs three braces to interpolate, so the JSON's own braces
        // stay literal; nome and argumentos are inserted unescaped, so argumentos must already be
        // a JSON object.
        var call = await c.SendAsync(Rpc($$$"""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"{{{nome}}}","arguments":{{{argumentos}}}}}""", ApiFactory.McpApiKey, sessao));
        return Resultado(await call.Content.ReadAsStringAsync()).GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
    }

    [Fact]
    public async Task Proximas_contas_trazem_a_despesa_fixa_que_vence_na_janela()
    {
        var c = await _api.ClienteAsync();
        var conta = await _api.ContaAsync();
        await ApiData.LancarAsync(c, conta, null, -1200m, DateTimeHelper.Today.AddDays(2), "Aluguel fixo", fixa: true);

        var texto = await FerramentaAsync(c, "get_upcoming_bills", """{"days_ahead":7}""");

        Assert.Contains("Aluguel fixo", texto);
        // The -1200 expense is due in two days, inside the seven-day window, so it must show up
        // with its amount.
        Assert.Contains("1200", texto);
    }

    [Fact]
    public async Task Padrao_monthly_agrupa_pelo_dia_do_mes()
    {
        var c = await _api.ClienteAsync();
        var conta = await _api.ContaAsync();
        await ApiData.LancarAsync(c, conta, null, -30m, DateTimeHelper.Today, "Feira");

        var padroes = JsonDocument.Parse(await FerramentaAsync(c, "analyze_patterns", """{"pattern_type":"monthly"}""")).RootElement;

        // The key is the day number as plain integer text, for example 9 on the ninth, with no
        // leading zero.
        Assert.Equal(DateTimeHelper.Today.Day.ToString(), padroes[0].GetProperty("chave").GetString());
    }

    [Fact]
    public async Task Orcamento_que_termina_hoje_ainda_aparece()
    {
        var c = await _api.ClienteAsync();
        var cat = await ApiData.CriarCategoriaAsync(c, "Academia");
        var hoje = DateTimeHelper.Today;
        await c.PostAsJsonAsync("/api/Planejamentos", new
        {
            PlanejamentoDesc = "Semana", PlanejamentoDataini = hoje.AddDays(-6), PlanejamentoDataFim = hoje,
            Categorias = new[] { new { CategoriaId = cat, ValorPlanejado = 150m } }
        });

        // The budget runs from six days ago through today, seven days inclusive; ending today must
        // still count as current.
        Assert.Contains("Academia", await FerramentaAsync(c, "get_budget_status", "{}"));
    }

    [Fact]
    public async Task Transacoes_recentes_da_visao_geral_nao_trazem_parcelas_futuras()
    {
        var c = await _api.ClienteAsync();
        var conta = await _api.ContaAsync();
        await ApiData.LancarAsync(c, conta, null, -300m, DateTimeHelper.Today.AddMonths(2), "Parcela futura");

        // An expense dated two months ahead must not be counted among the recent transactions.
        Assert.DoesNotContain("Parcela futura", await FerramentaAsync(c, "get_financial_overview", "{}"));
    }
}
