/*
 * When the edition has AI off, drops from the OpenAPI document every path whose controller action
 * RequiresAiFilter.Marked flags; with AI on the document is left untouched. Paths are matched
 * case-insensitively, ignoring trailing slashes.
 */
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Filters;

// Com a IA desligada, a rota nem aparece no documento. A operação sai; os
// schemas que só ela usava continuam.
public sealed class HideAiRoutesDocumentFilter : IDocumentFilter
{
    private readonly IEditionService _edition;

    public HideAiRoutesDocumentFilter(IEditionService edition)
    {
        _edition = edition;
    }

    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        if (_edition.AiEnabled)
        {
            return;
        }

        // Each path is "/" plus the relative path with trailing slashes cut, so "api/chat/"
        // becomes "/api/chat" and matches a key such as "/API/Chat/".
        var marked = context.ApiDescriptions
            .Where(description => description.ActionDescriptor is ControllerActionDescriptor descriptor
                && RequiresAiFilter.Marked(descriptor))
            .Select(description => "/" + (description.RelativePath ?? string.Empty).TrimEnd('/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Keys are copied first, since removing from Paths while enumerating it would fail.
        foreach (string path in swaggerDoc.Paths.Keys.ToList())
        {
            if (marked.Contains(path.TrimEnd('/')))
            {
                swaggerDoc.Paths.Remove(path);
            }
        }
    }
}
