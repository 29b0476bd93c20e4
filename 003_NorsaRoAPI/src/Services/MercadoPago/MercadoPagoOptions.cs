namespace NorsaRo.API.Services.MercadoPago;

/// <summary>Seção <c>MercadoPago</c> da configuração.</summary>
public class MercadoPagoOptions
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = "https://api.mercadopago.com";
    public string? AccessToken { get; set; }
    /// <summary>Segredo da assinatura dos webhooks (x-signature). Vazio = não valida.</summary>
    public string? WebhookSecret { get; set; }
    public string Currency { get; set; } = "BRL";
    public string? NotificationUrl { get; set; }
    public string? WebReturnBaseUrl { get; set; }
    /// <summary>Desvio máximo (%) entre o valor pago e o BillValor vigente; 0 desliga a validação.</summary>
    public decimal MaxValueDeviationPercent { get; set; } = 1.0m;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(AccessToken);
    /// <summary>Tokens de teste do Mercado Pago começam com "TEST-".</summary>
    public bool IsSandbox => AccessToken?.Trim().StartsWith("TEST-", StringComparison.OrdinalIgnoreCase) == true;
}
