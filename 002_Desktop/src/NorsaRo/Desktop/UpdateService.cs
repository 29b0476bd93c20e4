using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Velopack;
using Velopack.Sources;
using NorsaRo.Licensing;

namespace NorsaRo.Desktop;

/// <summary>
/// O que a aba Configurações mostra e devolve.
/// </summary>
internal sealed class UpdateEstadoDto
{
    /// <summary>
    /// Property names are fixed with JsonPropertyName because this JSON is read by the settings
    /// page.
    /// </summary>
    [JsonPropertyName("estado")]
    public string Estado { get; set; } = "";

    [JsonPropertyName("versaoAtual")]
    public string VersaoAtual { get; set; } = "";

    [JsonPropertyName("versaoNova")]
    public string VersaoNova { get; set; }

    [JsonPropertyName("notas")]
    public string Notas { get; set; }

    /// <summary>
    /// Download size: the sum of the deltas when any exist, otherwise the full package.
    /// </summary>
    [JsonPropertyName("bytes")]
    public long Bytes { get; set; }

    [JsonPropertyName("porDelta")]
    public bool PorDelta { get; set; }

    [JsonPropertyName("progresso")]
    public int Progresso { get; set; }

    [JsonPropertyName("avisar")]
    public bool Avisar { get; set; }

    [JsonPropertyName("feed")]
    public string Feed { get; set; } = "";

    /// <summary>Mensagem da última falha.</summary>
    [JsonPropertyName("detalhe")]
    public string Detalhe { get; set; }

    /// <summary>"verificar" ou "baixar" — para a tela falar do passo que de fato aconteceu.</summary>
    [JsonPropertyName("falhouEm")]
    public string FalhouEm { get; set; }

    /// <summary>Espaço a reservar — o triplo do pacote completo.</summary>
    [JsonPropertyName("espacoNecessarioBytes")]
    public long EspacoNecessarioBytes { get; set; }

    /// <summary>
    /// Free space on the drive that holds the app, or 0 when it cannot be read.
    /// </summary>
    [JsonPropertyName("espacoLivreBytes")]
    public long EspacoLivreBytes { get; set; }
}

/// <summary>Preferências de atualização, persistidas em <c>update-prefs.json</c>.</summary>
internal sealed class UpdatePrefs
{
    [JsonPropertyName("consentiu")]
    public bool Consentiu { get; set; }

    /// <summary>
    /// Defaults to true, so consenting without changing anything turns on update notices.
    /// </summary>
    [JsonPropertyName("avisar")]
    public bool Avisar { get; set; } = true;

    /// <summary>
    /// Versão OFERECIDA E DECLINADA: a verificação comum não a oferece de novo.
    /// </summary>
    [JsonPropertyName("ignorar")]
    public string Ignorar { get; set; }

    private static string Caminho(string dataDir) => Path.Combine(dataDir, "update-prefs.json");

    public static UpdatePrefs Ler(string dataDir)
    {
        try
        {
            var caminho = Caminho(dataDir);
            if (File.Exists(caminho))
            {
                // A "null" file deserializes to null and is replaced with the defaults.
                return JsonSerializer.Deserialize<UpdatePrefs>(File.ReadAllText(caminho)) ?? new();
            }
        }
        catch
        {
            // Preferência corrompida não derruba o app: volta ao padrão.
        }
        return new();
    }

    public void Gravar(string dataDir)
    {
        try
        {
            File.WriteAllText(Caminho(dataDir), JsonSerializer.Serialize(this));
        }
        catch
        {
            // Perder uma preferência de atualização não derruba o app.
        }
    }
}

/// <summary>
/// A atualização do MoneyGenie, pelo Velopack.
/// <para>
/// Só consulta a rede com feed embutido, app instalado e consentimento do cliente.
/// </para>
/// </summary>
internal sealed class UpdateService
{
    private readonly string _dataDir;

    private readonly UpdateManager _mgr;
    private readonly FonteComTetoDeDireito _fonte;

    private readonly UpdatePrefs _prefs;
    private UpdateInfo _novo;
    private volatile int _progresso;
    private EstadoUpdate _estado;
    private string _detalhe;
    private string _falhouEm;

    /// <summary>
    /// 0 = idle, 1 = busy. Checking, downloading and applying are mutually exclusive through
    /// CompareExchange.
    /// </summary>
    private int _ocupado;

