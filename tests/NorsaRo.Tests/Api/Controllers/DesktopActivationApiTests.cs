/*
 * Tests Desktop licence activation by device code against a fake issuer. ActivationApiFactory
 * routes every HttpClient the app builds through Emissor. Emissor answers the code and token
 * routes, records each URL it is asked for, and returns 404 for anything else. The test starts the
 * flow, polls once, and checks the recorded calls and that the licence state stays trial.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace NorsaRo.Tests.Api;

/// <summary>
/// The Desktop edition's activation against the licence issuer at the shipped
/// Licenciamento:BaseUrl. The issuer is an in-test handler answering as DesktopIssuerController
/// does (routes under licenca/device/*, the licence in "signedLicense"); the licence it hands over
/// is not signed by the product's key, so the app refuses it.
/// </summary>
public class ActivationApiFactory : DesktopApiFactory
{
    /// <summary>
    /// Each outbound request's URL without its query, in call order. It lives on the factory so the
    /// test can read it after the calls.
    /// </summary>
    public List<string> Pedidos { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // ConfigureHttpClientDefaults applies to every client made by IHttpClientFactory, so each
        // of them sends through Emissor instead of the network.
        builder.ConfigureServices(s => s.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => new Emissor(Pedidos))));
    }

    private sealed class Emissor(List<string> pedidos) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            // GetLeftPart(UriPartial.Path) keeps scheme, host, port and path and drops the query,
            // so the assertion compares bare routes.
            pedidos.Add(req.RequestUri!.GetLeftPart(UriPartial.Path));
            object? corpo = req.RequestUri.AbsolutePath switch
            {
                "/licenca/device/code" => new { deviceCode = "A1B2C3", userCode = "ABCD-EFGH", verificationUri = "/ativar", verificationUriComplete = "/ativar?code=ABCD-EFGH", interval = 3, expiresIn = 600 },
                "/licenca/device/token" => new { status = "approved", signedLicense = "{\"key\":\"NR-FORJADA\",\"owner\":\"x\"}" },
                _ => null,
            };
            // Unknown paths get 404; known ones get 200 with the object serialized as JSON.
            return Task.FromResult(corpo is null ? new HttpResponseMessage(HttpStatusCode.NotFound) : new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(corpo) });
        }
    }
}

public class DesktopActivationApiTests : IClassFixture<ActivationApiFactory>
{
    private readonly ActivationApiFactory _api;
    public DesktopActivationApiTests(ActivationApiFactory api) => _api = api;

    [Fact]
    public async Task Ativacao_pelo_navegador_le_a_licenca_do_emissor_e_recusa_a_que_nao_e_assinada()
    {
        var c = _api.CreateClient();
        c.DefaultRequestHeaders.Add("X-MZ-Local", DesktopApiFactory.LocalToken);

        var inicio = await (await c.PostAsync("/api/Desktop/license/device/start", null)).ReadJsonAsync();
        // The API returns the issuer's userCode to the caller as codigoUsuario.
        Assert.Equal("ABCD-EFGH", inicio.GetProperty("codigoUsuario").GetString());

        var consulta = await (await c.PostAsync("/api/Desktop/license/device/poll?codigo=ABCD-EFGH", null)).ReadJsonAsync();
        Assert.Equal("erro", consulta.GetProperty("status").GetString());
        // Exactly two calls on the configured issuer base, code first and then token; an extra or
        // reordered call fails the test.
        Assert.Equal(new[] { "http://localhost:5266/licenca/device/code", "http://localhost:5266/licenca/device/token" }, _api.Pedidos);
        // The refused licence leaves the state at trial.
        Assert.Equal("trial", (await (await c.GetAsync("/api/Desktop/license/estado")).ReadJsonAsync()).GetProperty("situacao").GetString());
    }
}
