// A stand-in for Sign in with Apple's key set and for the App Store Server API, for local runs and tries.
// Only the calls the API makes:
//   GET /auth/keys   (Apple:JwksUrl)   the JWKS of this stand-in's own RSA key (made at start, never Apple's);
//        Services/AppleTokenValidator checks id tokens against it.
//   GET /inApps/v1/subscriptions/{originalTransactionId}   (Billing:AppleStoreKitBaseUrl,
//        Services/Billing/ApplePurchaseValidator): no purchase is known here, every transaction answers
//        404 not found, so nobody is made paid.
// For tries and tests only: POST /test/id-token {"email": "...", "aud": "..."} answers {"id_token": ...}, an id
// token signed with this stand-in's key for that e-mail (issuer https://appleid.apple.com, as the validator
// expects; aud = the given one, else Apple:Audience, else "norsaro-local"; sub the same for the same e-mail;
// valid 10 minutes), to be posted to api/Auth/external-login with Provider "Apple".
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

using var rsa = RSA.Create(2048);
var kid = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
var key = rsa.ExportParameters(false);

static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

app.MapGet("/auth/keys", () => Results.Json(new
{
    keys = new[] { new { kty = "RSA", kid, use = "sig", alg = "RS256", n = B64(key.Modulus!), e = B64(key.Exponent!) } }
}));

app.MapGet("/inApps/v1/subscriptions/{originalTransactionId}", (string originalTransactionId) =>
    Results.Json(new { errorCode = 4040010, errorMessage = "Transaction id not found." }, statusCode: 404));

app.MapPost("/test/id-token", async (HttpRequest req) =>
{
    var body = await JsonNode.ParseAsync(req.Body);
    var email = body?["email"]?.GetValue<string>();
    if (string.IsNullOrWhiteSpace(email))
        return Results.BadRequest(new { error = "email is required" });
    var aud = body!["aud"]?.GetValue<string>() ?? app.Configuration["Apple:Audience"] ?? "norsaro-local";
    // Apple's sub is stable per user and app team: here it is derived from the e-mail.
    var sub = "000000." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())))[..32].ToLowerInvariant();
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var header = JsonSerializer.SerializeToUtf8Bytes(new { kid, alg = "RS256" });
    var payload = JsonSerializer.SerializeToUtf8Bytes(new
    {
        iss = "https://appleid.apple.com", aud, exp = now + 600, iat = now, sub,
        email, email_verified = "true", auth_time = now
    });
    var signingInput = B64(header) + "." + B64(payload);
    var signature = rsa.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return Results.Json(new { id_token = signingInput + "." + B64(signature), sub });
});

app.Run();
