/*
 * Plain DTOs that System.Text.Json turns into and out of the payment provider's snake_case JSON.
 * There are request bodies for a checkout preference, a recurring preapproval and a refund. There
 * are response shapes for preferences, preapprovals, payments, authorized recurring payments and
 * refunds. Each JsonPropertyName fixes the wire name, so renaming a C# property leaves the JSON
 * unchanged, but editing an attribute string changes what the API receives or reads. Smaller
 * classes are nested into the top-level bodies, such as MpItem lists in preferences and
 * MpFeeDetail lists in payments. The file has no methods and no shared state.
 */
using System.Text.Json.Serialization;

namespace NorsaRo.API.Services.MercadoPago;

// Corpos da API REST do Mercado Pago (checkout/preferences, preapproval, v1/payments,
// authorized_payments, refunds), só com os campos que o código usa.

public class MpPreferenceRequest
{
    /// <summary>
    /// Starts as an empty list, so a fresh request serializes "items":[] rather than null.
    /// </summary>
    [JsonPropertyName("items")] public List<MpItem> Items { get; set; } = new();
    [JsonPropertyName("payer")] public MpPayer? Payer { get; set; }
    [JsonPropertyName("back_urls")] public MpBackUrls? BackUrls { get; set; }
    /// <summary>
    /// Defaults to "approved", so callers that never set it still send that value.
    /// </summary>
    [JsonPropertyName("auto_return")] public string? AutoReturn { get; set; } = "approved";
    [JsonPropertyName("external_reference")] public string? ExternalReference { get; set; }
    /// <summary>
    /// This is the only property in the file with WhenWritingNull, so leaving it unset drops the
    /// key from the body entirely. Other null properties follow the serializer options in use.
    /// </summary>
    [JsonPropertyName("notification_url")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NotificationUrl { get; set; }
    [JsonPropertyName("payment_methods")] public MpPaymentMethods? PaymentMethods { get; set; }
    [JsonPropertyName("metadata")] public Dictionary<string, string>? Metadata { get; set; }
}

public class MpItem
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("description")] public string? Description { get; set; }
    /// <summary>
    /// Non-nullable, so an unset quantity is sent as 0.
    /// </summary>
    [JsonPropertyName("quantity")] public int Quantity { get; set; }
    [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }
    /// <summary>
    /// Defaults to "BRL", so items are priced in reais unless a caller overrides it.
    /// </summary>
    [JsonPropertyName("currency_id")] public string CurrencyId { get; set; } = "BRL";
}

public class MpPayer
{
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
}

public class MpBackUrls
{
    [JsonPropertyName("success")] public string? Success { get; set; }
    [JsonPropertyName("pending")] public string? Pending { get; set; }
    [JsonPropertyName("failure")] public string? Failure { get; set; }
}

public class MpPaymentMethods
{
    /// <summary>
    /// Each excluded type serializes as an object holding only an id, for example [{"id":"..."}].
    /// </summary>
    [JsonPropertyName("excluded_payment_types")] public List<MpExcluded>? ExcludedPaymentTypes { get; set; }
    [JsonPropertyName("installments")] public int? Installments { get; set; }
}

public class MpExcluded
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}

public class MpPreferenceResponse
{
    /// <summary>
    /// Preference and preapproval ids are strings, while the payment, authorized payment and refund
    /// ids below are numeric long? values.
    /// </summary>
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("init_point")] public string? InitPoint { get; set; }
    [JsonPropertyName("sandbox_init_point")] public string? SandboxInitPoint { get; set; }
}

public class MpPreapprovalRequest
{
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("external_reference")] public string? ExternalReference { get; set; }
    /// <summary>
    /// Non-null with an empty default, so the key is always present in the body.
    /// </summary>
    [JsonPropertyName("payer_email")] public string PayerEmail { get; set; } = "";
    [JsonPropertyName("back_url")] public string? BackUrl { get; set; }
    [JsonPropertyName("auto_recurring")] public MpAutoRecurring? AutoRecurring { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
}

public class MpAutoRecurring
{
    /// <summary>
    /// Counts units of FrequencyType, which defaults to "months". Left at 0, the body carries a
    /// frequency of 0.
    /// </summary>
    [JsonPropertyName("frequency")] public int Frequency { get; set; }
    [JsonPropertyName("frequency_type")] public string FrequencyType { get; set; } = "months";
    [JsonPropertyName("transaction_amount")] public decimal TransactionAmount { get; set; }
    [JsonPropertyName("currency_id")] public string CurrencyId { get; set; } = "BRL";
    /// <summary>
    /// When set, it is written as an ISO 8601 date-time string by System.Text.Json.
    /// </summary>
    [JsonPropertyName("start_date")] public DateTime? StartDate { get; set; }
}

public class MpPreapprovalResponse
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("external_reference")] public string? ExternalReference { get; set; }
    [JsonPropertyName("init_point")] public string? InitPoint { get; set; }
    [JsonPropertyName("next_payment_date")] public DateTime? NextPaymentDate { get; set; }
}

public class MpPaymentResponse
{
    [JsonPropertyName("id")] public long? Id { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("status_detail")] public string? StatusDetail { get; set; }
    [JsonPropertyName("external_reference")] public string? ExternalReference { get; set; }
    /// <summary>
    /// Non-nullable, so a response missing this key reads as 0 rather than null.
    /// </summary>
    [JsonPropertyName("transaction_amount")] public decimal TransactionAmount { get; set; }
    [JsonPropertyName("currency_id")] public string? CurrencyId { get; set; }
    [JsonPropertyName("payment_method_id")] public string? PaymentMethodId { get; set; }
    [JsonPropertyName("payment_type_id")] public string? PaymentTypeId { get; set; }
    [JsonPropertyName("date_approved")] public DateTime? DateApproved { get; set; }
    /// <summary>
    /// Null when the response has no fee_details. Otherwise it holds one entry per fee, each with a
    /// type and an amount.
    /// </summary>
    [JsonPropertyName("fee_details")] public List<MpFeeDetail>? FeeDetails { get; set; }
    [JsonPropertyName("payer")] public MpPayer? Payer { get; set; }
}

public class MpFeeDetail
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("amount")] public decimal Amount { get; set; }
}

public class MpAuthorizedPaymentResponse
{
    [JsonPropertyName("id")] public long? Id { get; set; }
    [JsonPropertyName("preapproval_id")] public string? PreapprovalId { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("transaction_amount")] public decimal TransactionAmount { get; set; }
    [JsonPropertyName("debit_date")] public DateTime? DebitDate { get; set; }
    /// <summary>
    /// Reference to the payment created for this recurring charge, carrying only its id and status.
    /// </summary>
    [JsonPropertyName("payment")] public MpAuthorizedPaymentRef? Payment { get; set; }
}

public class MpAuthorizedPaymentRef
{
    [JsonPropertyName("id")] public long? Id { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
}

public class MpRefundRequest
{
    /// <summary>
    /// Nullable so a caller can leave the amount unset, with no value of its own to send.
    /// </summary>
    [JsonPropertyName("amount")] public decimal? Amount { get; set; }
}

public class MpRefund
{
    [JsonPropertyName("id")] public long? Id { get; set; }
    [JsonPropertyName("amount")] public decimal? Amount { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("date_created")] public DateTime? DateCreated { get; set; }
}
