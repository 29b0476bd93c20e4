using Microsoft.AspNetCore.Authorization;

namespace NorsaRo.API.Controllers;

// [IsAdmin]: a mesma exigência da política "AdminOnly" (cargo Admin), em forma de atributo.
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class IsAdminAttribute : AuthorizeAttribute
{
    public IsAdminAttribute() => Policy = "AdminOnly";
}
