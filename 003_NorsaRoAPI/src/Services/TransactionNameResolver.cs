namespace NorsaRo.API.Services;

using NorsaRo.API.DTOs;

/// <summary>
/// Helpers para extrair, a partir do payload do Pluggy, nome legível e contraparte de uma transação.
/// </summary>
public static class TransactionNameResolver
{
    /// <summary>
    /// Determina o nome a ser exibido para uma transação.
    /// Prioridade: merchant.name → paymentData.reason → contraparte (conforme transactionType) → null.
    ///   - transactionType DEBIT  → o dinheiro saiu; contraparte = receiver (quem recebeu).
    ///   - transactionType CREDIT → o dinheiro entrou; contraparte = payer (quem mandou).
    /// </summary>
    public static string? ResolveDisplayName(
        PluggyMerchantDTO? merchant,
        PluggyPaymentDataDTO? paymentData,
        string? transactionType)
    {
        // 1. Merchant registrado na Pluggy (alta confiança)
        if (!string.IsNullOrWhiteSpace(merchant?.Name))
            return FormatName(merchant.Name);

        // 2. Campo "reason" do paymentData
        if (!string.IsNullOrWhiteSpace(paymentData?.Reason))
            return paymentData.Reason.Trim();

        // 3. Contraparte com base na direção da transação
        var counterpart = GetCounterpart(paymentData, transactionType);
        // The counterpart name goes through FormatName, while reason above is only trimmed and
        // keeps its original casing.
        if (!string.IsNullOrWhiteSpace(counterpart?.Name))
            return FormatName(counterpart.Name);

        return null;
    }

    /// <summary>
    /// Retorna o participante "outro lado" da transação com base na direção.
    /// </summary>
    public static PluggyParticipantDTO? GetCounterpart(PluggyPaymentDataDTO? paymentData, string? transactionType)
    {
        if (paymentData is null) return null;
        // Any type other than "DEBIT", including null or "CREDIT", falls to Payer, so a missing
        // type reads as an incoming transaction.
        return transactionType?.ToUpper() == "DEBIT"
            ? paymentData.Receiver
            : paymentData.Payer;
    }

    /// <summary>
    /// Retorna o CPF/CNPJ da contraparte conforme a direção da transação.
    /// Retorna (documentNumber, documentType) — null se ausente.
    /// </summary>
    public static (string? documentNumber, string? documentType) GetCounterpartDocument(
        PluggyPaymentDataDTO? paymentData,
        string? transactionType)
    {
        var counterpart = GetCounterpart(paymentData, transactionType);
        // A counterpart with no DocumentNumber yields (null, null), never a half-filled tuple.
        if (counterpart?.DocumentNumber is null) return (null, null);
        return (counterpart.DocumentNumber.Value, counterpart.DocumentNumber.Type);
    }

    /// <summary>
    /// Normaliza capitalização caso o nome venha em CAIXA ALTA ou minúsculas.
    /// Preserva capitalização mista (ex.: "iFood", "99 Pay").
    /// </summary>
    private static string FormatName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return name;
        var trimmed = name.Trim();

        // Digits and symbols count as neither case, so "99" alone is not all-caps and lands in
        // isAllLower.
        bool isAllCaps = trimmed.Any(char.IsLower) == false && trimmed.Any(char.IsUpper);
        // isAllLower is also true for names with no letters at all; title-casing those leaves them
        // unchanged.
        bool isAllLower = trimmed.Any(char.IsUpper) == false;

        // ToTitleCase uses the current culture, so output can differ between hosts with different
        // culture settings.
        if (isAllCaps || isAllLower)
            return System.Globalization.CultureInfo.CurrentCulture
                .TextInfo.ToTitleCase(trimmed.ToLower());

        return trimmed; // Capitalização mista — preserva como veio da operadora
    }
}
