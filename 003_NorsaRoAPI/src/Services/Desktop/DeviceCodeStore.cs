using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Pedidos de autorizacao do agente (<c>desktop_device_codes</c>). So o HASH do device_code vai pro
/// banco; o codigo puro so volta uma vez, na resposta do <c>start</c>.
/// </summary>
public sealed class DeviceCodeStore
{
    /// <summary>10 min pra abrir o site, conferir o codigo e aprovar.</summary>
    public const int ExpiraSegundos = 600;
    /// <summary>Intervalo padrao entre consultas; o agente respeita o que vier no start.</summary>
    public const int IntervaloSegundos = 5;
    /// <summary>
    /// Polls closer together than this are flagged as hurried; it is looser than the advertised
    /// interval so normal jitter is not punished.
    /// </summary>
    public const int IntervaloMinimoSegundos = 2;

    /// <summary>Sem 0/O/1/I — o codigo e ditado, nao decorado.</summary>
    private const string Alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly AlvaVanContext _context;

    public DeviceCodeStore(AlvaVanContext context) => _context = context;

    public sealed record PedidoCriado(DesktopDeviceCode Linha, string DeviceCode);

    /// <summary>
    /// Returns the stored row plus the plain device code; the plain code exists only in this
    /// result, the row keeps its SHA-256 hash.
    /// </summary>
    public async Task<PedidoCriado> CriarAsync(string proposito, string? dispositivo = null, string? machineSeed = null,
        DateTime? buildDate = null, Guid? instalacaoPerfilId = null, string? so = null, string? appVersao = null,
        string? escopos = null, string? providerRef = null, string? compradorEmail = null, string? compradorNome = null)
    {
        // 32 bytes de aleatoriedade em Base64Url = ~43 caracteres imprevisiveis.
        var deviceCode = Base64Url(RandomNumberGenerator.GetBytes(32));
        var agora = DateTime.UtcNow;

        var linha = new DesktopDeviceCode
        {
            Proposito = proposito,
            DeviceCodeHash = Hash(deviceCode),
            UserCode = await GerarCodigoLivreAsync(),
            Dispositivo = Sanitizar(dispositivo, 60),
            MachineSeed = Sanitizar(machineSeed, 64),
            BuildDate = buildDate,
            InstalacaoPerfilId = instalacaoPerfilId,
            SistemaOperacional = Sanitizar(so, 40),
            AppVersao = Sanitizar(appVersao, 20),
            EscoposPedidos = Sanitizar(escopos, 60),
            ProviderRef = providerRef,
            CompradorEmail = compradorEmail,
            CompradorNome = compradorNome,
            Status = "PENDING",
            CreatedAt = agora,
            ExpiresAt = agora.AddSeconds(ExpiraSegundos),
        };

        _context.DesktopDeviceCodes.Add(linha);
        await _context.SaveChangesAsync();
        return new PedidoCriado(linha, deviceCode);
    }

    public async Task<DesktopDeviceCode?> AcharPendentePorUserCodeAsync(string userCode, string proposito)
    {
        // Normalizing first lets "abcd efgh" and "ABCD-EFGH" match the stored form; anything that
        // is not 8 letters or digits finds nothing.
        var normalizado = NormalizarUserCode(userCode);
        if (normalizado is null) return null;
        // Consumed rows are excluded, so a code can be looked up again after consumption only if a
        // new pending row reuses it.
        var linha = await _context.DesktopDeviceCodes.FirstOrDefaultAsync(
            d => d.UserCode == normalizado && d.Proposito == proposito && d.Status != "CONSUMED");
        // Expired rows are returned as null, so callers treat "expired" and "unknown" the same
        // way.
        return linha is null || linha.Expirado(DateTime.UtcNow) ? null : linha;
    }

    public async Task<DesktopDeviceCode?> AcharPorDeviceCodeAsync(string deviceCode, string proposito)
    {
        if (string.IsNullOrWhiteSpace(deviceCode)) return null;
        // The caller's value is hashed the same way as on creation, so the lookup compares hashes
        // and never the plain code.
        var hash = Hash(deviceCode.Trim());
        var linha = await _context.DesktopDeviceCodes.FirstOrDefaultAsync(
            d => d.DeviceCodeHash == hash && d.Proposito == proposito);
        return linha is null || linha.Expirado(DateTime.UtcNow) ? null : linha;
    }

