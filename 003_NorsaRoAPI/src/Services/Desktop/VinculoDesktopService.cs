using System.Security.Cryptography;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// O vínculo do DESKTOP: uma instalação, um refresh token que <b>rotaciona a cada
/// renovação</b>.
///
/// A rotação: o refresh token tem um segredo de 32 bytes. O token ANTERIOR ainda é aceito dentro
/// da janela de graça (duas instâncias do app aberto podem renovar ao mesmo tempo). Um token
/// anterior usado fora da janela é o sinal de vazamento, e então o vínculo é marcado
/// COMPROMETIDO por inteiro.
/// </summary>
public sealed class VinculoDesktopService
{
    private readonly AlvaVanContext _db;
    private readonly ILogger<VinculoDesktopService> _logger;

    /// <summary>Quanto tempo o token ANTERIOR é aceito depois de um rodízio.</summary>
    public static readonly TimeSpan JanelaDeGraca = TimeSpan.FromMinutes(5);

    public VinculoDesktopService(AlvaVanContext db, ILogger<VinculoDesktopService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>Cria o vínculo de uma instalação — REVOGANDO o anterior dessa instalação.</summary>
    public async Task<VinculoCriado> CriarAsync(
        short usuarioId, Guid instalacaoPerfilId,
        string? apelido, string? so, string? appVersao, string? machineSeedHash, string? ip)
    {
        // Only ATIVO links of the same user and installation are replaced; links in any other
        // status keep their status and revocation details.
        var outros = await _db.DesktopVinculos
            .Where(v => v.UsuarioId == usuarioId && v.InstalacaoPerfilId == instalacaoPerfilId && v.Status == "ATIVO")
            .ToListAsync();
        var agora = DateTime.UtcNow;
        foreach (var v in outros)
        {
            v.Status = "SUBSTITUIDO";
            v.RevogadoEm = agora;
            v.RevogadoMotivo = "SUBSTITUIDO";
        }

        // The raw secret is returned once inside the token and never stored; the database holds
        // only its hash, so a lost token cannot be recovered, only reissued.
        var segredo = DeviceCodeStore.Base64Url(RandomNumberGenerator.GetBytes(32));
        var vinculo = new DesktopVinculo
        {
            UsuarioId = usuarioId,
            InstalacaoPerfilId = instalacaoPerfilId,
            Apelido = Cortar(apelido, 60),
            SistemaOperacional = Cortar(so, 40),
            AppVersao = Cortar(appVersao, 20),
            MachineSeedHash = Cortar(machineSeedHash, 64),
            RefreshTokenHash = DeviceCodeStore.Hash(segredo),
            Geracao = 1,
            Status = "ATIVO",
            CriadoEm = agora,
            CriadoIp = Cortar(ip, 45)
        };
        _db.DesktopVinculos.Add(vinculo);
        return new VinculoCriado(vinculo, segredo);
    }

    /// <summary>O token de refresh do desktop, <c>mgv1.{vinculoId}.{segredo}</c>.</summary>
    public static string MontarToken(DesktopVinculo vinculo, string segredo)
        => $"{PrefixoToken}.{vinculo.VinculoId}.{segredo}";

    /// <summary>
    /// Desmontar rejects any token whose first part differs from this prefix, so changing it
    /// invalidates every token already issued.
    /// </summary>
    public const string PrefixoToken = "mgv1";

    /// <summary>
    /// Rotaciona o refresh token. O token ANTERIOR também é aceito dentro da janela de graça;
    /// nesse caso o token é reemitido sem avançar a geração.
    /// </summary>
    public async Task<ResultadoRotacao> RotacionarAsync(string? refreshToken, string? ip)
    {
        var (vinculoId, segredo) = Desmontar(refreshToken);
        if (vinculoId is null || segredo is null)
            return new ResultadoRotacao(null, null, MotivoRecusa.Invalido);

        var vinculo = await _db.DesktopVinculos.FirstOrDefaultAsync(v => v.VinculoId == vinculoId.Value);
        if (vinculo is null)
            return new ResultadoRotacao(null, null, MotivoRecusa.Invalido);
        if (vinculo.Status == "COMPROMETIDO")
            return new ResultadoRotacao(null, null, MotivoRecusa.Comprometido);
        if (vinculo.Status != "ATIVO")
            return new ResultadoRotacao(null, null, MotivoRecusa.Revogado);

        var hash = DeviceCodeStore.Hash(segredo);
        var agora = DateTime.UtcNow;

        // A secret can match both hashes only if they are equal; "atual" wins, so such a match is
        // treated as the current token and never as reuse.
        bool atual = FixedTimeEquals(hash, vinculo.RefreshTokenHash);
        bool anterior = vinculo.RefreshTokenAnteriorHash is not null
                        && FixedTimeEquals(hash, vinculo.RefreshTokenAnteriorHash);
        // The window check uses "<=", so a token presented exactly at AnteriorValidoAte is still
        // accepted.
        bool anteriorNaJanela = anterior && !atual
                                && vinculo.AnteriorValidoAte is { } ate && agora <= ate;

        // O token antigo apresentado FORA da janela é fora do protocolo: vazamento ou a tentativa
        // de usar algo já rodado. O vínculo morre por inteiro.
        if (anterior && !atual && !anteriorNaJanela)
        {
            vinculo.Status = "COMPROMETIDO";
            vinculo.RevogadoEm = agora;
            vinculo.RevogadoMotivo = "REUSO";
            await _db.SaveChangesAsync();
            _logger.LogWarning(
                "[VINCULO] {Id} apresentou token ANTERIOR fora da janela — comprometido",
                vinculo.VinculoId);
            return new ResultadoRotacao(null, null, MotivoRecusa.Comprometido);
        }

        // A secret matching neither hash is refused without changing the link, so guessing does
        // not compromise it.
        if (!atual && !anteriorNaJanela)
            return new ResultadoRotacao(null, null, MotivoRecusa.Invalido);

        var novoSegredo = DeviceCodeStore.Base64Url(RandomNumberGenerator.GetBytes(32));
        // A retry inside the window still replaces RefreshTokenHash, so the token issued by the
        // competing renewal stops working; AnteriorValidoAte is not extended.
        if (anteriorNaJanela)
        {
            // Reemissão da janela de graça: a geração NÃO avança.
            _logger.LogInformation(
                "[VINCULO] {Id} retentou com o token anterior dentro da janela — reemitindo",
                vinculo.VinculoId);
        }
        else
        {
            // Run only on a normal rotation: the token just presented becomes the "anterior" for
            // five minutes, e.g. a rotation at 10:00 accepts the old token until 10:05.
            vinculo.RefreshTokenAnteriorHash = vinculo.RefreshTokenHash;
            vinculo.AnteriorValidoAte = agora.Add(JanelaDeGraca);
            vinculo.Geracao += 1;
        }
        vinculo.RefreshTokenHash = DeviceCodeStore.Hash(novoSegredo);
        vinculo.UltimoUsoEm = agora;
        vinculo.UltimoUsoIp = Cortar(ip, 45);
        await _db.SaveChangesAsync();

        return new ResultadoRotacao(vinculo, MontarToken(vinculo, novoSegredo), null);
    }

    /// <summary>
    /// Emissão com o vínculo JÁ autenticado: descarta o token anterior e emite um novo.
    /// </summary>
    public async Task<ResultadoRotacao> RotacionarPorVinculoAsync(DesktopVinculo vinculo, string? ip)
    {
        var novoSegredo = DeviceCodeStore.Base64Url(RandomNumberGenerator.GetBytes(32));
        var agora = DateTime.UtcNow;
        // Clearing the previous hash means an old token presented later matches nothing and is
        // refused as Invalido, not flagged as reuse.
        vinculo.RefreshTokenAnteriorHash = null;
        vinculo.AnteriorValidoAte = null;
        vinculo.RefreshTokenHash = DeviceCodeStore.Hash(novoSegredo);
        vinculo.UltimoUsoEm = agora;
        vinculo.UltimoUsoIp = Cortar(ip, 45);
        // Status is not checked here; the caller must pass a link that is already authenticated
        // and active.
        await _db.SaveChangesAsync();
        return new ResultadoRotacao(vinculo, MontarToken(vinculo, novoSegredo), null);
    }

    /// <summary>Achar o vínculo pela parte de ID, conferindo o segredo — para a revogação.</summary>
    public async Task<DesktopVinculo?> AcharPorTokenAsync(string? refreshToken)
    {
        var (vinculoId, segredo) = Desmontar(refreshToken);
        if (vinculoId is null || segredo is null) return null;
        var vinculo = await _db.DesktopVinculos.FirstOrDefaultAsync(v => v.VinculoId == vinculoId.Value);
        if (vinculo is null) return null;
        var hash = DeviceCodeStore.Hash(segredo);
        // Accepts the previous token with no window or status check, so revocation still works
        // after the grace window ends.
        bool confere = FixedTimeEquals(hash, vinculo.RefreshTokenHash)
                       || (vinculo.RefreshTokenAnteriorHash is not null
                           && FixedTimeEquals(hash, vinculo.RefreshTokenAnteriorHash));
        return confere ? vinculo : null;
    }

    public async Task RevogarAsync(DesktopVinculo vinculo, string motivo)
    {
        // Revoking a link that is not ATIVO does nothing, so COMPROMETIDO and SUBSTITUIDO keep
        // their status and reason.
        if (vinculo.Status != "ATIVO") return;
        vinculo.Status = "REVOGADO";
        vinculo.RevogadoEm = DateTime.UtcNow;
        vinculo.RevogadoMotivo = motivo;
        await _db.SaveChangesAsync();
    }

    private static (int? id, string? segredo) Desmontar(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return (null, null);
        // The limit of 3 keeps any further dots inside the secret part instead of rejecting the
        // token.
        var partes = token.Trim().Split('.', 3);
        if (partes.Length != 3 || partes[0] != PrefixoToken) return (null, null);
        // Zero and negative IDs are rejected before any database lookup.
        if (!int.TryParse(partes[1], out var id) || id <= 0) return (null, null);
        return partes[2].Length == 0 ? (null, null) : (id, partes[2]);
    }

    /// <summary>
    /// Strings of different byte length return false at once; only equal lengths are compared in
    /// fixed time.
    /// </summary>
    private static bool FixedTimeEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));

    private static string? Cortar(string? s, int max)
        => string.IsNullOrWhiteSpace(s) ? null : new string(s.Trim().Where(c => !char.IsControl(c)).Take(max).ToArray());

    public sealed record VinculoCriado(DesktopVinculo Vinculo, string RefreshToken);

    public enum MotivoRecusa { Invalido, Revogado, Comprometido }

    public sealed record ResultadoRotacao(DesktopVinculo? Vinculo, string? RefreshToken, MotivoRecusa? Recusa)
    {
        /// <summary>
        /// Ok needs both values, and every refusal sets both to null with a Recusa.
        /// </summary>
        public bool Ok => Vinculo is not null && RefreshToken is not null;
    }
}
