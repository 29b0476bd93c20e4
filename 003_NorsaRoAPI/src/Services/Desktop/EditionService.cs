/*
 * Decides which features the API exposes, based on the Edition setting and the AI mode. The
 * constructor reads configuration once: any Edition other than "Local" (case-insensitive) counts
 * as Cloud, and an Ai:Mode that parses becomes a fallback seed. In Cloud every feature flag and
 * controller or action check passes, while in Local they are blocked, except Open Finance, which a
 * supplied callback can enable.
 */
using Microsoft.Extensions.Configuration;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Resolve a borda de cada recurso pelos flags <c>Edition</c> + <c>Ai:Mode</c>. Fonte única: sem espalhar
/// <c>if (edition == Local)</c> pelo código.
/// </summary>
public sealed class EditionService : IEditionService
{
    private readonly IAiModeStore _aiModeStore;
    private readonly AiMode? _configSeed;
    private readonly Func<bool> _openFinanceLocal;

    public EditionService(IConfiguration configuration, IAiModeStore aiModeStore, Func<bool>? openFinanceLocal = null)
    {
        _aiModeStore = aiModeStore;
        // Without a callback, Open Finance stays off in the Local edition.
        _openFinanceLocal = openFinanceLocal ?? (() => false);
        Edition = string.Equals(configuration["Edition"], "Local", StringComparison.OrdinalIgnoreCase)
            ? AppEdition.Local
            : AppEdition.Cloud;

        var seed = configuration["Ai:Mode"];
        // A blank or unparseable Ai:Mode leaves the seed null, so AiMode reads the store instead.
        if (!string.IsNullOrWhiteSpace(seed) && Enum.TryParse<AiMode>(seed, ignoreCase: true, out var mode))
            _configSeed = mode;
    }

    public AppEdition Edition { get; }
    public bool IsLocal => Edition == AppEdition.Local;

    /// <summary>
    /// The stored mode wins once the store reports it is configured; before that the config seed
    /// applies, and with no seed the store's current value is used anyway.
    /// </summary>
    public AiMode AiMode => _aiModeStore.IsConfigured ? _aiModeStore.Get().Mode : _configSeed ?? _aiModeStore.Get().Mode;
    public bool AiEnabled => AiMode != AiMode.Disabled;

    public bool OpenFinanceEnabled => !IsLocal || _openFinanceLocal();
    public bool SharingEnabled => !IsLocal;
    public bool BillingEnabled => !IsLocal;
    public bool CloudNotificationsEnabled => !IsLocal;
    public bool TelemetryEnabled => !IsLocal;

    public bool HasController(string controllerName)
        => !IsLocal || !CloudOnlyControllerConvention.IsCloudOnly(controllerName);

    public bool HasAction(string controllerName, string actionName)
        => !IsLocal || !CloudOnlyControllerConvention.IsActionRemoved(controllerName, actionName);

    public IReadOnlyCollection<string> RemovedControllers
        => IsLocal ? CloudOnlyControllerConvention.Names : Array.Empty<string>();
}