    /// <summary>
    /// Registra a consulta do agente e diz se ele esta martelando (menos que o intervalo minimo). O proprio
    /// agente manda respeitar o intervalo; quem descumpre leva <c>slow_down</c> em vez de dado sensivel.
    /// </summary>
    public async Task<bool> RegistrarConsultaEDevolverSeApressadoAsync(DesktopDeviceCode linha)
    {
        var agora = DateTime.UtcNow;
        // The first poll is never hurried because there is no previous timestamp.
        var apressado = linha.LastPolledAt.HasValue
            && (agora - linha.LastPolledAt.Value).TotalSeconds < IntervaloMinimoSegundos;
        // The timestamp is updated even for a hurried poll, so an agent that keeps hammering stays
        // flagged.
        linha.LastPolledAt = agora;
        await _context.SaveChangesAsync();
        return apressado;
    }

    /// <summary>Consome o pedido aprovado (uso unico no segredo).</summary>
    public async Task<bool> ConsumirAsync(DesktopDeviceCode linha)
    {
        // Only this context's view is checked; a concurrent consumer is caught only by the
        // concurrency exception below.
        if (linha.Status == "CONSUMED") return false;
        linha.Status = "CONSUMED";
        linha.ConsumedAt = DateTime.UtcNow;
        try
        {
            await _context.SaveChangesAsync();
            return true;
        }
        catch (DbUpdateConcurrencyException)
        {
            // Outro complete venceu a corrida; o perdedor trata como ja consumido.
            return false;
        }
    }

    /// <summary>
    /// Emite ticket opaco de entrega do <c>segredoToken</c>. O token puro nunca vai pro banco; só o hash.
    /// Escopo curto: 10 min e uso único.
    /// </summary>
    public string EmitirExportToken(DesktopDeviceCode linha, int minutos = 10)
    {
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        // Only the hash is set here; the caller must save the context for the token to take
        // effect.
        linha.ExportTokenHash = Hash(token);
        linha.ExportTokenExpiraEm = DateTime.UtcNow.AddMinutes(minutos);
        return token;
    }

    public async Task<short?> ConsumirExportTokenAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;

        var hash = Hash(token.Trim());
        var linha = await _context.DesktopDeviceCodes.FirstOrDefaultAsync(d => d.ExportTokenHash == hash);
        // A missing row, a missing expiry and a past expiry all give null, without revealing
        // which.
        if (linha?.ExportTokenExpiraEm is null || linha.ExportTokenExpiraEm < DateTime.UtcNow)
            return null;

        var aprovadoPor = linha.AprovadoPorUsuarioId;
        // Clearing the hash and expiry makes the token single-use; a second call finds no row.
        linha.ExportTokenHash = null;
        linha.ExportTokenExpiraEm = null;
        await _context.SaveChangesAsync();
        return aprovadoPor;
    }

    // ---------- helpers

    public static string Hash(string valor)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(valor))).ToLowerInvariant();

    /// <summary>
    /// Standard Base64 with '+' and '/' swapped and padding removed, so the value is safe in URLs;
    /// 32 bytes give 43 characters.
    /// </summary>
    public static string Base64Url(byte[] b)
        => Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>Normaliza o que o usuario digitou: so letras e digitos, maiusculo, com o hifen de volta.</summary>
    public static string? NormalizarUserCode(string? bruto)
    {
        if (string.IsNullOrWhiteSpace(bruto)) return null;
        // Lowercase input is accepted because of the upper-casing; letters outside the alphabet
        // still pass here and simply match no row.
        var puro = new string(bruto.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return puro.Length == 8 ? $"{puro[..4]}-{puro[4..]}" : null;
    }

    private static string? Sanitizar(string? s, int max)
        => string.IsNullOrWhiteSpace(s) ? null : new string(s.Trim().Where(c => !char.IsControl(c)).Take(max).ToArray());

    private async Task<string> GerarCodigoLivreAsync()
    {
        // 32 symbols over 8 positions gives about 1.1e12 codes, so 20 collisions in a row means
        // something else is wrong.
        for (int tentativa = 0; tentativa < 20; tentativa++)
        {
            var chars = new char[8];
            for (int i = 0; i < 8; i++)
                chars[i] = Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)];
            var code = $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}";

            // Only pending rows block a code, so codes from consumed or expired rows may be
            // reused.
            var ocupado = await _context.DesktopDeviceCodes
                .AnyAsync(d => d.UserCode == code && d.Status == "PENDING");
            if (!ocupado) return code;
        }
        throw new InvalidOperationException("não consegui gerar um código de dispositivo livre");
    }
}