    public string Canal { get; } = "stable-v1";

    public UpdateService(string dataDir, DateTime? tetoDeDireito, int major, string chavePublica)
    {
        _dataDir = dataDir;
        _prefs = UpdatePrefs.Ler(dataDir);

        if (string.IsNullOrWhiteSpace(NorsaRo.Licensing.BuildStamp.FeedUrl))
        {
            // Sem feed embutido: nunca consulta a rede.
            _estado = EstadoUpdate.Desligado;
            return;
        }

        // O canal vai NO CAMINHO da url do feed.
        var feed = NorsaRo.Licensing.BuildStamp.FeedUrl.TrimEnd('/');

        // Example: major 2 on an x64 Mac gives "stable-v2-osx-x64", and on Arm just
        // "stable-v2-osx". This must match the channel names published in the feed.
        Canal = OperatingSystem.IsWindows() ? $"stable-v{major}"
              : OperatingSystem.IsMacOS() ? $"stable-v{major}-osx{SufixoArquiteturaMac()}"
              : $"stable-v{major}-linux";
        _fonte = new FonteComTetoDeDireito(
            $"{feed}/{Canal}",
            tetoDeDireito,
            chavePublica);

        _mgr = new UpdateManager(
            _fonte,
            new UpdateOptions { ExplicitChannel = Canal },
            locator: null);

        // The order matters. Not installed wins over everything, then missing consent, then
        // opt-out.
        _estado = !_mgr.IsInstalled ? EstadoUpdate.Desligado
            : !_prefs.Consentiu ? EstadoUpdate.PrecisaConsentir
            : !_prefs.Avisar ? EstadoUpdate.Desligado
            : EstadoUpdate.EmDia;
    }

    private static string SufixoArquiteturaMac()
        => RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "-x64" : "";

    /// <summary>
    /// False when no feed was embedded. Then _mgr and _fonte stay null and every operation is a
    /// no-op.
    /// </summary>
    public bool Ativo => _mgr != null;

    public UpdateEstadoDto Estado()
    {
        var alvo = _novo?.TargetFullRelease;
        var deltas = _novo?.DeltasToTarget ?? Array.Empty<VelopackAsset>();
        var porDelta = deltas.Length > 0;

        return new UpdateEstadoDto
        {
            Estado = _estado.ToString(),
            VersaoAtual = BuildStamp.Version,
            VersaoNova = alvo?.Version?.ToString(),
            Notas = alvo?.NotesMarkdown,
            Bytes = porDelta ? deltas.Sum(d => d.Size) : alvo?.Size ?? 0,
            PorDelta = porDelta,
            Progresso = _progresso,
            Feed = BuildStamp.FeedUrl,
            Avisar = _prefs.Avisar,
            Detalhe = _detalhe,
            FalhouEm = _falhouEm,
            EspacoNecessarioBytes = alvo == null ? 0 : alvo.Size * 3,
            EspacoLivreBytes = EspacoLivre(),
        };
    }

    public void Consentir(bool sim)
    {
        // Declining still records consent as given, so the question is not asked again. Only the
        // notices are turned off.
        _prefs.Consentiu = true;
        _prefs.Avisar = sim;
        _prefs.Gravar(_dataDir);
        _estado = sim ? EstadoUpdate.EmDia : EstadoUpdate.Desligado;
    }

    public void NaoAvisarMais()
    {
        _prefs.Avisar = false;
        _prefs.Gravar(_dataDir);
        _estado = EstadoUpdate.Desligado;
    }

