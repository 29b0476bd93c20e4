namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Borda de cada recurso conforme a edição (<c>Edition</c>) e o modo de IA (<c>Ai:Mode</c>).
/// </summary>
public interface IEditionService
{
    AppEdition Edition { get; }
    bool IsLocal { get; }
    AiMode AiMode { get; }
    bool AiEnabled { get; }
    bool OpenFinanceEnabled { get; }
    bool SharingEnabled { get; }
    bool BillingEnabled { get; }
    bool CloudNotificationsEnabled { get; }
    bool TelemetryEnabled { get; }
    bool HasController(string controllerName);
    bool HasAction(string controllerName, string actionName);
    IReadOnlyCollection<string> RemovedControllers { get; }
}
