/*
 * Runs the API with its outside-server settings and sends every HttpClient built by its client
 * factory to one ForaDaMaquina handler. The handler answers notification, webhook, Apple key,
 * StoreKit and S3 requests in memory and records them. Tests act through the API or through
 * services from its container, then assert on those records: Mensagens, Avisos, StoreKit and
 * TemObjeto. ServidoresExternosTestes carries the shared helpers. The handler lives as long as the
 * host, so records pile up across the tests of a class, and each test filters by a fresh email or
 * token.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Billing;

namespace NorsaRo.Tests.Api;

/// <summary>
/// The API with its shipped addresses of the outside servers (OneSignal, Discord, Apple, object storage on
/// 127.0.0.1) and every HttpClient of its factory answered by <see cref="ForaDaMaquina"/>, which does what
/// the stand-ins in stubs/ and the object storage server do.
/// </summary>
public class ApiComServidoresExternos : ApiFactory
{
    /// <summary>
    /// Registered as Apple:ClientIds:0 and used as the audience of the tokens the Apple sign-in
    /// test signs, so the two must match.
    /// </summary>
    public const string AppleAud = "norsaro-teste";
    /// <summary>
    /// One handler for the whole host, which holds every record the tests read.
    /// </summary>
    public ForaDaMaquina Fora { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The base settings apply first, and the values below are set over them.
        base.ConfigureWebHost(builder);
        builder.UseSetting("Discord:WebhookUrl", "http://127.0.0.1:5303/api/webhooks/norsaro/local");
        builder.UseSetting("OneSignal:AppId", "app-teste");
        builder.UseSetting("OneSignal:ApiKey", "chave-teste");
        builder.UseSetting("Minio:AccessKey", "S3RVER");
        builder.UseSetting("Minio:SecretKey", "S3RVER");
        builder.UseSetting("Apple:ClientIds:0", AppleAud);
        builder.UseSetting("Billing:AppleRealVerificationEnabled", "true");
        builder.UseSetting("Billing:AppleKeyId", "KEY123");
        builder.UseSetting("Billing:AppleIssuerId", "issuer-teste");
        builder.UseSetting("Billing:AppleBundleId", "br.exemplo.norsaro");
        // A new P-256 key is made for each host and passed as PEM. The handler never reads request
        // credentials.
        builder.UseSetting("Billing:ApplePrivateKeyPem", ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKeyPem());
        // The factory returns this same Fora every time it builds a primary handler.
        builder.ConfigureTestServices(s => s.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => Fora)));
    }
}

/// <summary>OneSignal, a Discord webhook, Apple's key set and StoreKit, and an S3 object store, in memory.</summary>
public sealed class ForaDaMaquina : HttpMessageHandler
{
    /// <summary>
    /// One entry per recipient: Canal is "email" or "push", and Para is the address or the device
    /// token.
    /// </summary>
    public readonly List<(string Canal, string Para, string Assunto, string Corpo)> Mensagens = new();
    /// <summary>
    /// The thread name, thread id and first embed of each webhook post.
    /// </summary>
    public readonly List<(string Thread, string ChannelId, JsonNode Embed)> Avisos = new();
    /// <summary>
    /// Every StoreKit subscription request as received, kept so its URL can be checked.
    /// </summary>
    public readonly List<HttpRequestMessage> StoreKit = new();
    /// <summary>
    /// Its public half is served from /auth/keys, and the Apple test signs tokens with it.
    /// </summary>
    public readonly RSA AppleRsa = RSA.Create(2048);
    /// <summary>
    /// Notification id mapped to its recipient count, which the stats branch reads back.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _notificacoes = new();
    /// <summary>
    /// Thread id mapped to thread name, for the threads created so far.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _threads = new();
    /// <summary>
    /// Keyed by "bucket/object path", holding the body and its content type.
    /// </summary>
    private readonly ConcurrentDictionary<string, (byte[] Dados, string Tipo)> _objetos = new();
    /// <summary>
    /// A plain HashSet, so every use is locked.
    /// </summary>
    private readonly HashSet<string> _buckets = new();

    private static HttpResponseMessage Json(object o, HttpStatusCode s = HttpStatusCode.OK) =>
        new(s) { Content = new StringContent(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The body is read into bytes once and handed to whichever branch needs to parse it.
        var path = req.RequestUri!.AbsolutePath;
        var corpo = req.Content == null ? Array.Empty<byte>() : await req.Content.ReadAsByteArrayAsync(ct);
        // Any request to port 9000 is treated as S3. The path is unescaped and trimmed of slashes,
        // so "/bucket/a/b" becomes the key "bucket/a/b".
        if (req.RequestUri.Port == 9000) return S3(req, Uri.UnescapeDataString(path).Trim('/'), corpo);
        if (path == "/api/v1/notifications")
        {
            var b = JsonNode.Parse(corpo)!;
            // L gathers the string arrays under the given keys; a key that is missing adds
            // nothing.
            List<string> L(params string[] ks) => ks.SelectMany(k => b[k]?.AsArray().Select(x => x!.GetValue<string>()) ?? []).ToList();
            var emails = L("include_email_tokens", "email_to");
            // Email tokens win: if any are present the message is an email, otherwise device ids
            // make it a push. For example, one include_player_ids entry gives one push record and
            // recipients = 1.
            var para = emails.Count > 0 ? emails : L("include_player_ids", "include_subscription_ids");
            var id = Guid.NewGuid().ToString();
            _notificacoes[id] = para.Count;
            lock (Mensagens)
                foreach (var p in para)
                    Mensagens.Add(emails.Count > 0
                        ? ("email", p, (string)b["email_subject"]!, (string)b["email_body"]!)
                        : ("push", p, (string)b["headings"]!["en"]!, (string)b["contents"]!["en"]!));
            return Json(new { id, recipients = para.Count });
        }
        // A known id reports all of its recipients as successful and none as failed; an unknown id
        // gets 404.
        if (path.StartsWith("/notifications/"))
            return _notificacoes.TryGetValue(path["/notifications/".Length..], out var n)
                ? Json(new { successful = n, failed = 0, converted = 0 }) : Json(new { errors = new[] { "not found" } }, HttpStatusCode.NotFound);
        if (path.StartsWith("/api/webhooks/"))
        {
            var b = JsonNode.Parse(corpo)!;
            var threadId = System.Web.HttpUtility.ParseQueryString(req.RequestUri.Query)["thread_id"];
            // A thread id this handler did not create gets 404 Unknown Channel.
            if (threadId != null && !_threads.ContainsKey(threadId)) return Json(new { message = "Unknown Channel" }, HttpStatusCode.NotFound);
            // With no thread_id, a new thread is made and named from thread_name in the body.
            if (threadId == null) _threads[threadId = Guid.NewGuid().ToString("N")] = (string)b["thread_name"]!;
            lock (Avisos) Avisos.Add((_threads[threadId], threadId, b["embeds"]![0]!));
            // channel_id echoes the thread id, so a later post that passes it lands in the same
            // thread.
            return Json(new { id = Guid.NewGuid().ToString("N"), channel_id = threadId });
        }
        if (path == "/auth/keys")
        {
            // A key set with one RSA key under kid apple-teste, the same kid the test tokens
            // carry, with modulus and exponent base64url-encoded.
            var k = AppleRsa.ExportParameters(false);
            return Json(new { keys = new[] { new { kty = "RSA", kid = "apple-teste", alg = "RS256", n = Base64UrlEncoder.Encode(k.Modulus), e = Base64UrlEncoder.Encode(k.Exponent) } } });
        }
        if (path.StartsWith("/inApps/v1/subscriptions/"))
        {
            lock (StoreKit) StoreKit.Add(req);
            // Every lookup gets this not-found answer, whatever the transaction id.
            return Json(new { errorCode = 4040010, errorMessage = "Transaction id not found." }, HttpStatusCode.NotFound);
        }
        // Any other address throws, so an outside call not handled here fails its request.
        throw new HttpRequestException($"fora da máquina: {req.RequestUri}");
    }

    /// <summary>Path-style S3: bucket exists/make (policy not served, as the object storage server), put, stat, get, remove.</summary>
    private HttpResponseMessage S3(HttpRequestMessage req, string chave, byte[] corpo)
    {
        // The first key segment names the bucket.
        var bucket = chave.Split('/')[0];
        // A key with no slash is a bucket-level call.
        if (!chave.Contains('/'))
        {
            if (req.RequestUri!.Query.Contains("policy")) return new(HttpStatusCode.NotImplemented);
            if (req.Method == HttpMethod.Put) { lock (_buckets) _buckets.Add(bucket); return new(HttpStatusCode.OK); }
            // Any other bucket-level call is an existence check: a listing for a known bucket, or
            // NoSuchBucket for an unknown one.
            lock (_buckets)
                return _buckets.Contains(bucket)
                    ? new(HttpStatusCode.OK) { Content = new StringContent($"<ListBucketResult><Name>{bucket}</Name></ListBucketResult>", Encoding.UTF8, "application/xml") }
                    : NaoHa(req, "NoSuchBucket");
        }
        if (req.Method == HttpMethod.Put)
        {
            // A put overwrites any object at the key; with no content type the object is stored as
            // application/octet-stream.
            _objetos[chave] = (corpo, req.Content?.Headers.ContentType?.ToString() ?? "application/octet-stream");
            var r = new HttpResponseMessage(HttpStatusCode.OK);
            // The ETag is the quoted hex MD5 of the body, computed the same way when the object is
            // read.
            r.Headers.ETag = new EntityTagHeaderValue($"\"{Convert.ToHexString(MD5.HashData(corpo))}\"");
            return r;
        }
        // Delete answers 204 whether or not the key existed.
        if (req.Method == HttpMethod.Delete) { _objetos.TryRemove(chave, out _); return new(HttpStatusCode.NoContent); }
        if (!_objetos.TryGetValue(chave, out var o))
            return NaoHa(req, "NoSuchKey");
        // HEAD gets an empty body but the same headers, with ContentLength set to the stored
        // length.
        var resp = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(req.Method == HttpMethod.Head ? [] : o.Dados) };
        resp.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(o.Tipo);
        resp.Content.Headers.ContentLength = o.Dados.Length;
        resp.Content.Headers.LastModified = DateTimeOffset.UtcNow;
        resp.Headers.ETag = new EntityTagHeaderValue($"\"{Convert.ToHexString(MD5.HashData(o.Dados))}\"");
        return resp;
    }

    /// <summary>404 with S3's error document (none for HEAD).</summary>
    private static HttpResponseMessage NaoHa(HttpRequestMessage req, string codigo) => new(HttpStatusCode.NotFound)
    {
        Content = req.Method == HttpMethod.Head ? null : new StringContent($"<Error><Code>{codigo}</Code><Message>{codigo}</Message></Error>", Encoding.UTF8, "application/xml")
    };

    /// <summary>
    /// True when any stored key starts with the prefix. For example,
    /// "norsaro-anexos/attachments/5/" matches every attachment of user 5.
    /// </summary>
    public bool TemObjeto(string prefixo) => _objetos.Keys.Any(k => k.StartsWith(prefixo));
}

/// <summary>
/// The jobs that reach the outside servers. The sign-up and login limits (3 and 5 a minute from one address)
/// hold per API host, so the jobs are spread over four classes, each with its own host.
/// </summary>
public abstract class ServidoresExternosTestes : IClassFixture<ApiComServidoresExternos>
{
    protected readonly ApiComServidoresExternos _api;
    protected ServidoresExternosTestes(ApiComServidoresExternos api) => _api = api;

    protected string UltimoEmail(string para)
    {
        // Returns the body of the latest email to that address, under the same lock the handler
        // uses; Last throws if none has arrived.
        lock (_api.Fora.Mensagens) return _api.Fora.Mensagens.Last(m => m.Canal == "email" && m.Para == para).Corpo;
    }

    protected async Task<HttpClient> AdminAsync(string email)
    {
        var c = await _api.CreateUserClientAsync(email);
        // Promotes the user in the database, then logs in again and puts the new token on the
        // client, so admin calls carry a token issued after the change.
        await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioRole, "Admin")));
        var login = await (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Senha123abc" })).ReadJsonAsync();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
        return c;
    }
}

/// <summary>
/// Email delivery through OneSignal: the sign-up PIN and the password reset link.
/// </summary>
public class EmailsApiTests(ApiComServidoresExternos api) : ServidoresExternosTestes(api)
{
    [Fact]
    public async Task Cadastro_recebe_o_PIN_por_email_e_o_PIN_do_email_abre_a_conta()
    {
        // A client with no user, since registration is what is being tested.
        var c = _api.CreateClient();
        var email = $"pin{Guid.NewGuid():N}@teste.com.br";
        (await c.PostAsJsonAsync("/api/Auth/register", new { UsuarioNome = "Ana", UsuarioEmail = email, UsuarioSenha = "Senha123abc" })).EnsureSuccessStatusCode();

        // The PIN sits in the HTML body inside class='pin', and six digits are expected.
        var pin = Regex.Match(UltimoEmail(email), @"class='pin'>(\d+)<").Groups[1].Value;
        Assert.Equal(6, pin.Length);
        var ok = await (await c.PostAsJsonAsync("/api/Auth/validate-pin", new { Email = email, Pin = pin })).ReadJsonAsync();
        Assert.False(string.IsNullOrEmpty(ok.GetProperty("token").GetString()));
    }

    [Fact]
    public async Task Recuperacao_de_senha_chega_por_email_e_o_link_troca_a_senha()
    {
        var email = $"rs{Guid.NewGuid():N}@teste.com.br";
        var c = await _api.CreateUserClientAsync(email);
        (await c.PostAsJsonAsync("/api/Auth/forgot-password", new { Email = email })).EnsureSuccessStatusCode();

        // The reset token is read from the ResetPassword link in the email body.
        var token = Regex.Match(UltimoEmail(email), @"ResetPassword\?token=([\w-]+)").Groups[1].Value;
        (await c.PostAsJsonAsync("/api/Auth/reset-password", new { Token = token, NewPassword = "NovaSenha456xyz" })).EnsureSuccessStatusCode();
        // A login with the new password returns 200, which shows the reset token was accepted.
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "NovaSenha456xyz" })).StatusCode);
    }

}

public class AvisosApiTests(ApiComServidoresExternos api) : ServidoresExternosTestes(api)
{
    [Fact]
    public async Task Novos_cadastros_chegam_ao_Discord_na_mesma_thread()
    {
        var a = $"d1{Guid.NewGuid():N}@teste.com.br";
        var b = $"d2{Guid.NewGuid():N}@teste.com.br";
        var c = _api.CreateClient();
        foreach (var email in new[] { a, b })
            (await c.PostAsJsonAsync("/api/Auth/register", new { UsuarioNome = "Novo", UsuarioEmail = email, UsuarioSenha = "Senha123abc" })).EnsureSuccessStatusCode();

        List<(string Thread, string ChannelId, JsonNode Embed)> avisos;
        // Avisos also holds posts from other tests on this host, so only embeds that mention these
        // two emails are kept.
        lock (_api.Fora.Avisos) avisos = _api.Fora.Avisos.Where(x => x.Embed.ToJsonString().Contains(a) || x.Embed.ToJsonString().Contains(b)).ToList();
        Assert.Equal(2, avisos.Count);
        Assert.All(avisos, x => Assert.Equal("Cadastros", x.Thread));
        // Both posts share a channel id. The handler makes a new id whenever thread_id is missing,
        // so the second post reused the first thread.
        Assert.Equal(avisos[0].ChannelId, avisos[1].ChannelId);
    }

    [Fact]
    public async Task Campanha_de_marketing_manda_email_e_push_e_le_as_entregas()
    {
        // The admin user is also the campaign's only recipient.
        var adm = await AdminAsync($"mk{Guid.NewGuid():N}@teste.com.br");
        var uid = _api.UltimoUsuarioId;
        var token = $"player-{Guid.NewGuid():N}";
        await _api.WithDbAsync(db =>
        {
            // A device with a unique push token, so this test's push can be picked out of the
            // shared records.
            db.DeviceUsuarios.Add(new DeviceUsuario { DeviceId = "celular", DeviceType = 1, UsuarioId = uid, AppVersion = "1.0", PushToken = token, DeviceUsuarioUltimoAcesso = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });

        var r = await (await adm.PostAsJsonAsync("/api/Admin/marketing/dispatch", new
        {
            UserIds = new[] { uid }, Channel = "both", Subject = "Novidades", BodyContent = "<p>Metas novas</p>",
            PushTitle = "Novidades", PushMessage = "Metas novas", SegmentKey = "todos", SegmentLabel = "Todos"
        })).ReadJsonAsync();

        lock (_api.Fora.Mensagens) Assert.Contains(_api.Fora.Mensagens, m => m.Canal == "push" && m.Para == token && m.Corpo == "Metas novas");
        var stats = await (await adm.GetAsync($"/api/Admin/marketing/campaigns/{r.GetProperty("campaignId").GetInt32()}/stats")).ReadJsonAsync();
        // Each count is 1: the handler reports every recipient of a notification as successful,
        // and each notification went to one recipient.
        Assert.Equal(1, stats.GetProperty("emailDelivered").GetInt32());
        Assert.Equal(1, stats.GetProperty("pushDelivered").GetInt32());
    }

}

public class AppleEAnexosApiTests(ApiComServidoresExternos api) : ServidoresExternosTestes(api)
{
    [Fact]
    public async Task Entrar_com_a_Apple_cria_o_usuario_do_email_do_token_e_o_acha_de_novo()
    {
        var email = $"apple{Guid.NewGuid():N}@teste.com.br";
        // Builds an Apple-issued token for AppleAud, carrying subject and email claims for this
        // email, valid for ten minutes and signed RS256 under kid apple-teste.
        string Token(RSA chave) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            "https://appleid.apple.com", ApiComServidoresExternos.AppleAud, [new Claim("sub", "001." + email), new Claim("email", email)],
            DateTime.UtcNow, DateTime.UtcNow.AddMinutes(10), new SigningCredentials(new RsaSecurityKey(chave) { KeyId = "apple-teste" }, SecurityAlgorithms.RsaSha256)));
        var c = _api.CreateClient();

        // The body's Email differs from the token's. Only one user with the token's email exists
        // afterwards, so the account is tied to the token's email.
        var primeiro = await (await c.PostAsJsonAsync("/api/Auth/external-login", new { Provider = "Apple", IdToken = Token(_api.Fora.AppleRsa), Email = "outro@teste.com.br" })).ReadJsonAsync();
        // A second login with an empty Email resolves to the same user id.
        var segundo = await (await c.PostAsJsonAsync("/api/Auth/external-login", new { Provider = "Apple", IdToken = Token(_api.Fora.AppleRsa), Email = "" })).ReadJsonAsync();
        Assert.Equal(primeiro.GetProperty("userId").GetInt32(), segundo.GetProperty("userId").GetInt32());
        Assert.Equal(1, await _api.WithDbAsync(db => db.Usuarios.CountAsync(u => u.UsuarioEmail == email)));

        // The kid is the same but the RSA key is new, so the signature does not verify and the
        // login gets 401.
        var alheio = await c.PostAsJsonAsync("/api/Auth/external-login", new { Provider = "Apple", IdToken = Token(RSA.Create(2048)), Email = "" });
        Assert.Equal(HttpStatusCode.Unauthorized, alheio.StatusCode);
    }

    [Fact]
    public async Task App_Store_nao_conhece_a_transacao_e_a_compra_nao_vale()
    {
        using var scope = _api.Services.CreateScope();
        // Resolved straight from the container, with real Apple verification switched on in the
        // host settings.
        var validador = scope.ServiceProvider.GetRequiredService<ApplePurchaseValidator>();

        var r = await validador.ValidateAsync("premium_mensal", "2000000123456789", "2000000123456789", "br.exemplo.norsaro");

        Assert.False(r.IsValid);
        Assert.Equal("Transação não encontrada na App Store", r.Reason);
        // The lookup goes to the subscriptions path, ending with the transaction id.
        lock (_api.Fora.StoreKit) Assert.Equal("http://127.0.0.1:5304/inApps/v1/subscriptions/2000000123456789", _api.Fora.StoreKit.Last().RequestUri!.ToString());
    }

    [Fact]
    public async Task Anexo_vai_para_o_armazenamento_de_objetos_e_volta_igual()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var mov = (await ApiData.LancarAsync(c, conta, null, -50m, new DateTime(2026, 12, 5), "Farmácia")).GetProperty("movimentacaoId").GetDecimal();
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n");
        var form = new MultipartFormDataContent { { new ByteArrayContent(pdf), "file", "nota.pdf" } };

        var url = (await (await c.PostAsync($"/api/Movimentacoes/{mov}/anexo", form)).ReadJsonAsync()).GetProperty("movimentacaoAnexo").GetString();
        // The returned URL points into the norsaro-anexos bucket, under this user's attachments
        // prefix.
        Assert.StartsWith($"http://127.0.0.1:9000/norsaro-anexos/attachments/{_api.UltimoUsuarioId}/", url);
        var volta = await c.GetAsync($"/api/Movimentacoes/{mov}/anexo");
        Assert.Equal("application/pdf", volta.Content.Headers.ContentType?.MediaType);
        // The bytes read back equal the uploaded PDF, and the content type is application/pdf.
        Assert.Equal(pdf, await volta.Content.ReadAsByteArrayAsync());

        (await c.DeleteAsync($"/api/Movimentacoes/{mov}/anexo")).EnsureSuccessStatusCode();
        // After the delete, no object remains under the user's prefix.
        Assert.False(_api.Fora.TemObjeto($"norsaro-anexos/attachments/{_api.UltimoUsuarioId}/"));
    }
}

public class AlertasPushApiTests(ApiComServidoresExternos api) : ServidoresExternosTestes(api)
{
    [Fact]
    public async Task Alerta_com_push_ligado_chega_ao_celular_do_usuario()
    {
        // AdminAsync creates the user and sets the client's token; uid is that user.
        var adm = await AdminAsync($"al{Guid.NewGuid():N}@teste.com.br");
        var uid = _api.UltimoUsuarioId;
        await _api.WithDbAsync(db =>
        {
            db.DeviceUsuarios.Add(new DeviceUsuario { DeviceId = "celular", DeviceType = 1, UsuarioId = uid, AppVersion = "1.0", PushToken = "player-alerta", DeviceUsuarioUltimoAcesso = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        (await adm.PostAsJsonAsync("/api/Alertas/configuracao", new { CanalPushAtivo = true })).EnsureSuccessStatusCode();

        (await adm.PostAsJsonAsync("/api/Alertas/teste", new { Titulo = "Saldo baixo", Mensagem = "Conta abaixo de R$ 100" })).EnsureSuccessStatusCode();

        // The push heading is the Titulo and the content is the Mensagem, sent to the device's
        // token.
        lock (_api.Fora.Mensagens) Assert.Contains(("push", "player-alerta", "Saldo baixo", "Conta abaixo de R$ 100"), _api.Fora.Mensagens);
    }
}
