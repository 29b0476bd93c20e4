using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Emissão de licenças do app desktop.
///
/// Endpoints:
///   POST device/code      — app pede um código de dispositivo. O usuário abre
///                            uma página, digita o código, e o app recebe a licença.
///   POST device/token     — app faz polling aguardando aprovação.
///   POST device/aprovar   — site manda o código + chave pra aprovar o pedido.
///   POST comprar           — site inicia compra no Mercado Pago.
///   GET  produto           — preço e parcelamento do produto à venda.
///   GET  device/situacao   — situação de um código digitado na página.
/// </summary>
[ApiController]
[Route("licenca")]
[AllowAnonymous]
public class DesktopIssuerController : ControllerBase
{
    /// <summary>Vida de um pedido de código, em segundos.</summary>
    private const int ExpiraSegundos = 600;
    /// <summary>Intervalo de polling que a gente avisa pro app.</summary>
    private const int IntervaloSegundos = 3;
    /// <summary>Intervalo mínimo entre polls antes de voltar a consultar o pedido;
    /// polls mais rápidos recebem "pending".</summary>
    private const int IntervaloMinimoSegundos = 2;

    /// <summary>
    /// Alphabet of 32 symbols, so each of the 8 user-code characters carries 5 bits: 32^8 ≈ 1.1
    /// trillion codes.
    /// </summary>
    private const string Alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // sem 0/O/1/I

    private readonly AlvaVanContext _db;
    private readonly ILicenseSigner _signer;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly Microsoft.Extensions.Logging.ILogger<DesktopIssuerController> _logger;

    public DesktopIssuerController(AlvaVanContext db, ILicenseSigner signer,
        Microsoft.Extensions.Configuration.IConfiguration config,
        Microsoft.Extensions.Logging.ILogger<DesktopIssuerController> logger)
    {
        _db = db; _signer = signer; _config = config; _logger = logger;
    }

    // -------------------------------------------------------------------
    // DEVICE CODE (app abre; usuário digita o código na página)
    // -------------------------------------------------------------------

