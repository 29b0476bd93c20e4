using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorsaRo.API.Services.Desktop;
using NorsaRo.API.Models;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class WizardPagesTests
{
    private readonly WebAppFixture _web;
    public WizardPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Assistente_oferece_o_banco_e_cria_a_conta_escolhida()
    {
        var nomeBanco = Unico("Banco");
        var bancoId = await _web.ComBancoAsync(async db =>
        {
            var b = new Banco { BancoNome = nomeBanco, BancoStatus = true, BancoPadrao = true, BancoRanking = 1 };
            db.Bancos.Add(b);
            await db.SaveChangesAsync();
            return b.BancoId;
        });
        var c = await NovoUsuarioAsync(_web);

        Assert.Contains(nomeBanco, await TextoAsync(c, "/Wizard"));

        var conta = Unico("Minha conta");
        var r = await c.PostAsJsonAsync("/Wizard/Finish", new
        {
            nome = "Teste", sobrenome = "Wizard", dataNascimento = "1990-01-01",
            selectedBankIds = new[] { bancoId },
            bankAccountNames = new Dictionary<string, string> { [bancoId.ToString()] = conta },
            selectedCategoryBaseIds = Array.Empty<short>(),
            availableCategoriesBase = Array.Empty<object>(),
        });
        var resposta = await r.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(resposta.GetProperty("success").GetBoolean(), resposta.ToString());

        Assert.Contains(conta, await TextoAsync(c, "/Contas"));
    }

    [Fact]
    public async Task Nome_recusado_pela_API_volta_ao_assistente_com_a_mensagem()
    {
        var c = await NovoUsuarioAsync(_web);
        var r = await c.PostAsJsonAsync("/Wizard/Finish", new
        {
            nome = "Eu", sobrenome = "", dataNascimento = "1990-01-01",
            selectedBankIds = Array.Empty<short>(), selectedCategoryBaseIds = Array.Empty<short>(),
            availableCategoriesBase = Array.Empty<object>(),
        });
        var resposta = await r.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(resposta.GetProperty("success").GetBoolean());
        Assert.Contains("entre 3 e 100", resposta.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Assistente_do_app_oferece_so_os_provedores_de_chave_que_a_API_guarda()
    {
        using var local = _web.Local();
        var c = await _web.NovoUsuarioEmAsync(local);
        // api/Desktop/ai-config lê Provider como AiKeyProvider; um nome fora dele guardava a chave como a de outro provedor.
        var select = Regex.Match(await PaginaAsync(c, "/Wizard"), "id=\"aiProvider\">(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;
        Assert.Equal(Enum.GetNames<AiKeyProvider>(), Regex.Matches(select, "<option>(\\w+)</option>").Select(m => m.Groups[1].Value));
    }

    /// <summary>A API do desktop em api/Desktop/ai-config: guarda o corpo do PUT; o resto segue para a API de teste.</summary>
    private sealed class AiConfigDoDesktop(HttpMessageHandler resto, List<string> corpos) : DelegatingHandler(resto)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            if (req.RequestUri!.AbsolutePath != "/api/Desktop/ai-config") return await base.SendAsync(req, ct);
            if (req.Method == HttpMethod.Put) corpos.Add(await req.Content!.ReadAsStringAsync(ct));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { mode = "Disabled", provider = "Gemini" }) };
        }
    }

    [Fact]
    public async Task Configuracoes_do_app_mudam_o_modo_de_IA_que_o_Wizard_escolheu()
    {
        var corpos = new List<string>();
        using var local = _web.Local(s => s.AddHttpClient("API").ConfigurePrimaryHttpMessageHandler(() => new AiConfigDoDesktop(_web.Api.Server.CreateHandler(), corpos)));
        var c = await _web.NovoUsuarioEmAsync(local);
        var html = await PaginaAsync(c, "/Settings");
        // Settings/AiConfig (GET/POST) não tinha quem o chamasse: depois do Wizard o modo de IA não mudava mais.
        Assert.Contains("await fetch('/Settings/AiConfig', { method: 'POST'", html);
        var req = new HttpRequestMessage(HttpMethod.Post, "/Settings/AiConfig") { Content = JsonContent.Create(new { mode = "localModel", localEndpoint = "http://127.0.0.1:11434" }) };
        req.Headers.Add("RequestVerificationToken", Token(html));
        Assert.Equal(HttpStatusCode.OK, (await c.SendAsync(req)).StatusCode);
        Assert.Contains("\"mode\":\"localModel\"", Assert.Single(corpos));
    }
}
