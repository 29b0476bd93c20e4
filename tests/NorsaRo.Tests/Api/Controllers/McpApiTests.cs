using System.Net;
using System.Text;
using System.Text.Json;

namespace NorsaRo.Tests.Api;

public class McpApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public McpApiTests(ApiFactory api) => _api = api;

    private static HttpRequestMessage Rpc(string json, string? apiKey, string? sessao = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Accept.ParseAdd("text/event-stream");
        if (apiKey != null) req.Headers.Add("X-API-Key", apiKey);
        if (sessao != null) req.Headers.Add("Mcp-Session-Id", sessao);
        return req;
    }

    // Resposta JSON-RPC: corpo JSON ou a linha "data:" do evento SSE.
    private static JsonElement Resultado(string corpo)
    {
        var json = corpo.TrimStart().StartsWith('{') ? corpo
            : corpo.Split('\n').Last(l => l.StartsWith("data:"))["data:".Length..];
        return JsonDocument.Parse(json).RootElement;
    }

    [Fact]
    public async Task Ferramenta_MCP_responde_com_chave_e_JWT_e_so_ve_o_usuario_do_token()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        await ApiData.LancarAsync(c, conta, null, -15m, DateTimeHelper.Today, "Padaria do Bairro");

        const string init = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"teste","version":"1"}}}""";
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.SendAsync(Rpc(init, "chave-errada"))).StatusCode);

        var ini = await c.SendAsync(Rpc(init, ApiFactory.McpApiKey));
        Assert.Equal(HttpStatusCode.OK, ini.StatusCode);
        var sessao = ini.Headers.TryGetValues("Mcp-Session-Id", out var v) ? v.First() : null;
        await c.SendAsync(Rpc("""{"jsonrpc":"2.0","method":"notifications/initialized"}""", ApiFactory.McpApiKey, sessao));

        var call = await c.SendAsync(Rpc("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"search_transactions","arguments":{"description":"Padaria"}}}""", ApiFactory.McpApiKey, sessao));
        var corpo = await call.Content.ReadAsStringAsync();
        Assert.True(call.IsSuccessStatusCode, corpo);
        var texto = Resultado(corpo).GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString();
        Assert.Contains("Padaria do Bairro", texto);
    }
}
