using NorsaRo.API.Helpers;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Services.Email;

/// <summary>
/// Implementação de IEmailProvider via OneSignal email API.
///
/// Usa endpoint /api/v1/notifications com include_email_tokens.
/// Pré-requisito pra ela funcionar:
/// 1. Ativar canal Email no dashboard OneSignal
/// 2. Verificar o domínio remetente via SPF/DKIM
///
/// SECURITY:
/// - NUNCA loga OneSignal:ApiKey
/// - Email NÃO é logado direto (LGPD, vaza PII em log) — usa mask
/// - Falha em email NÃO lança exceção, só devolve false
/// </summary>
public class OneSignalEmailProvider : IEmailProvider
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ILogger<OneSignalEmailProvider> _logger;
    private readonly IHttpClientFactory _httpClientFactory;

    // Endpoint oficial OneSignal REST API v1
    private const string ONESIGNAL_API_URL = "https://onesignal.com/api/v1/notifications";

    public OneSignalEmailProvider(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<OneSignalEmailProvider> logger,
        IHttpClientFactory httpClientFactory)
    {
        _configuration = configuration;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    /// <inheritdoc />
    public async Task<bool> SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        // Email pode usar credenciais próprias; sem elas, cai nas credenciais
        // gerais (OneSignal:AppId/ApiKey).
        var appId = _configuration["OneSignal:EmailAppId"];
        // IsNullOrEmpty: só a ausência ou o vazio acionam o fallback; espaços em branco são
        // mantidos como credencial.
        if (string.IsNullOrEmpty(appId)) appId = _configuration["OneSignal:AppId"];

        var apiKey = _configuration["OneSignal:EmailApiKey"];
        if (string.IsNullOrEmpty(apiKey)) apiKey = _configuration["OneSignal:ApiKey"];

        var fromName = _configuration["Email:FromName"];
        var fromEmail = _configuration["Email:From"];

        // Falta de credencial retorna false sem exceção, honrando o contrato de IEmailProvider.
        if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning(
                "[OneSignalEmail] Credenciais OneSignal Email ausentes " +
                "(OneSignal:EmailAppId/EmailApiKey ou fallback AppId/ApiKey). Email não enviado.");
            return false;
        }

        // Recipients: destinatário principal + cópias.
        var recipients = new List<string> { message.ToEmail };
        // Cópias viram destinatários comuns no mesmo envio; duplicatas não são removidas.
        if (message.CcEmails != null)
            recipients.AddRange(message.CcEmails);

        // Quando TemplateCode preenchido E existe mapping válido → usa OneSignal template
        // (que substitui {{{Var}}} por message.Variables). Caso contrário, fallback pra
        // HTML inline.
        string? templateId = null;
        if (!string.IsNullOrEmpty(message.TemplateCode))
        {
            // O mapeamento é lido a cada envio, então trocar o template_id na configuração não
            // exige reinício.
            templateId = _configuration[$"Email:OneSignal:Templates:{message.TemplateCode}"];
            if (string.IsNullOrEmpty(templateId))
            {
                _logger.LogWarning(
                    "[OneSignalEmail] TemplateCode '{Code}' sem template_id mapeado em Email:OneSignal:Templates. Fallback HTML inline.",
                    message.TemplateCode);
            }
        }

        // Monta payload OneSignal email — schemas distintos pra template vs inline.
        object payload;
        // Template só é usado se o código e o mapeamento existirem; caso contrário Subject e
        // HtmlBody são enviados mesmo havendo TemplateCode.
        if (!string.IsNullOrEmpty(templateId))
        {
            // include_unsubscribed força a entrega mesmo a quem se descadastrou, próprio de email
            // transacional.
            payload = new
            {
                app_id = appId,
                include_email_tokens = recipients,
                include_unsubscribed = true,
                target_channel = "email",
                template_id = templateId,
                custom_data = message.Variables,
                email_from_name = fromName,
                email_from_address = fromEmail
            };
        }
        else
        {
            payload = new
            {
                app_id = appId,
                include_email_tokens = recipients,
                include_unsubscribed = true,
                target_channel = "email",
                email_subject = message.Subject,
                email_body = message.HtmlBody,
                email_from_name = fromName,
                email_from_address = fromEmail
            };
        }
        // WhenWritingNull omite remetente e custom_data nulos em vez de mandar null explícito,
        // deixando o provedor usar seus padrões.
        var payloadJson = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });

        try
        {
            // Cliente sem nome vindo da factory: o handler é reaproveitado, mas não há timeout nem
            // base configurados aqui.
            var client = _httpClientFactory.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, _configuration["OneSignal:ApiUrl"] ?? ONESIGNAL_API_URL)
            {
                Content = new StringContent(payloadJson, Encoding.UTF8, "application/json")
            };
            // A REST key vai direto no esquema Basic, sem encoding adicional.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", apiKey);

            var response = await client.SendAsync(request, cancellationToken);
            // O corpo é lido antes de checar o status para entrar no log de falha também.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // O corpo da resposta é logado inteiro; se trouxer endereços, eles não passam pela
                // máscara.
                _logger.LogWarning(
                    "[OneSignalEmail] OneSignal retornou {StatusCode}: {Response}",
                    response.StatusCode, responseBody);
                return false;
            }

            // 200 NÃO garante entrega. O corpo pode trazer `errors` ou `recipients: 0`
            // — nesses casos o envio conta como falha.
            try
            {
                using var doc = JsonDocument.Parse(responseBody);
                var root = doc.RootElement;

                // Um "errors" presente e não nulo, mesmo lista vazia, conta como falha.
                if (root.TryGetProperty("errors", out var errors) &&
                    errors.ValueKind != JsonValueKind.Null)
                {
                    _logger.LogWarning(
                        "[OneSignalEmail] Body com errors apesar de 200 → {EmailMasked}: {Response}",
                        SecurityHelper.MaskEmail(message.ToEmail), responseBody);
                    return false;
                }

                // Só um número exatamente 0 falha; ausente ou de outro tipo conta como aceito.
                if (root.TryGetProperty("recipients", out var recipientsCount) &&
                    recipientsCount.ValueKind == JsonValueKind.Number &&
                    recipientsCount.GetInt32() == 0)
                {
                    _logger.LogWarning(
                        "[OneSignalEmail] recipients=0 → {EmailMasked}: {Response}",
                        SecurityHelper.MaskEmail(message.ToEmail), responseBody);
                    return false;
                }
            }
            catch (JsonException)
            {
                // Corpo fora do formato esperado — 2xx genérico conta como envio aceito.
            }

            _logger.LogInformation(
                "[OneSignalEmail] Email enviado para {EmailMasked}. Response: {Response}",
                SecurityHelper.MaskEmail(message.ToEmail), responseBody);
            // true quer dizer aceito pelo provedor, não entregue.
            return true;
        }
        catch (Exception ex)
        {
            // Loga exception SEM email completo (LGPD) — mask o PII
            _logger.LogError(ex,
                "[OneSignalEmail] Falha ao enviar email para {EmailMasked}",
                SecurityHelper.MaskEmail(message.ToEmail));
            // Rede, timeout e cancelamento caem aqui e viram false; o chamador nunca recebe a
            // exceção.
            return false;
        }
    }
}
