using Microsoft.AspNetCore.Http;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Web.Middleware;

/// <summary>
/// Na edição local com vínculo obrigatório, enquanto não houver nenhum perfil registrado,
/// toda navegação é levada à tela de vínculo.
/// </summary>
public sealed class VinculoObrigatorioMiddleware
{
    private static readonly string[] Livres =
    [
        "/VincularLocal", "/Account", "/lib", "/css", "/js", "/images",
        "/favicon", "/Home/Error", "/_framework", "/manifest", "/sw.js",
    ];

    private readonly RequestDelegate _next;

    public VinculoObrigatorioMiddleware(RequestDelegate next) => _next = next;

    public async Task Invoke(HttpContext context)
    {
        // Services are resolved per request and a missing one means "not required" instead of an
        // error.
        var edition = context.RequestServices.GetService<IEditionService>();
        if (edition is not { IsLocal: true })
        {
            await _next(context);
            return;
        }

        var ambiente = context.RequestServices.GetService<INuvemEndpoints>();
        if (ambiente is not { VinculoObrigatorio: true })
        {
            await _next(context);
            return;
        }

        var caminho = context.Request.Path.Value ?? "/";
        if (Livres.Any(l => caminho.StartsWith(l, StringComparison.OrdinalIgnoreCase)))
        {
            await _next(context);
            return;
        }

        // A lista de perfis é lida a cada pedido: um vínculo feito agora vale já no próximo.
        var registry = context.RequestServices.GetService<IProfileRegistry>();
        // A missing registry lets the request through; only an empty list blocks navigation.
        if (registry is null || registry.List().Count > 0)
        {
            await _next(context);
            return;
        }

        // Pedidos AJAX não seguem o redirect: recebem 409 com um cabeçalho que pede o vínculo.
        if (string.Equals((string?)context.Request.Headers["X-Requested-With"], "XMLHttpRequest", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = StatusCodes.Status409Conflict;
            context.Response.Headers["X-MZ-Precisa-Vincular"] = "1";
            return;
        }

        context.Response.Redirect("/VincularLocal");
    }
}
