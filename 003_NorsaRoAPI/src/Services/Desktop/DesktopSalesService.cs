/*
 * Sells the desktop licence through a Mercado Pago checkout in two steps that share one database
 * context. IniciarAsync finds a pending LICENCA device code by its user code and opens a payment
 * preference with a DSK_ reference. It then saves that reference and the buyer on the pending
 * order. ConcluirAsync later receives the payment and finds the order by that same reference, so
 * it can only match after IniciarAsync has saved. It checks the amount against the configured
 * price, resolves or creates the user, issues or extends that user's licence, then approves the
 * order and activates its machine.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.MercadoPago;

namespace NorsaRo.API.Services.Desktop;

public sealed class DesktopSalesService : IDesktopSalesService
{
    private const string Alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// UserCodeDaRef treats a reference as one of ours only when its first underscore-separated
    /// segment equals this prefix.
    /// </summary>
    private const string PrefixoRef = "DSK";

    private readonly AlvaVanContext _db;
    private readonly IMercadoPagoClient _mp;
    private readonly MercadoPagoOptions _mpOpts;
    private readonly IConfiguration _config;
    private readonly ILogger<DesktopSalesService> _logger;

    public DesktopSalesService(
        AlvaVanContext db,
        IMercadoPagoClient mp,
        IOptions<MercadoPagoOptions> mpOpts,
        IConfiguration config,
        ILogger<DesktopSalesService> logger)
    {
        _db = db;
        _mp = mp;
        _mpOpts = mpOpts.Value;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// The Comercial:Produto section is re-read on every access. The price is parsed with the
    /// invariant culture, so "49.90" gives 49.90 on any server locale. A missing or unparseable
    /// price becomes 0, which IniciarAsync refuses to sell. A missing ParcelasMax gives 1
    /// instalment, and "0" or a negative value is raised to 1.
    /// </summary>
    public (decimal Preco, int Parcelas, string Nome) Produto
    {
        get
        {
            var s = _config.GetSection("Comercial:Produto");
            var preco = decimal.TryParse(s["Preco"], System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0m;
            var parcelas = int.TryParse(s["ParcelasMax"], out var pm) ? pm : 1;
            return (preco, Math.Max(1, parcelas), s["Nome"] ?? "MoneyGenie Local");
        }
    }

    public async Task<InicioCompra> IniciarAsync(string userCode, string email, string nome, CancellationToken ct = default)
    {
        // These checks return a user-facing message before the database or Mercado Pago is
        // touched.
        if (!_mpOpts.Enabled || !_mp.IsConfigured)
        {
            return new InicioCompra(null, "O pagamento está em ativação. Tente novamente mais tarde.");
        }

        var (preco, parcelas, nomeProduto) = Produto;
        if (preco <= 0m)
        {
            _logger.LogError("[VENDA] Comercial:Produto:Preco ausente ou zero — recusando venda");
            return new InicioCompra(null, "Preço indisponível no momento.");
        }

        // Only a code that is still PENDING with purpose LICENCA matches. A code that was already
        // approved gets the same "expired" answer as a truly expired one.
        var pedido = await _db.DesktopDeviceCodes
            .FirstOrDefaultAsync(p => p.UserCode == userCode && p.Proposito == "LICENCA" && p.Status == "PENDING", ct);
        if (pedido == null || pedido.Expirado(DateTime.UtcNow))
        {
            return new InicioCompra(null, "Código expirado. Volte ao aplicativo e gere outro.");
        }

        // referência ligada ao pedido; o Guid torna cada checkout único.
        var externalRef = $"{PrefixoRef}_{userCode}_{Guid.NewGuid():N}";

        var baseUrl = (_config["MercadoPago:WebReturnBaseUrl"] ?? "").TrimEnd('/');
        // O MP recusa back_url que não seja HTTPS público.
        if (!AceitavelPeloMp(baseUrl))
        {
            _logger.LogError("[VENDA] MercadoPago:WebReturnBaseUrl invalido ('{Url}') — o MP recusa back_url que nao seja HTTPS publico.", baseUrl);
            return new InicioCompra(null, "A compra pelo site está indisponível nesta instalação (retorno não configurado).");
        }

        var back = baseUrl + "/ativar";
        // All three back URLs carry the escaped user code plus one flag (pago, pendente or
        // falhou), so the return page knows which code and which outcome it is showing.
        var req = new MpPreferenceRequest
        {
            Items = new() { new MpItem {
                Id = "moneygenie-local",
                Title = nomeProduto,
                Description = "Compra única. 12 meses de atualizações incluídas.",
                Quantity = 1,
                UnitPrice = preco,
                CurrencyId = _mpOpts.Currency
            }},
            Payer = new MpPayer { Email = email, Name = nome },
            BackUrls = new MpBackUrls
            {
                Success = back + "?code=" + Uri.EscapeDataString(userCode) + "&pago=1",
                Pending = back + "?code=" + Uri.EscapeDataString(userCode) + "&pendente=1",
                Failure = back + "?code=" + Uri.EscapeDataString(userCode) + "&falhou=1"
            },
            ExternalReference = externalRef,
            NotificationUrl = string.IsNullOrWhiteSpace(_mpOpts.NotificationUrl) ? null : _mpOpts.NotificationUrl,
            PaymentMethods = new MpPaymentMethods { Installments = parcelas },
            Metadata = new Dictionary<string, string>
            {
                ["produto"] = "DESKTOP_LOCAL",
                ["user_code"] = userCode,
                ["email"] = email
            }
        };

        MpPreferenceResponse resp;
        try
        {
            // The second argument is built from the reference, and the reference holds a fresh
            // Guid. It therefore differs on every call, even for the same user code.
            resp = await _mp.CreatePreferenceAsync(req, "dsk-" + externalRef, ct);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException becomes a friendly message; any other exception propagates
            // to the caller. The order is left unchanged because nothing has been saved yet.
            _logger.LogError(ex, "[VENDA] Mercado Pago recusou a preference (code={Code})", userCode);
            return new InicioCompra(null, "O pagamento não pôde ser aberto agora. Tente de novo em alguns minutos.");
        }

        // mantém o pedido PENDING até o pagamento confirmar; guarda quem comprou pra nominar a licença
        pedido.ProviderRef = externalRef;
        // These fields are written only after the preference exists. A later checkout for the same
        // code overwrites ProviderRef, so payments that carry an earlier reference no longer find
        // this order.
        pedido.CompradorEmail = email;
        pedido.CompradorNome = nome;
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("[VENDA] checkout criado code={Code} ref={Ref} preco={Preco}", userCode, externalRef, preco);

        // The sandbox link is used only when the client is in sandbox mode and the link is
        // non-blank; otherwise the live link is returned.
        var url = _mp.IsSandbox && !string.IsNullOrWhiteSpace(resp.SandboxInitPoint)
            ? resp.SandboxInitPoint : resp.InitPoint;
        return new InicioCompra(url, null);
    }

    public async Task ConcluirAsync(string externalRef, string paymentId, decimal valorPago, string emailPagador,
        CancellationToken ct = default)
    {
        // o mesmo pagamento pode chegar mais de uma vez — idempotente pelo pagamento
        var pedido = await _db.DesktopDeviceCodes.FirstOrDefaultAsync(p => p.ProviderRef == externalRef, ct);
        // A payment whose reference matches no order is logged and dropped without an exception.
        if (pedido == null)
        {
            _logger.LogWarning("[VENDA] pagamento {Pid} com ref '{Ref}' sem pedido correspondente", paymentId, externalRef);
            return;
        }

        // Duplicate detection looks for a licence whose ProviderOrderId equals this payment id. A
        // re-purchase overwrites that field, so only the latest payment of a licence is recognised
        // here.
        var jaEmitida = await _db.DesktopLicenses.FirstOrDefaultAsync(
            l => l.Provider == "MERCADO_PAGO" && l.ProviderOrderId == paymentId, ct);
        if (jaEmitida != null)
        {
            // mesmo pagamento chegando de novo: não emite outra
            await AprovarPedidoAsync(pedido, jaEmitida, ct);
            return;
        }

        var (preco, _, _) = Produto;
        // The deviation is a percentage of the configured price. For example, a price of 100 and a
        // payment of 98 gives 2%. A price of 0 counts as 100%. A negative tolerance is raised to
        // 0, which demands an exact amount.
        var diverg = preco == 0 ? 100m : Math.Abs(valorPago - preco) / preco * 100m;
        if (diverg > Math.Max(0, _mpOpts.MaxValueDeviationPercent))
        {
            _logger.LogError("[VENDA] pagamento {Pid} VALOR DIVERGENTE recebido={Got} esperado={Esp} — licenca NAO emitida",
                paymentId, valorPago, preco);
            return;
        }

        // The email stored at checkout takes precedence over the payer's email from the payment.
        var email = (pedido.CompradorEmail ?? emailPagador ?? "").Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            _logger.LogError("[VENDA] pagamento {Pid} sem e-mail — nao da para nominar a licenca", paymentId);
            return;
        }

        var usuario = await ObterOuCriarUsuarioAsync(email, ct);

        // Each user has at most one licence through this path, so paying again extends the
        // existing licence instead of adding a second one.
        var licenca = await _db.DesktopLicenses.FirstOrDefaultAsync(l => l.UsuarioId == usuario.UsuarioId, ct);
        if (licenca == null)
        {
            // A new licence gets 12 months of updates, 2 devices, and a randomly generated key
            // checked to be unused.
            licenca = new DesktopLicense
            {
                LicenseKey = await GerarChaveUnicaAsync(ct),
                OwnerEmail = email,
                OwnerName = pedido.CompradorNome ?? usuario.UsuarioNome,
                UsuarioId = usuario.UsuarioId,
                PurchaseDate = DateTime.UtcNow,
                UpdatesUntil = DateTime.UtcNow.AddMonths(12),
                MaxDevices = 2,
                Major = (short)NorsaRo.Licensing.BuildStamp.Major,
                Provider = "MERCADO_PAGO",
                ProviderOrderId = paymentId,
                CreatedAt = DateTime.UtcNow
            };
            _db.DesktopLicenses.Add(licenca);
        }
        else
        {
            // recompra: soma 12 meses a partir do vencimento atual (ou de hoje, se já caducou).
            licenca.UpdatesUntil = (licenca.UpdatesUntil > DateTime.UtcNow ? licenca.UpdatesUntil : DateTime.UtcNow)
                .AddMonths(12);
            licenca.ProviderOrderId = paymentId;
            licenca.RevokedAt = null;
            licenca.RevokedReason = null;
        }

        // Saving first means a new licence has its database key before AprovarPedidoAsync copies
        // DesktopLicenseId onto the order and the activation.
        await _db.SaveChangesAsync(ct);
        await AprovarPedidoAsync(pedido, licenca, ct);

        _logger.LogInformation("[VENDA] licenca {Key} emitida para user={User} (pagamento {Pid})",
            licenca.LicenseKey, usuario.UsuarioId, paymentId);
    }

    /// <summary>Marca o pedido como APROVADO e liga a licença a ele.</summary>
    private async Task AprovarPedidoAsync(DesktopDeviceCode pedido, DesktopLicense licenca, CancellationToken ct)
    {
        // The status guard makes repeated calls a no-op. This covers the duplicate-payment path,
        // which calls this method again with the same order.
        if (pedido.Status != "PENDING")
        {
            return; // já processado
        }
        pedido.Status = "APPROVED";
        pedido.DesktopLicenseId = licenca.DesktopLicenseId;

        // ativa na hora o dispositivo do pedido, se ele ainda não estiver ativo nesta licença.
        if (!string.IsNullOrWhiteSpace(pedido.MachineSeed) &&
            !await _db.DesktopLicenseActivations.AnyAsync(a => a.DesktopLicenseId == licenca.DesktopLicenseId
                && a.DeviceHash == pedido.MachineSeed && a.DeactivatedAt == null, ct))
        {
            _db.DesktopLicenseActivations.Add(new DesktopLicenseActivation
            {
                DesktopLicenseId = licenca.DesktopLicenseId,
                DeviceHash = pedido.MachineSeed,
                ActivatedAt = DateTime.UtcNow,
                LastSeenAt = DateTime.UtcNow
            });
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Resolve o usuário pelo e-mail do comprador. Se não existir, cria um registro mínimo na
    /// origem DESKTOP.
    /// </summary>
    private async Task<Usuario> ObterOuCriarUsuarioAsync(string email, CancellationToken ct)
    {
        if (await _db.Usuarios.FirstOrDefaultAsync(u => u.UsuarioEmail.ToLower() == email.ToLower(), ct) is { } existe)
        {
            return existe;
        }

        var novo = new Usuario
        {
            UsuarioEmail = email,
            UsuarioNome = email.Split('@')[0],
            UsuarioSobrenome = "",
            UsuarioDataNascimento = new DateTime(1900, 1, 1),
            UsuarioStatus = true,
            EmailVerificado = true,
            UsuarioPrimeiroAcesso = false,
            UsuarioDataCriacao = DateTime.UtcNow,
            UsuarioFoto = Array.Empty<byte>(),
            UsuarioFotoGxi = "",
            SenhaHash = null,
            RegistrationSource = "DESKTOP"
        };
        _db.Usuarios.Add(novo);
        await _db.SaveChangesAsync(ct);
        return novo;
    }

    private async Task<string> GerarChaveUnicaAsync(CancellationToken ct)
    {
        // Each key has the form MG-XXXX-XXXX-XXXX, with 12 random symbols, which gives 32^12
        // possible keys. After 6 candidates that all collide the method throws, and no licence is
        // saved.
        for (var tentativa = 0; tentativa < 6; tentativa++)
        {
            var sb = new System.Text.StringBuilder("MG");
            for (var g = 0; g < 3; g++)
            {
                sb.Append('-');
                for (var i = 0; i < 4; i++)
                {
                    sb.Append(Alfabeto[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Alfabeto.Length)]);
                }
            }
            var chave = sb.ToString();
            var existe = await _db.DesktopLicenses.AnyAsync(l => l.LicenseKey == chave, ct);
            if (!existe)
            {
                return chave;
            }
        }
        throw new InvalidOperationException("nao consegui gerar LicenseKey unica");
    }

    /// <summary>
    /// Aceita só HTTPS e exclui localhost e enderecos de rede local, que o MP recusa como back_url.
    /// </summary>
    private static bool AceitavelPeloMp(string url) =>
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        && !url.Contains("localhost", StringComparison.OrdinalIgnoreCase)
        && !url.Contains("127.0.0.1")
        && !url.Contains("10.10.");

    /// <summary>Extrai o user_code do <c>external_reference</c> que veio do MP.</summary>
    public static string? UserCodeDaRef(string? externalRef)
    {
        if (string.IsNullOrWhiteSpace(externalRef))
        {
            return null;
        }
        // For example, "DSK_AB12_<guid>" yields "AB12". Fewer than three parts, or any other
        // prefix, yields null.
        var partes = externalRef.Split('_');
        return partes.Length >= 3 && partes[0] == PrefixoRef ? partes[1] : null;
    }
}
