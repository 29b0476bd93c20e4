/*
 * Shapes the MVC application model at startup so that which controllers and actions exist depends
 * on the edition. Apply runs once over the model. Outside Local, it removes only the local-only
 * controllers. In Local, it removes whole cloud-only controllers, trims Pluggy down to an
 * allow-list of actions, and drops listed Controller/Action pairs from every other controller. The
 * static IsCloudOnly, IsLocalOnly and IsActionRemoved apply the same sets to a bare name, and
 * every set compares names case-insensitively.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Esconde da superfície HTTP os controllers e ações <b>presas à nuvem</b> quando o backend
/// roda na edição <b>Local</b>; fora dela, esconde os controllers exclusivos do Local.
/// Os controllers e ações removidos respondem 404.
/// </summary>
public sealed class CloudOnlyControllerConvention : IApplicationModelConvention
{
    private readonly IEditionService _edition;

    public CloudOnlyControllerConvention(IEditionService edition)
    {
        _edition = edition;
    }

    /// <summary>
    /// A null or empty name returns false before any set lookup.
    /// </summary>
    public static bool IsLocalOnly(string controllerName) =>
        !string.IsNullOrEmpty(controllerName) && LocalOnlySet.Contains(controllerName);

    /// <summary>
    /// Hands out the cloud-only set itself through a read-only interface.
    /// </summary>
    public static IReadOnlyCollection<string> Names => CloudOnlySet;

    public static bool IsCloudOnly(string controllerName) =>
        !string.IsNullOrEmpty(controllerName) && CloudOnlySet.Contains(controllerName);

    public static IReadOnlyCollection<string> RemovedActions => AcoesRemovidas;

    /// <summary>
    /// Answers for a single action by Local rules without checking the edition. For example,
    /// ("Pluggy","GetStatus") is false, any Pluggy action not in the kept set is true,
    /// ("Account","Register") is true and ("Account","Login") is false.
    /// </summary>
    public static bool IsActionRemoved(string controllerName, string actionName)
    {
        if (IsCloudOnly(controllerName)) return true;

        // Pluggy is an allow-list, so every action not named in AcoesLocaisDePluggy counts as
        // removed.
        if (string.Equals(controllerName, "Pluggy", StringComparison.OrdinalIgnoreCase))
            return !AcoesLocaisDePluggy.Contains(actionName);

        // The key is built as Controller/Action, the same format the AcoesRemovidas entries use.
        return AcoesRemovidas.Contains(controllerName + "/" + actionName);
    }

    public void Apply(ApplicationModel application)
    {
        if (!_edition.IsLocal)
        {
            // Iterates over a ToList snapshot, because removing from the collection while
            // enumerating it directly would throw.
            foreach (var controller in application.Controllers.ToList())
            {
                if (IsLocalOnly(controller.ControllerName))
                    application.Controllers.Remove(controller);
            }
            // Returning here means the cloud edition never removes cloud-only controllers or any
            // listed action.
            return;
        }

        foreach (var controller in application.Controllers.ToList())
        {
            if (IsCloudOnly(controller.ControllerName))
            {
                application.Controllers.Remove(controller);
                // A controller that has already been removed needs no action filtering.
                continue;
            }

            if (string.Equals(controller.ControllerName, "Pluggy", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var action in controller.Actions.ToList())
                {
                    if (!AcoesLocaisDePluggy.Contains(action.ActionName))
                        controller.Actions.Remove(action);
                }
                // Pluggy skips the deny-list below, so a Pluggy entry in AcoesRemovidas would have
                // no effect.
                continue;
            }

            foreach (var action in controller.Actions.ToList())
            {
                // A controller whose every action is removed stays in the model with no actions.
                if (AcoesRemovidas.Contains(controller.ControllerName + "/" + action.ActionName))
                    controller.Actions.Remove(action);
            }
        }
    }

    /// <summary>Controllers que só existem na Nuvem e saem inteiros da edição Local.</summary>
    private static readonly HashSet<string> CloudOnlySet = new(StringComparer.OrdinalIgnoreCase)
    {
        "Billing",
        "MercadoPago",
        "Premium",
        "Webhook",
        "Marketing",
        "MarketingTemplates",
        "Admin",
        "InvestimentoAdmin",
        "AppAudit",
        "Telemetry",
        "Compartilhamentos",
        "EntreAmigos",
        "Sync",
        "Devices",
        "Mobile",
        "Support",
        "Badges",
        "Novidades",
        "NovidadesAdmin",
        "SupportAdmin",
        "AnalyticsAdmin",
        "ConversaoAdmin",
        "DesktopIssuer",
        "Ativar",
        "UserExport",
        "Exportar",
        "VinculoDesktop",
        "Vincular",
        "Computadores"
    };

    /// <summary>
    /// Ações do <c>AccountController</c> que no app Local não existem.
    ///
    /// <para>Chave é <c>Controller/Action</c>: são ações específicas, então tirar
    /// <c>Register</c> não esconde o <c>Login</c>.</para>
    /// </summary>
    private static readonly HashSet<string> AcoesRemovidas = new(StringComparer.OrdinalIgnoreCase)
    {
        "Account/Register",
        "Account/ForgotPassword",
        "Account/ResetPassword",
        "Account/VerifyEmail",
        "Account/VerifyPin",
        "Account/EmailSent",
        "Account/ResendPin"
    };

    /// <summary>Controllers que só a edição Local serve; fora dela, saem.</summary>
    private static readonly HashSet<string> LocalOnlySet = new(StringComparer.OrdinalIgnoreCase)
    {
        "DesktopImport",
        "DesktopVinculo",
        "VincularLocal",
        "DesktopOpenFinance"
    };

    /// <summary>
    /// Ações do controller <c>Pluggy</c> que o Local mantém; todas as outras saem.
    /// </summary>
    private static readonly HashSet<string> AcoesLocaisDePluggy = new(StringComparer.OrdinalIgnoreCase)
    {
        "GetStatus",
        "GetTransactions",
        "ConfirmTransaction",
        "ConfirmBatch",
        "ConfirmTransactionsBatch",
        "DiscardTransaction",
        "DiscardBatch",
        "RestoreTransaction",
        "LinkTransaction",
        "EditDescription",
        "GetAccountMappings",
        "GetPluggyAccounts",
        "MapAccount",
        "AutoCreateAccount",
        "AutoCreateAllUnmapped",
        "ReplaceAccount",
        "GetReplaceCandidates",
        "GetBancosForMapping",
        "MapBancoManual",
        "ReconcileTransfer",
        "ReconcileInvoice",
        "GetSuggestedTransfers",
        "DismissTransferSuggestion",
        "DismissBillPaymentSuggestion",
        "GetPreferences",
        "SavePreferences",
        "AutoConfirmTransactions",
        "GetPluggyCategories",
        "AutoCreateCategoryMappings",
        "GetMerchantInsights",
        "LogClientIssue",
    };
}
