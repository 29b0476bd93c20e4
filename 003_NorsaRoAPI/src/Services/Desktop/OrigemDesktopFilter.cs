using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace NorsaRo.API.Services.Desktop;

// A porta de saída. Quem entra com a conta através do instalador local recebe um
// token com origem=desktop: é o que mostra, por aqui, que aquela entrada veio de
// um computador vinculado.
//
// Negar rota é o que dá para enunciar com clareza sem conhecer a origem por
// dentro. Esconder campo na tela é o que a interface faz por cima disto, e sozinho
// não resistiria a ninguém que falasse com a rota direto.
//
// O que fica negado é a tabela lida de OrigemDesktopFilter.ControllersNegados e
// AcoesNegadas.
public sealed class OrigemDesktopFilter : IAuthorizationFilter
{
    public const string ClaimOrigem = "origem";
    public const string OrigemDesktop = "desktop";

    // Nome do controller sem o sufixo "Controller", que é o que o roteamento
    // compara por padrão.
    public static readonly IReadOnlyDictionary<string, string> ControllersNegados =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Auth"] = "identidade da conta",
            ["TwoFactor"] = "segundo fator",
            ["Usuarios"] = "dados cadastrais, senha e encerramento de conta",
            ["Termos"] = "aceite de termos",
            ["Billing"] = "assinatura",
            ["MercadoPago"] = "pagamento",
            ["Premium"] = "assinatura",
            ["Webhook"] = "recebimento de pagamento",
            ["Compartilhamentos"] = "compartilhamento de conta",
            ["EntreAmigos"] = "empréstimos entre pessoas",
            ["Admin"] = "administração",
            ["InvestimentoAdmin"] = "administração",
            ["AppAudit"] = "auditoria",
            ["Marketing"] = "marketing",
            ["MarketingTemplates"] = "marketing",
            ["ConversaoAdmin"] = "administração",
            ["Telemetry"] = "telemetria",
            ["DesktopIssuer"] = "emissão de licença",
            ["DesktopLicense"] = "emissão de licença",
            ["UserExport"] = "cópia da conta",
            ["Export"] = "exportação de dados",
        };

    // Ações negadas uma a uma, na forma "Controller/Action".
    public static readonly IReadOnlyDictionary<string, string> AcoesNegadas =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // The filter only acts on desktop sign-ins. Anonymous requests, other origins, and
        // non-controller endpoints such as Razor pages or minimal APIs pass through untouched.
        ClaimsPrincipal? usuario = context.HttpContext.User;

        // Sem usuário autenticado não há origem para conferir.
        if (usuario?.Identity?.IsAuthenticated != true)
        {
            return;
        }

        string? origem = usuario.FindFirst(ClaimOrigem)?.Value;
        // The claim is compared case-insensitively, so "Desktop" is blocked as well.
        if (!string.Equals(origem, OrigemDesktop, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (context.ActionDescriptor is not ControllerActionDescriptor acao)
        {
            return;
        }

        string controller = acao.ControllerName;
        string chave = $"{controller}/{acao.ActionName}";

        // A whole-controller entry is checked first; only when the controller is allowed is the
        // per-action "Controller/Action" key consulted. Either match supplies the domain text used
        // in the message.
        if (!ControllersNegados.TryGetValue(controller, out string? dominio) &&
            !AcoesNegadas.TryGetValue(chave, out dominio))
        {
            return;
        }

        // Setting Result short-circuits the pipeline, so the action and later filters never run;
        // the response is a 403 with a JSON body rather than an empty challenge.
        context.Result = new ObjectResult(new
        {
            message = "Esta ação não pode ser feita a partir de um computador vinculado.",
            reason = $"O acesso do MoneyGenie instalado não cobre {dominio}. Entre na sua conta no site para fazer isso.",
        })
        {
            StatusCode = StatusCodes.Status403Forbidden,
        };
    }
}