    /// <summary>
    /// Consulta o canal. Não baixa nada. Se não houver versão nova (ou ela for a que o cliente
    /// dispensou, fora de uma verificação forçada), o estado volta a <see cref="EstadoUpdate.EmDia"/>.
    /// </summary>
    public async Task VerificarAsync(bool forcado = false)
    {
        var mgr = _mgr;
        if (mgr != null)
        {
            if (!_prefs.Consentiu)
            {
                _estado = EstadoUpdate.PrecisaConsentir;
                return;
            }

            if (!_prefs.Avisar && !forcado)
            {
                _estado = EstadoUpdate.Desligado;
                return;
            }

            // A concurrent check or download makes this call return at once, with no state change.
            if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
            {
                return;
            }

            _estado = EstadoUpdate.Verificando;
            _detalhe = null;
            _falhouEm = null;

            try
            {
                _novo = await mgr.CheckForUpdatesAsync();

                if (_novo == null)
                {
                    _estado = EstadoUpdate.EmDia;
                    return;
                }

                var versao = _novo.TargetFullRelease?.Version?.ToString();
                // A forced check ignores the dismissed version and offers it anyway.
                if (!forcado && !string.IsNullOrEmpty(_prefs.Ignorar) && _prefs.Ignorar == versao)
                {
                    _estado = EstadoUpdate.EmDia;
                    return;
                }

                _estado = EstadoUpdate.Disponivel;
            }
            catch (Exception ex)
            {
                // Falha de rede, manifesto errado etc. — NUNCA derruba o app por causa de updater.
                _estado = EstadoUpdate.Falhou;
                _detalhe = ex.Message;
                _falhouEm = "verificar";

                Console.WriteLine($"[UPDATE] falha ao verificar: {ex.GetType().Name} {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _ocupado, 0);
            }
        }
    }

    /// <summary>Baixa o que <see cref="VerificarAsync"/> encontrou. O progresso é lido pelo painel.</summary>
    public async Task BaixarAsync()
    {
        if (_mgr != null && _novo != null)
        {
            if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
            {
                Console.WriteLine($"[UPDATE] pedido de download ignorado: ja ha um em curso");
                return;
            }

            _estado = EstadoUpdate.Baixando;
            _progresso = 0;
            _detalhe = null;
            _falhouEm = null;

            try
            {
                // The callback runs off the caller's thread. _progresso is volatile so the bridge
                // sees fresh values.
                await _mgr.DownloadUpdatesAsync(_novo, p => _progresso = p);
                _estado = EstadoUpdate.Pronto;
            }
            catch (Exception ex)
            {
                _estado = EstadoUpdate.Falhou;
                _detalhe = ex.Message;
                _falhouEm = "baixar";
                Console.WriteLine($"[UPDATE] falha ao baixar: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _ocupado, 0);
            }
        }
    }

    /// <summary>
    /// Guarda a versão oferecida como dispensada (<see cref="UpdatePrefs.Ignorar"/>) e volta para
    /// <see cref="EstadoUpdate.EmDia"/>.
    /// </summary>
    public void Ignorar(string versao)
    {
        _prefs.Ignorar = versao;
        _prefs.Gravar(_dataDir);
        _estado = EstadoUpdate.EmDia;
    }

    public bool Pronto => _estado == EstadoUpdate.Pronto && _novo != null;

    /// <summary>
    /// Instala a versão já baixada e sobe a casca de novo.
    /// </summary>
    public void AplicarEReiniciar()
    {
        if (_mgr != null && _novo != null)
        {
            if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
            {
                Console.WriteLine($"[UPDATE] aplicar ignorado: ha operacao em curso");
                return;
            }

            _estado = EstadoUpdate.Aplicando;

            // _ocupado is never released here, because a successful call ends the process. If it
            // returns or throws, later operations stay locked out.
            _mgr.ApplyUpdatesAndRestart(_novo);
        }
    }

    /// <summary>
    /// Instala a última versão do canal, ainda que seja anterior à instalada.
    /// </summary>
    /// <returns>
    /// false sem feed, sem versão no canal ou quando a instalação falha.
    /// </returns>
    public async Task<bool> InstalarUltimaElegivelAsync()
    {
        if (_fonte == null)
        {
            return false;
        }

        try
        {
            // A separate manager with AllowVersionDowngrade, so the normal check in _mgr never
            // offers older versions. It skips the consent and _ocupado checks.
            var mgr = new UpdateManager(
                _fonte,
                new UpdateOptions
                {
                    ExplicitChannel = Canal,
                    AllowVersionDowngrade = true,
                },
                locator: null);

            var alvo = await mgr.CheckForUpdatesAsync();
            if (alvo == null)
            {
                return false;
            }

            // Shares _progresso with BaixarAsync, so the panel shows this download's progress as
            // well.
            await mgr.DownloadUpdatesAsync(alvo, p => _progresso = p);
            mgr.ApplyUpdatesAndRestart(alvo);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UPDATE] rebaixamento falhou: {ex.Message}");
            return false;
        }
    }

    private long EspacoLivre()
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory)!).AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }
}
