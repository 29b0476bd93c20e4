namespace NorsaRo.API.Services.MercadoPago;

/// <summary>Confere a assinatura (x-signature) das notificações do Mercado Pago.</summary>
public interface IMercadoPagoSignatureValidator
{
    bool Validate(string? xSignature, string? xRequestId, string? dataId, out string reason);
}
