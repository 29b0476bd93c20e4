namespace NorsaRo.API.Services.Security;

/// <summary>Alerta os administradores sobre um evento de segurança.</summary>
public interface IAdminAlertService
{
    Task NotifyAsync(string eventName, string adminEmail, string? details, Microsoft.AspNetCore.Http.HttpContext? ctx = null);
}
