namespace NorsaRo.API.Services.Security;

/// <summary>Alerta os administradores sobre um evento de segurança.</summary>
public interface IAdminAlertService
{
    Task NotifyAsync(string subject, string adminEmail, string? body, Microsoft.AspNetCore.Http.HttpContext? httpContext = null);
}
