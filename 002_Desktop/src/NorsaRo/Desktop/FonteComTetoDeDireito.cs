/*
 * Filters the channel's update feed by license entitlement. Feed reads and downloads go to the
 * inner web source. The filter looks up each asset's normalized version in a date table that
 * CarregarDatas builds from the signed side-car. That table is stored through Guardar on every
 * path, including failure, so it is fetched at most once per instance and then reused.
 */
using System.Globalization;
using System.Text.Json;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace NorsaRo.Desktop;

/// <summary>
/// Fonte de atualizacao do Desktop: le o feed do canal pelo Velopack e so deixa passar as
/// versoes cuja data de build, lida do side-car builds.{canal}.json (conferido pela
/// assinatura .sig), cabe no teto de direito da licenca. Sem teto o feed passa inteiro;
/// side-car ilegivel ou com assinatura que nao confere deixa nada elegivel.
/// </summary>
internal sealed class FonteComTetoDeDireito : IUpdateSource
{
    private readonly SimpleWebSource _interna;
    private readonly string _baseUrl;
    private readonly DateTime? _teto;
    private readonly string _chavePublica;
    /// <summary>
    /// Set only through Guardar. Once _cacheValido is true, later calls return this dictionary even
    /// when it is empty.
    /// </summary>
    private Dictionary<string, DateTime> _datasEmCache;
    private bool _cacheValido;

    public FonteComTetoDeDireito(string baseUrl, DateTime? teto, string chavePublica)
    {
        // Removes trailing slashes so URLs built as base + "/builds..." never contain "//".
        _baseUrl = baseUrl.TrimEnd('/');
        _interna = new SimpleWebSource(_baseUrl, null, 30);
        _teto = teto;
        _chavePublica = chavePublica;
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel,
        Guid? stagingId = null, VelopackAsset latestLocalRelease = null)
    {
        var feed = await _interna.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease);
        // With no ceiling the side-car is never downloaded.
        if (!_teto.HasValue) return feed;
        if (feed.Assets == null || feed.Assets.Length == 0) return feed;

        var datas = await CarregarDatas(channel);
        // Assets whose version is missing from the side-car are dropped. Comparison uses dates
        // only, so a build made late on the ceiling's own day still passes.
        feed.Assets = feed.Assets
            .Where(a => datas.TryGetValue(Normalizar(a.Version?.ToString()), out var data)
                        && data.Date <= _teto.Value.Date)
            .ToArray();
        return feed;
    }

    public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default)
    {
        return _interna.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
    }

    // Versao sem metadados de build (o que vem depois de '+').
    private static string Normalizar(string v)
    {
        // "1.4.2+abc" becomes "1.4.2"; null becomes "", which matches no side-car entry unless one
        // normalizes to "".
        return (v ?? "").Split('+')[0].Trim();
    }

    private async Task<Dictionary<string, DateTime>> CarregarDatas(string canal)
    {
        if (_cacheValido) return _datasEmCache;

        // Version keys match regardless of letter case.
        var datas = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The tick count makes each request URL unique.
            var url = $"{_baseUrl}/builds.{canal}.json?t={DateTime.UtcNow.Ticks}";
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var corpo = await http.GetByteArrayAsync(url);
            // The signature covers the exact downloaded bytes, so it is checked before parsing.
            if (!await AssinaturaConfere(http, canal, corpo))
            {
                Console.WriteLine("[UPDATE] assinatura do side-car nao confere -> nada elegivel");
                return Guardar(datas);
            }

            using var doc = JsonDocument.Parse(corpo);
            foreach (var release in doc.RootElement.GetProperty("releases").EnumerateArray())
            {
                var versao = Normalizar(release.GetProperty("version").GetString());
                // Dates are read as UTC. An entry with an unparseable date is skipped, and a
                // repeated version keeps its last date.
                if (DateTime.TryParse(release.GetProperty("buildDateUtc").GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var data))
                {
                    datas[versao] = data;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[UPDATE] side-car ilegivel (" + ex.GetType().Name + ") -> nada elegivel");
            // A network, JSON or missing-property error discards any entries already read.
            datas.Clear();
        }

        return Guardar(datas);
    }

    private Dictionary<string, DateTime> Guardar(Dictionary<string, DateTime> datas)
    {
        _datasEmCache = datas;
        _cacheValido = true;
        return datas;
    }

    private async Task<bool> AssinaturaConfere(HttpClient http, string canal, byte[] corpo)
    {
        // With no public key configured, the side-car is accepted unverified.
        if (string.IsNullOrWhiteSpace(_chavePublica)) return true;
        try
        {
            var texto = await http.GetStringAsync($"{_baseUrl}/builds.{canal}.json.sig?t={DateTime.UtcNow.Ticks}");
            var assinatura = Convert.FromBase64String(texto.Trim());
            return new NorsaRo.Licensing.DesktopLicenseValidator(_chavePublica, DateTime.MinValue, 1)
                .VerifyRaw(corpo, assinatura);
        }
        catch
        {
            // A failed download, bad Base64 or a validator exception all count as a mismatch.
            return false;
        }
    }
}
