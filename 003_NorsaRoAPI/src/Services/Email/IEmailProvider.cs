namespace NorsaRo.API.Services.Email;

/// <summary>
/// Contrato do provedor de email — desacopla da implementação concreta.
///
/// Pra trocar o provedor no futuro: implementa essa interface e
/// substitui o registro no DI sem tocar nos serviços consumidores.
/// </summary>
public interface IEmailProvider
{
    /// <summary>
    /// Envia um email transacional.
    /// Retorna true se o provedor aceitou, false em falha silenciosa.
    /// NÃO joga exception — caller decide fallback.
    /// </summary>
    Task<bool> SendAsync(EmailMessage message, CancellationToken cancellationToken = default);
}

/// <summary>
/// DTO normalizado de email — independente do provedor.
/// </summary>
public sealed record EmailMessage(
    string ToEmail,
    string ToName,
    string Subject,
    string HtmlBody,
    IReadOnlyList<string>? CcEmails = null,
    string? UnsubscribeUrl = null,
    // Para templates com {{{Var}}}.
    // Quando preenchido, o provedor usa o template_id mapeado em TemplateCode e
    // ignora HtmlBody/Subject (template define). null = mantém HtmlBody/Subject inline.
    string? TemplateCode = null,
    IReadOnlyDictionary<string, object>? Variables = null);
