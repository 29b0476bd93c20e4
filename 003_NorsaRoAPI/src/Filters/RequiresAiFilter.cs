using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Filters;

// Bloqueio efetivo, e não só o da página: esconder na página não basta, a API
// seria alcançável de outro jeito. A leitura é de EditionService, e nunca do
// ambiente.
public sealed class RequiresAiFilter : IResourceFilter
{
    private readonly IEditionService _edition;

    public RequiresAiFilter(IEditionService edition)
    {
        _edition = edition;
    }

    /// <summary>
    /// Inherited attributes count, and a mark on the controller covers every action in it; there is
    /// no way to exempt a single action.
    /// </summary>
    public static bool Marked(ControllerActionDescriptor descriptor) =>
        descriptor.MethodInfo.GetCustomAttributes(typeof(RequiresAiAttribute), true).Length > 0 ||
        descriptor.ControllerTypeInfo.GetCustomAttributes(typeof(RequiresAiAttribute), true).Length > 0;

    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        // The check runs on every request, so turning AI on or off takes effect without a restart,
        // to the extent that AiEnabled itself changes.
        if (_edition.AiEnabled)
        {
            return;
        }

        if (context.ActionDescriptor is ControllerActionDescriptor descriptor && Marked(descriptor))
        {
            // 404 rather than 403, so a disabled route cannot be told apart from one that does not
            // exist. As a resource filter this runs before model binding.
            context.Result = new NotFoundResult();
        }
    }

    public void OnResourceExecuted(ResourceExecutedContext context)
    {
    }
}
