/*
 * Stands in for the model servers with an in-process HTTP handler, then drives the AI endpoints of
 * the cloud and Desktop editions through it. Each factory owns one ModeloFalso, and Ligar points
 * every named HttpClient the API builds at it, so model calls never leave the process. Before
 * calling the API, a test sets Responde. It then checks the reply and what reached the handler:
 * the URL, the Authorization header, the body and the extracted prompt. Pedidos and the factory's
 * cached user and account are shared by every test in a class, so a test reads its own call
 * through Ultimo or by counting.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.Migracao;

namespace NorsaRo.Tests.Api;

/// <summary>
/// The model servers (Gemini generateContent, OpenAI chat completions, the local LLM server) in the
/// shapes the stand-in stubs/llm-servers answers: every request is kept, the text comes from Responde.
/// </summary>
public sealed class ModeloFalso : HttpMessageHandler
{
    /// <summary>
    /// Every request, in arrival order, for the life of the factory; it is never cleared, so it
    /// keeps growing across the tests of a class.
    /// </summary>
    public readonly List<(Uri Url, string? Auth, JsonNode Corpo, string Prompt)> Pedidos = [];
    /// <summary>
    /// Receives the prompt that SendAsync extracted and returns the model's text; tests usually
    /// answer something useful only when the prompt holds the data they expect.
    /// </summary>
    public Func<string, string> Responde = _ => "";

    /// <summary>
    /// The request body must be JSON: JsonNode.Parse throws otherwise, and so does any missing
    /// field along the chosen path because of the null-forgiving casts.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var corpo = JsonNode.Parse(await req.Content!.ReadAsStringAsync(ct))!;
        var caminho = req.RequestUri!.AbsolutePath;
        // The path suffix picks the provider shape: ".../gemini-2.5-flash:generateContent" takes
        // contents[0].parts[0].text, "/v1/chat/completions" takes the last message's content, and
        // anything else, such as "/chat", takes the top-level "prompt".
        var prompt = caminho.EndsWith(":generateContent") ? (string)corpo["contents"]![0]!["parts"]![0]!["text"]!
            : caminho.EndsWith("/chat/completions") ? (string)corpo["messages"]!.AsArray().Last()!["content"]!
            : (string)corpo["prompt"]!;
        // Locked because Ultimo reads the list under the same lock.
        lock (Pedidos) Pedidos.Add((req.RequestUri, req.Headers.Authorization?.ToString(), corpo, prompt));
        var texto = Responde(prompt);
        // The reply follows the same three shapes; the Gemini and OpenAI replies carry fixed token
        // counts of 120 in and 30 out.
        object resposta = caminho.EndsWith(":generateContent")
            ? new { candidates = new[] { new { content = new { parts = new[] { new { text = texto } } } } }, usageMetadata = new { promptTokenCount = 120, candidatesTokenCount = 30 } }
            : caminho.EndsWith("/chat/completions")
                ? new { choices = new[] { new { message = new { content = texto } } }, usage = new { prompt_tokens = 120, completion_tokens = 30 } }
                : new { message = texto };
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(resposta) };
    }

    /// <summary>
    /// The latest request; it throws if nothing has been sent yet.
    /// </summary>
    public (Uri Url, string? Auth, JsonNode Corpo, string Prompt) Ultimo { get { lock (Pedidos) return Pedidos[^1]; } }

    /// <summary>Dummy keys as a try passes them, and every named HttpClient sent to this handler.</summary>
    public void Ligar(IWebHostBuilder b, bool tokenLocal = true)
    {
        b.UseSetting("Gemini:ApiKey", "chave-gemini-de-teste");
        b.UseSetting("OpenAI:ApiKey", "chave-openai-de-teste");
        // With tokenLocal false no token is set here, and the Desktop API supplies its own.
        if (tokenLocal) b.UseSetting("LocalLlm:Token", "token-local-de-teste");
        // ConfigureAll applies to every named client from IHttpClientFactory, so Gemini, OpenAI
        // and the local server all end here whatever base address they use.
        b.ConfigureTestServices(s => s.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(h => h.PrimaryHandler = this)));
    }
}

public class IaApiFactory : ApiFactory
{
    public ModeloFalso Modelo { get; } = new();
    /// <summary>
    /// Caches the task rather than the client, so each later call awaits the same sign-up instead
    /// of registering again.
    /// </summary>
    private Task<HttpClient>? _cliente;
    /// <summary>One user for the class (sign-up allows 3 a minute), with one account (a trial has 2).</summary>
    public Task<HttpClient> ClienteAsync() => _cliente ??= CreateUserClientAsync();
    /// <summary>
    /// Zero means no account yet; the tests that need one create it on first use and store it here,
    /// because test order is not fixed.
    /// </summary>
    public short Conta;
    /// <summary>
    /// The base settings go first, so the database connection is in place before the model keys and
    /// handler are added.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) { base.ConfigureWebHost(builder); Modelo.Ligar(builder); }
}

public class IaDesktopApiFactory : DesktopApiFactory
{
    public ModeloFalso Modelo { get; } = new();
    /// <summary>The local server's token comes from the Desktop settings, as in the desktop shell's API.</summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) { base.ConfigureWebHost(builder); Modelo.Ligar(builder, tokenLocal: false); }
}

/// <summary>The AI jobs of the cloud edition, each through the provider it names.</summary>
public class AiApiTests : IClassFixture<IaApiFactory>
{
    private readonly IaApiFactory _api;
    public AiApiTests(IaApiFactory api) => _api = api;

    [Fact]
    public async Task Pergunta_vai_ao_provedor_da_preferencia_com_os_dados_do_usuario()
    {
        var c = await _api.ClienteAsync();
        // Reuses the class's account or creates "Corrente" and remembers it.
        var conta = _api.Conta = _api.Conta != 0 ? _api.Conta : await ApiData.CriarContaAsync(c, "Corrente");
        await ApiData.LancarAsync(c, conta, null, -15m, DateTimeHelper.Today, "Padaria do Bairro");
        // The expected answer only comes back if the user's entry reached the prompt, so the check
        // on "answer" also proves the data was sent.
        _api.Modelo.Responde = p => p.Contains("Padaria do Bairro") ? "Você gastou R$ 15,00 na Padaria do Bairro." : "sem dados";

        // A null preference must fall to Gemini. Each row gives the path, the Authorization header
        // and the model name the API reports.
        foreach (var (preferencia, caminho, auth, modelo) in new[]
        {
            ((string?)null, "/v1beta/models/gemini-2.5-flash:generateContent", null, "gemini-2.5-flash"),
            ("OPENAI_GPT4O", "/v1/chat/completions", "Bearer chave-openai-de-teste", "gpt-4o"),
            ("LOCAL", "/chat", "Bearer token-local-de-teste", "phi4:14b"),
        })
        {
            var r = await (await c.PostAsJsonAsync("/api/AiAssistant/ask", new { Question = "quanto gastei na padaria?", ModelPreference = preferencia })).ReadJsonAsync();
            Assert.Equal("Você gastou R$ 15,00 na Padaria do Bairro.", r.GetProperty("answer").GetString());
            Assert.Equal(modelo, r.GetProperty("modelUsed").GetString());
            var pedido = _api.Modelo.Ultimo;
            Assert.Equal(caminho, pedido.Url.AbsolutePath);
            // Gemini carries no Authorization header; its key travels in the query string instead,
            // as checked after the loop.
            Assert.Equal(auth, pedido.Auth);
            Assert.Contains("PERGUNTA: quanto gastei na padaria?", pedido.Prompt);
        }
        // Each ask is expected to make one model call, so the Gemini call from the first row is
        // third from the end.
        Assert.Contains("key=chave-gemini-de-teste", _api.Modelo.Pedidos[^3].Url.Query);
    }

    [Fact]
    public async Task Comando_de_despesa_vira_lancamento_com_o_valor_e_a_data_de_ontem()
    {
        var c = await _api.ClienteAsync();
        // As a model would: the amount from the command, "ontem" from the dates the prompt lists.
        _api.Modelo.Responde = p => $$"""{"isExpenseCommand":true,"valor":45.90,"descricao":"Mercado","data":"{{Regex.Match(p, @"ontem = (\S+)").Groups[1].Value}}","tipoMovimentacao":"S"}""";

        var r = await (await c.PostAsJsonAsync("/api/AiAssistant/parse-expense", new { Command = "gastei 45,90 no mercado ontem" })).ReadJsonAsync();

        // The command must follow its heading on the next line of the prompt.
        Assert.Contains("COMANDO DO USUÁRIO:\ngastei 45,90 no mercado ontem", _api.Modelo.Ultimo.Prompt);
        Assert.True(r.GetProperty("isExpenseCommand").GetBoolean());
        Assert.Equal(45.90m, r.GetProperty("valor").GetDecimal());
        Assert.Equal(DateTimeHelper.Now.Date.AddDays(-1), r.GetProperty("data").GetDateTime().Date);
        // The redirect carries yesterday in yyyy-MM-dd form, the same date the parsed value holds.
        Assert.Contains($"data={DateTimeHelper.Now.AddDays(-1):yyyy-MM-dd}", r.GetProperty("redirectUrl").GetString());
    }

    [Fact]
    public async Task Ferramenta_MCP_ask_ai_assistant_responde_pelo_modelo()
    {
        var c = await _api.ClienteAsync();
        _api.Modelo.Responde = p => p.Contains("PERGUNTA: qual meu saldo?") ? "Seu saldo é R$ 0,00." : "?";
        // An MCP request needs both accept types and the API key; the session header is added once
        // initialize has returned one.
        HttpRequestMessage Rpc(string json, string? sessao)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            req.Headers.Accept.ParseAdd("application/json");
            req.Headers.Accept.ParseAdd("text/event-stream");
            req.Headers.Add("X-API-Key", ApiFactory.McpApiKey);
            if (sessao != null) req.Headers.Add("Mcp-Session-Id", sessao);
            return req;
        }

        var ini = await c.SendAsync(Rpc("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"teste","version":"1"}}}""", null));
        // The session id is taken from the response header if present, otherwise later requests go
        // without one.
        var sessao = ini.Headers.TryGetValues("Mcp-Session-Id", out var v) ? v.First() : null;
        // The initialized notification has no id and must follow initialize before tools can be
        // called.
        await c.SendAsync(Rpc("""{"jsonrpc":"2.0","method":"notifications/initialized"}""", sessao));
        var call = await c.SendAsync(Rpc("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"ask_ai_assistant","arguments":{"question":"qual meu saldo?"}}}""", sessao));
        var corpo = await call.Content.ReadAsStringAsync();
        // The answer may be plain JSON or a server-sent event stream; for "event: message\ndata:
        // {...}" the last "data:" line is kept without its prefix.
        var json = corpo.TrimStart().StartsWith('{') ? corpo : corpo.Split('\n').Last(l => l.StartsWith("data:"))["data:".Length..];

        var texto = JsonDocument.Parse(json).RootElement.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString();
        Assert.Contains("R$ 0,00.", texto);
        // The tool passes no preference, so the question goes to Gemini.
        Assert.EndsWith(":generateContent", _api.Modelo.Ultimo.Url.AbsolutePath);
    }

    [Fact]
    public async Task Extrato_colado_vai_ao_servidor_local_e_vira_importacao()
    {
        var c = await _api.ClienteAsync();
        var conta = _api.Conta = _api.Conta != 0 ? _api.Conta : await ApiData.CriarContaAsync(c, "Corrente");
        _api.Modelo.Responde = p => p.Contains("05/12 PADARIA BOM PAO -15,90")
            ? """[{"Data":"2026-12-05","Descricao":"PADARIA BOM PAO","Valor":-15.90,"Documento":null}]""" : "[]";

        // ParseAiText must use the local server rather than the user's preferred provider, as the
        // next two checks show.
        var r = await (await c.PostAsJsonAsync("/api/OFX/ParseAiText", new { ContaId = conta, TextContent = "05/12 PADARIA BOM PAO -15,90" })).ReadJsonAsync();

        Assert.Equal("/chat", _api.Modelo.Ultimo.Url.AbsolutePath);
        Assert.Equal("Bearer token-local-de-teste", _api.Modelo.Ultimo.Auth);
        Assert.Equal(1, r.GetProperty("totalTransactions").GetInt32());
        var linha = r.GetProperty("transactions")[0];
        Assert.Equal(-15.90m, linha.GetProperty("amount").GetDecimal());
        Assert.Equal("PADARIA BOM PAO", linha.GetProperty("description").GetString());
    }

    [Fact]
    public async Task Extrato_colado_le_as_datas_dd_MM_yyyy_que_o_prompt_pede()
    {
        var c = await _api.ClienteAsync();
        var conta = _api.Conta = _api.Conta != 0 ? _api.Conta : await ApiData.CriarContaAsync(c, "Corrente");
        _api.Modelo.Responde = p => p.Contains("21/12 MERCADO")
            ? """[{"Data":"21/12/2026","Descricao":"MERCADO","Valor":-80.00},{"Data":"05/12/2026","Descricao":"PADARIA","Valor":-15.90}]""" : "[]";

        var r = await (await c.PostAsJsonAsync("/api/OFX/ParseAiText", new { ContaId = conta, TextContent = "21/12 MERCADO -80,00\n05/12 PADARIA -15,90" })).ReadJsonAsync();

        // The model lists 21/12 before 05/12, yet the expected list runs oldest first, so this
        // checks the order as well as the day-first reading.
        Assert.Equal(new[] { new DateTime(2026, 12, 5), new DateTime(2026, 12, 21) },
            r.GetProperty("transactions").EnumerateArray().Select(t => t.GetProperty("date").GetDateTime().Date));
    }

    [Fact]
    public async Task Extrato_lido_pela_OpenAI_le_a_data_com_o_dia_primeiro()
    {
        _api.Modelo.Responde = _ => """{"Transactions":[{"Date":"05/12/2026","Amount":-15.90,"Description":"PADARIA","Type":"DEBIT"}]}""";
        using var scope = _api.Services.CreateScope();

        // Calls the service directly from a scope, bypassing the HTTP endpoint and its checks.
        var linhas = await scope.ServiceProvider.GetRequiredService<NorsaRo.API.Services.OpenAIService>().ParseStatementTextAsync("05/12 PADARIA -15,90");

        // "05/12/2026" must read as 5 December; Assert.Single also fails if more than one row came
        // back.
        Assert.Equal(new DateTime(2026, 12, 5), Assert.Single(linhas).Date);
    }

    [Fact]
    public async Task Extrato_colado_com_o_teste_terminado_nao_chega_ao_modelo()
    {
        // A fresh user, because this test ends the trial and the shared user must keep working for
        // the other tests.
        var c = await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        // Moving the creation date 30 days back makes the trial over without waiting.
        await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioId == uid)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioDataCriacao, DateTime.UtcNow.AddDays(-30))));
        // Counted before the call, so an unchanged count shows the model was never reached.
        var antes = _api.Modelo.Pedidos.Count;

        var r = await c.PostAsJsonAsync("/api/OFX/ParseAiText", new { ContaId = conta, TextContent = "05/12 PADARIA BOM PAO -15,90" });

        // The API answers 402 Payment Required for an ended trial.
        Assert.Equal(HttpStatusCode.PaymentRequired, r.StatusCode);
        Assert.Equal(antes, _api.Modelo.Pedidos.Count);
    }

    [Fact]
    public async Task Plano_de_migracao_pega_as_colunas_que_o_modelo_aponta()
    {
        // The answer is given only when the prompt quotes the header "Quanto", so the sheet sample
        // must reach the model; the indices map data, description and value to columns 0, 1 and 2.
        _api.Modelo.Responde = p => p.Contains("\"Quanto\"")
            ? """{"data":0,"descricao":1,"valor":2,"saida":null,"entrada":null,"categoria":null,"subcategoria":null,"conta":null,"tipo":null}""" : "{}";
        using var scope = _api.Services.CreateScope();
        // The CSV is read from memory with ";" separating the columns.
        var abas = scope.ServiceProvider.GetRequiredService<ISpreadsheetReader>()
            .LerAmostra(new MemoryStream(Encoding.UTF8.GetBytes("Quando;O que;Quanto\n05/01/2025;Padaria;-15,00\n")), ".csv");

        // Starts from an empty plan, so the columns can only come from the model.
        var plano = await scope.ServiceProvider.GetRequiredService<IAiPlanoRefiner>().RefinarAsync(new PlanoImportacao(), abas);

        // A generationConfig asking for JSON shows the refiner went to Gemini in JSON mode.
        Assert.Equal("application/json", (string?)_api.Modelo.Ultimo.Corpo["generationConfig"]!["responseMimeType"]);
        Assert.True(plano.RefinadoPorIa);
        Assert.Equal((0, 1, 2), (plano.Colunas.Data, plano.Colunas.Descricao, plano.Colunas.Valor));
    }

    [Fact]
    public async Task Relatorio_mensal_traz_o_resumo_do_modelo()
    {
        var c = await _api.ClienteAsync();
        var conta = _api.Conta = _api.Conta != 0 ? _api.Conta : await ApiData.CriarContaAsync(c, "Corrente");
        await ApiData.LancarAsync(c, conta, null, -80m, new DateTime(2026, 11, 10), "Farmácia");
        // Matches only when the prompt carries the month's totals serialized with TotalDespesa at
        // 80.
        _api.Modelo.Responde = p => p.Contains("\"TotalDespesa\":80") ? "Em novembro você gastou R$ 80,00." : "sem números";

        // Posted with no body: the year and month come from the route.
        var r = await (await c.PostAsync("/api/Relatorios/ai/2026/11/generate", null)).ReadJsonAsync();

        Assert.Contains("resumo executivo", _api.Modelo.Ultimo.Prompt);
        Assert.Equal("Em novembro você gastou R$ 80,00.", r.GetProperty("resumoExecutivo").GetString());
    }
}

/// <summary>The Desktop edition's AI modes: a local model at the runtime the user chose, or the user's own key.</summary>
public class AiDesktopApiTests : IClassFixture<IaDesktopApiFactory>
{
    private readonly IaDesktopApiFactory _api;
    public AiDesktopApiTests(IaDesktopApiFactory api) => _api = api;

    [Fact]
    public async Task Modo_local_e_chave_propria_levam_a_pergunta_ao_provedor_escolhido()
    {
        var c = _api.CreateClient();
        // The local-token header is needed for the Desktop sign-in, which answers with the JWT
        // used after it.
        c.DefaultRequestHeaders.Add("X-MZ-Local", DesktopApiFactory.LocalToken);
        var token = (await (await c.PostAsync("/api/Desktop/profile/signin", null)).ReadJsonAsync()).GetProperty("token").GetString();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        _api.Modelo.Responde = p => p.Contains("DADOS DO USUÁRIO:") ? "Resposta do modelo." : "?";
        try
        {
            await (await c.PutAsJsonAsync("/api/Desktop/ai-config", new { Mode = "localModel", LocalEndpoint = "http://127.0.0.1:5301", LocalModel = "llama3.2" })).ReadJsonAsync();
            // GEMINI_FLASH is asked for, yet the local mode must win, as the next checks show.
            var r = await (await c.PostAsJsonAsync("/api/AiAssistant/ask", new { Question = "como estou este mês?", ModelPreference = "GEMINI_FLASH" })).ReadJsonAsync();
            Assert.Equal("Resposta do modelo.", r.GetProperty("answer").GetString());
            Assert.Equal("http://127.0.0.1:5301/chat", _api.Modelo.Ultimo.Url.ToString());
            Assert.Equal("llama3.2", (string?)_api.Modelo.Ultimo.Corpo["model"]);
            // The bearer comes from the Desktop settings, since this factory's Ligar set no local
            // token.
            Assert.Equal("Bearer desktop-local", _api.Modelo.Ultimo.Auth);

            await (await c.PutAsJsonAsync("/api/Desktop/ai-config", new { Mode = "ownKey", Provider = "OpenAI", ApiKey = "minha-chave" })).ReadJsonAsync();
            r = await (await c.PostAsJsonAsync("/api/AiAssistant/ask", new { Question = "como estou este mês?" })).ReadJsonAsync();
            Assert.Equal("Resposta do modelo.", r.GetProperty("answer").GetString());
            Assert.Equal("/v1/chat/completions", _api.Modelo.Ultimo.Url.AbsolutePath);
            // In own-key mode the user's key becomes the OpenAI bearer.
            Assert.Equal("Bearer minha-chave", _api.Modelo.Ultimo.Auth);
        }
        finally
        {
            // The AI mode is kept in the shared test data folder: the other Desktop tests start without it.
            File.Delete(Path.Combine(Environment.GetEnvironmentVariable("MONEYGENIE_DATA_DIR")!, "ai-config.dat"));
        }
    }

    [Fact]
    public async Task Modo_gravado_pela_API_chega_ao_Web_que_ja_tinha_lido_o_seu()
    {
        // The desktop runs the API and the Web as two processes, each with its own store of ai-config.dat (the Web's hides the assistant).
        var web = new NorsaRo.API.Services.Desktop.DesktopAiModeStore(Microsoft.Extensions.Logging.Abstractions.NullLogger<NorsaRo.API.Services.Desktop.DesktopAiModeStore>.Instance);
        var c = _api.CreateClient();
        c.DefaultRequestHeaders.Add("X-MZ-Local", DesktopApiFactory.LocalToken);
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await (await c.PostAsync("/api/Desktop/profile/signin", null)).ReadJsonAsync()).GetProperty("token").GetString());
        // The Web-side store is read before the API writes, and it starts in Disabled mode.
        Assert.Equal(NorsaRo.API.Services.Desktop.AiMode.Disabled, web.Get().Mode);
        try
        {
            (await c.PutAsJsonAsync("/api/Desktop/ai-config", new { Mode = "localModel", LocalEndpoint = "http://127.0.0.1:5301" })).EnsureSuccessStatusCode();
            // The same store instance now reports the mode the API saved, so Get must pick up a
            // file written after its first read.
            Assert.Equal(NorsaRo.API.Services.Desktop.AiMode.LocalModel, web.Get().Mode);
        }
        finally { File.Delete(Path.Combine(Environment.GetEnvironmentVariable("MONEYGENIE_DATA_DIR")!, "ai-config.dat")); }
    }
}
