using System.Diagnostics;
using Microsoft.AspNetCore.Mvc.Filters;

namespace NorsaRo.API.Services.Telemetry.Attributes;

/// <summary>
/// Dá à action um nome de transação na telemetria: o Activity da requisição (OpenTelemetry)
/// passa a se chamar <see cref="Name"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public sealed class TelemetryTransactionAttribute : ActionFilterAttribute
{
    public string Name { get; }

    public TelemetryTransactionAttribute(string name) => Name = name;

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        if (Activity.Current is { } activity) activity.DisplayName = Name;
    }
}