    /// <summary>Cria um pedido de código de dispositivo, válido por 10 minutos,
    /// e devolve o código do app, o código do usuário e a URL de ativação.</summary>
    [HttpPost("device/code")]
    [EnableRateLimiting("auth")]
    public async Task<ActionResult<DeviceCodeResponse>> Codigo([FromBody] DeviceCodeRequest req)
    {
        var agora = DateTime.UtcNow;

        // Se o userCode gerado colidir com um existente, tenta de novo:
        // 5 tentativas cobrem qualquer colisão pontual sem loop infinito.
        DesktopDeviceCode? pedido = null;
        // A code counts as created only once SaveChangesAsync succeeds; a DbUpdateException is
        // taken as a user-code clash, and after 5 failed tries the request ends in 503 rather than
        // looping.
        for (var tentativa = 0; tentativa < 5 && pedido == null; tentativa++)
        {
            var candidato = new DesktopDeviceCode
            {
                DeviceCodeHash = "", // preenchido logo abaixo com o código cru em mão
                UserCode = GerarUserCode(),
                MachineSeed = Limitar(req?.MachineSeed, 64),
                BuildDate = req?.BuildDate,
                Status = "PENDING",
                CreatedAt = agora,
                ExpiresAt = agora.AddSeconds(ExpiraSegundos),
            };
            // The raw device code (32 random bytes, 64 hex chars) goes only to the app; the table
            // keeps its SHA-256, so the stored rows alone cannot be replayed in the polling
            // endpoint.
            var deviceCode = Convert.ToHexString(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            candidato.DeviceCodeHash = Hash(deviceCode);
            _db.DesktopDeviceCodes.Add(candidato);
            try
            {
                await _db.SaveChangesAsync();
                pedido = candidato;
                return Ok(Montar(candidato, deviceCode));
            }
            catch (DbUpdateException)
            {
                // userCode bateu de novo — desanexa o tracked e tenta outro código.
                _db.Entry(candidato).State = EntityState.Detached;
            }
        }

        _logger.LogError("[EMISSOR] nao consegui gerar userCode unico em 5 tentativas");
        return StatusCode(503, new { error = "tente de novo em instantes" });
    }

    /// <summary>App faz polling aqui até a página aprovar o pedido (ou até
    /// expirar pela vida de 10 minutos que a gente configura na criação).</summary>
    [HttpPost("device/token")]
    public async Task<ActionResult<object>> Token([FromBody] DeviceTokenRequest req)
    {
        var agora = DateTime.UtcNow;
        if (string.IsNullOrWhiteSpace(req?.DeviceCode))
            return Ok(new { status = "expired" });

        // Hashes the trimmed value exactly as it was generated; the hex is uppercase, so a
        // lowercased code from the app would not match.
        var hash = Hash(req.DeviceCode.Trim());
        var pedido = await _db.DesktopDeviceCodes
            .Include(p => p.License)
            .FirstOrDefaultAsync(p => p.DeviceCodeHash == hash && p.Proposito == "LICENCA");

        // A missing, consumed or expired request all give the same "expired" answer, so polling
        // cannot tell an unknown code from an old one.
        if (pedido == null || pedido.Status == "CONSUMED" || pedido.Expirado(agora))
            return Ok(new { status = "expired" });

        // Throttle: se o último poll foi há menos de 2s, responde Pending
        // sem mexer no pedido.
        if (pedido.LastPolledAt.HasValue
            && (agora - pedido.LastPolledAt.Value).TotalSeconds < IntervaloMinimoSegundos)
            return Ok(new { status = "pending" });

        // Set before any outcome below, and each branch saves it, so the 2-second throttle counts
        // every poll that got past it.
        pedido.LastPolledAt = agora;

        if (pedido.Status == "DENIED")
        {
            // A denial is reported once; the request then turns CONSUMED, and later polls get
            // "expired".
            pedido.Status = "CONSUMED";
            pedido.ConsumedAt = agora;
            await _db.SaveChangesAsync();
            return Ok(new { status = "denied" });
        }
        if (pedido.Status != "APPROVED" || pedido.License == null)
        {
            await _db.SaveChangesAsync(); // grava o LastPolledAt
            return Ok(new { status = "pending" });
        }

        // Aprovado: entrega licença e marca consumido pra não entregar 2 vezes o mesmo pedido.
        var assinada = _signer.Assinar(pedido.License);
        // If signing fails the request stays APPROVED and the app keeps getting "pending", so a
        // later poll can still receive the license.
        if (assinada is null)
        {
            await _db.SaveChangesAsync();
            _logger.LogError("[EMISSOR] pedido {User} aprovado mas nao consegui assinar", pedido.UserCode);
            return Ok(new { status = "pending" });
        }
        // Only marked CONSUMED after a signed license exists; a second poll for the same request
        // then falls into "expired" and the license is never delivered twice.
        pedido.Status = "CONSUMED"; pedido.ConsumedAt = agora;
        await _db.SaveChangesAsync();
        _logger.LogInformation("[EMISSOR] licenca entregue para userCode={User} licenca={Lic}",
            pedido.UserCode, pedido.License.DesktopLicenseId);
        return Ok(new { status = "approved", signedLicense = assinada });
    }

    /// <summary>Tela do site: digita o código + chave, aprova o pedido.</summary>
    [HttpPost("device/aprovar")]
    [EnableRateLimiting("auth")]
    public async Task<ActionResult<object>> AprovarPorChave([FromBody] AprovarPorChaveRequest req)
    {
        var agora = DateTime.UtcNow;
        if (string.IsNullOrWhiteSpace(req?.Code) || string.IsNullOrWhiteSpace(req.LicenseKey))
            return BadRequest(new { ok = false, error = "Informe o código e a chave da licença." });

        // Both inputs are normalized the way they are stored: user code to "XXXX-XXXX" and key
        // trimmed and uppercased.
        var userCode = Normalizar(req!.Code);
        var chave = req.LicenseKey.Trim().ToUpperInvariant();

        var pedido = await _db.DesktopDeviceCodes
            .FirstOrDefaultAsync(p => p.UserCode == userCode
                && p.Proposito == "LICENCA" && p.Status == "PENDING");
        // Only PENDING requests are found, so a code already approved, denied or consumed reads as
        // invalid here.
        if (pedido == null || pedido.Expirado(agora))
            return BadRequest(new { ok = false, error = "Código inválido ou expirado. Gere outro no aplicativo." });

        var licenca = await _db.DesktopLicenses
            .Include(l => l.Activations)
            .FirstOrDefaultAsync(l => l.LicenseKey == chave);
        if (licenca == null || licenca.RevokedAt != null)
        {
            _logger.LogWarning(
                "[EMISSOR] aprovacao recusada para chave {Pref}…",
                chave.Length > 6 ? chave[..6] : chave);
            return BadRequest(new { ok = false, error = "Licença não encontrada." });
        }

        // Regra do plano: cada PC que ainda não foi ativado conta contra o teto
        // `MaxDevices`; um aparelho que já está na lista continua passando.
        var ativacoes = licenca.Activations.Where(a => a.DeactivatedAt == null).ToList();
        // An active activation with the same machine seed counts as this PC already being in the
        // plan, so it passes even at the limit and adds no row. A request with no seed never
        // matches.
        var ocupado = pedido.MachineSeed != null && ativacoes.Any(a => a.DeviceHash == pedido.MachineSeed);
        // Example: MaxDevices 2 with 2 active activations rejects a new PC, but approves one
        // already listed.
        if (!ocupado && ativacoes.Count >= licenca.MaxDevices)
            return BadRequest(new { ok = false, error =
                $"Esta licença já está em {ativacoes.Count} computador(es), o máximo do seu plano. " +
                "Desative um deles para usar aqui." });

        // A request without a machine seed is approved without taking a device slot.
        if (!ocupado && !string.IsNullOrWhiteSpace(pedido.MachineSeed))
            _db.DesktopLicenseActivations.Add(new DesktopLicenseActivation
            {
                DesktopLicenseId = licenca.DesktopLicenseId,
                DeviceHash = pedido.MachineSeed!,
                ActivatedAt = agora,
                LastSeenAt = agora,
            });

        pedido.Status = "APPROVED";
        pedido.DesktopLicenseId = licenca.DesktopLicenseId;
        await _db.SaveChangesAsync();
        _logger.LogInformation("[EMISSOR] pedido {User} aprovado por chave (licenca={Lic})",
            userCode, licenca.DesktopLicenseId);
        return Ok(new { ok = true });
    }

    // -------------------------------------------------------------------
    // COMPRA
    // -------------------------------------------------------------------

    /// <summary>Inicia o checkout do Mercado Pago para o código informado e
    /// devolve o link de pagamento.</summary>
    [HttpPost("comprar")]
    [EnableRateLimiting("auth")]
    public async Task<ActionResult<object>> Comprar(
        [FromBody] ComprarRequest req,
        [FromServices] IDesktopSalesService? vendas,
        CancellationToken ct)
    {
        // `IDesktopSalesService` é opcional; sem ele a rota responde 404.
        if (vendas is null)
            return NotFound();

        if (string.IsNullOrWhiteSpace(req?.Code) || string.IsNullOrWhiteSpace(req.Email))
            return BadRequest(new { ok = false, error = "Informe o código e o seu e-mail." });

        var email = req.Email.Trim();
        // Only a minimal check: one '@' somewhere and at most 254 characters.
        if (!email.Contains('@') || email.Length > 254)
            return BadRequest(new { ok = false, error = "E-mail inválido." });

        var compra = await vendas.IniciarAsync(Normalizar(req.Code), email,
            req.Nome?.Trim(), ct);
        if (compra.Erro != null || string.IsNullOrWhiteSpace(compra.InitPoint))
            return BadRequest(new { ok = false, error = compra.Erro ?? "Não consegui abrir o checkout." });

        return Ok(new { ok = true, initPoint = compra.InitPoint });
    }

    /// <summary>Produto à venda (preço + parcelamento), pra página montar a oferta
    /// sem número fixo no HTML.</summary>
    [HttpGet("produto")]
    public ActionResult<object> ProdutoAVenda([FromServices] IDesktopSalesService? vendas)
    {
        if (vendas is null)
            return NotFound();

        var (preco, maximoParcelas, nome) = vendas.Produto;
        // Prices are formatted in pt-BR currency whatever the server culture is.
        var pt = new System.Globalization.CultureInfo("pt-BR");
        return Ok(new
        {
            nome,
            precoVenda = preco,
            parcelasMax = maximoParcelas,
            precoFormatado = preco.ToString("C2", pt),
            parcelaFormatada = maximoParcelas > 1 ? (preco / maximoParcelas).ToString("C2", pt) : null,
        });
    }

    /// <summary>Situação de um código digitado na página: pendente, aprovado,
    /// conectado (entregue ao aplicativo), negado, expirado ou inválido.</summary>
    [HttpGet("device/situacao")]
    public async Task<ActionResult<object>> Situacao([FromQuery] string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return Ok(new { situacao = "invalido" });

        var userCode = Normalizar(codigo);
        // The same user code can reappear after an old request, so the newest row by id decides
        // the state.
        var pedido = await _db.DesktopDeviceCodes
            .OrderByDescending(p => p.DeviceCodeId) // o pedido mais recente com esse código
            .FirstOrDefaultAsync(p => p.UserCode == userCode && p.Proposito == "LICENCA");

        if (pedido == null) return Ok(new { situacao = "invalido" });
        // Only PENDING checks expiry; an APPROVED request past its time still reports "aprovado"
        // here, although polling would say expired.
        if (pedido.Status == "PENDING" && pedido.Expirado(DateTime.UtcNow)) return Ok(new { situacao = "expirado" });
        // Any status outside the three known ones, including DENIED, shows as "negado".
        var estado = pedido.Status switch
        {
            "PENDING" => "pendente",
            "APPROVED" => "aprovado",
            "CONSUMED" => "conectado",
            _ => "negado",
        };
        return Ok(new { situacao = estado });
    }

    // -------------------------------------------------------------------

    private DeviceCodeResponse Montar(DesktopDeviceCode pedido, string deviceCode)
    {
        // URL de ativação configurada; sem ela, usa o caminho relativo /ativar.
        var baseUrl = (_config["Licenciamento:UrlAtivacao"] ?? "").TrimEnd('/');
        // An empty or missing setting gives the relative path "/ativar"; a trailing slash is
        // removed so "?code=" joins cleanly.
        var webUrl = string.IsNullOrWhiteSpace(baseUrl) ? "/ativar" : baseUrl;
        return new DeviceCodeResponse
        {
            DeviceCode = deviceCode,
            UserCode = pedido.UserCode,
            VerificationUri = webUrl,
            VerificationUriComplete = webUrl + "?code=" + Uri.EscapeDataString(pedido.UserCode),
            Interval = IntervaloSegundos,
            ExpiresIn = ExpiraSegundos,
        };
    }

    /// <summary>8 caracteres, sem 0/O/1/I, com hífen no 5º pra ler fácil.</summary>
    private static string GerarUserCode()
    {
        // Capacity 9: eight symbols plus the hyphen.
        var chars = new System.Text.StringBuilder(9);
        for (var i = 0; i < 8; i++)
        {
            // The hyphen goes in before the fifth character, giving "XXXX-XXXX".
            if (i == 4) chars.Append('-');
            chars.Append(Alfabeto[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Alfabeto.Length)]);
        }
        return chars.ToString();
    }

    /// <summary>"abcd-efgh" / "ABCD-EFGH" / "abcdefgh" → "ABCD-EFGH".</summary>
    private static string Normalizar(string bruto)
    {
        // Drops everything but letters and digits, so spaces or hyphens typed anywhere are
        // tolerated. Only an 8-character result gets the hyphen back; any other length is returned
        // bare and will not match a stored code.
        var limpo = new string(bruto.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return limpo.Length == 8 ? limpo[..4] + "-" + limpo[4..] : limpo;
    }

    private static string Hash(string valor)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(valor)));

    /// <summary>
    /// Blank input becomes null; otherwise the trimmed text is cut to at most max characters (64
    /// for the machine seed).
    /// </summary>
    private static string? Limitar(string? s, int max)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim()[..Math.Min(s.Trim().Length, max)];
}
