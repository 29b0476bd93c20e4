using System.Text.Json;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Armazena o modo de IA do app Local em <c>ai-config.dat</c>, no diretório de dados
/// do Desktop, protegido por <see cref="DesktopSecrets"/>.
/// </summary>
public sealed class DesktopAiModeStore : IAiModeStore
{
    private readonly ILogger<DesktopAiModeStore> _logger;
    /// <summary>
    /// Loaded once and reused while the file keeps the write time it was read at: the desktop's API and
    /// Web are two processes with a store each, and a Save by one is read again by the other.
    /// </summary>
    private AiSettings? _cache;
    private DateTime _lidoEm;
    private readonly Lock _gate = new();

    public DesktopAiModeStore(ILogger<DesktopAiModeStore> logger)
    {
        _logger = logger;
    }

    private static string Path_ => System.IO.Path.Combine(DesktopEnvironment.DataDirectory, "ai-config.dat");

    /// <summary>
    /// Reports only that the file exists, even if it is unreadable and Get falls back to defaults.
    /// </summary>
    public bool IsConfigured => File.Exists(Path_);

    public AiSettings Get()
    {
        lock (_gate)
        {
            if (_cache is not null && File.GetLastWriteTimeUtc(Path_) == _lidoEm) return _cache;
            _lidoEm = File.GetLastWriteTimeUtc(Path_);
            // A missing file is cached too, so the existence check runs only until the first Save.
            if (!File.Exists(Path_)) return _cache = new AiSettings();

            try
            {
                var json = DesktopSecrets.UnsealText(File.ReadAllBytes(Path_));
                _cache = JsonSerializer.Deserialize<AiSettings>(json) ?? new AiSettings();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[DESKTOP] ai-config.dat ilegível; assumindo modo Disabled.");
                // Any failure to unseal or parse yields default settings instead of throwing, and
                // that default is cached.
                _cache = new AiSettings();
            }
            return _cache;
        }
    }

    public void Save(AiSettings settings)
    {
        lock (_gate)
        {
            var json = JsonSerializer.Serialize(settings);
            // The file is written before the cache is updated, so a write failure leaves the
            // previous settings in memory.
            File.WriteAllBytes(Path_, DesktopSecrets.SealText(json));
            _cache = settings;
            _logger.LogInformation("[DESKTOP] modo de IA alterado para {Mode}", settings.Mode);
        }
    }
}
