/*
 * Shapes the JSON exchanged with the Pluggy open-finance service and the admin console built on
 * top of it. It covers credit-card data, one page of transaction results, webhook payloads with
 * their nested error and data objects, payment participants, merchant and card-installment
 * details, and the usage and diagnostic summaries returned to admins. The types hold data only and
 * have no behaviour. Nested objects are reached through nullable properties, so a reader walking
 * Payer to DocumentNumber, or a payload to ErrorDetails, checks for null at each step. Lists and
 * strings declared non-nullable start as empty values, so a new instance has no null there.
 */
using System.Text.Json.Serialization;

namespace NorsaRo.API.DTOs
{
    // === DTOs específicos para Pluggy ===

    public class PluggyCreditDataDTO
    {
        /// <summary>
        /// Every field is nullable, so a value missing from the source stays null instead of
        /// becoming zero, false or an empty string. Amounts are decimal, which keeps cents exact.
        /// </summary>
        public string? Level { get; set; }
        public string? Brand { get; set; }
        public DateTime? BalanceCloseDate { get; set; }
        public DateTime? BalanceDueDate { get; set; }
        public decimal? AvailableCreditLimit { get; set; }
        public decimal? CreditLimit { get; set; }
        public decimal? MinimumPayment { get; set; }
        public decimal? BalanceForeignCurrency { get; set; }
        public bool? IsLimitFlexible { get; set; }
        public string? Status { get; set; }
        public string? HolderType { get; set; }
    }

    /// <summary>
    /// Results holds only this page's items. Total and TotalPages describe the whole result set, so
    /// collecting everything takes more than one response whenever TotalPages is above 1.
    /// </summary>
    public class PluggyTransactionListResponseDTO
    {
        public int Total { get; set; }
        public int TotalPages { get; set; }
        public int Page { get; set; }
        public List<PluggyTransactionResponseDTO> Results { get; set; } = new();
    }

    /// <summary>
    /// Event is the only non-nullable field and defaults to an empty string, so code can compare or
    /// switch on it without a null check. The rest are nullable and may be absent from a given
    /// payload. Error holds a plain text, while ErrorDetails holds the structured code, message and
    /// parameter.
    /// </summary>
    public class PluggyWebhookPayloadDTO
    {
        public string? EventId { get; set; }
        public string Event { get; set; } = "";
        public string? ItemId { get; set; }
        public string? AccountId { get; set; }
        public string? TriggeredBy { get; set; }
        public string? ClientUserId { get; set; }
        public string? Error { get; set; }
        public PluggyWebhookErrorDTO? ErrorDetails { get; set; }
        public int? TransactionsCount { get; set; }
        /// <summary>
        /// These dates and the link are kept as raw strings rather than DateTime, so parsing them,
        /// and handling badly formatted values, falls to the consuming code.
        /// </summary>
        public string? TransactionsMinDate { get; set; }
        public string? TransactionsCreatedAtFrom { get; set; }
        public string? CreatedTransactionsLink { get; set; }
        /// <summary>
        /// Nullable, unlike the initialized lists elsewhere in this file, so "no list sent" (null)
        /// stays distinguishable from an empty list.
        /// </summary>
        public List<string>? TransactionIds { get; set; }
        public int? ConnectorId { get; set; }
        public PluggyWebhookDataDTO? Data { get; set; }
    }

    /// <summary>Detalhe de erro devolvido pelo Pluggy no webhook de falha.</summary>
    public class PluggyWebhookErrorDTO
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
        public string? Parameter { get; set; }
    }

    /// <summary>
    /// Holds the webhook's nested data object. Only its Status is mapped here.
    /// </summary>
    public class PluggyWebhookDataDTO
    {
        public string? Status { get; set; }
    }

    // === Admin DTOs ===

    public class PluggyAdminUsageDTO
    {
        /// <summary>
        /// Counters aggregated over all users. TopUsers starts empty, so a response with no users
        /// serializes an empty array rather than null.
        /// </summary>
        public int TotalConnections { get; set; }
        public int ActiveConnections { get; set; }
        public int TotalTransactionsImported { get; set; }
        public int UsersWithPluggy { get; set; }
        public List<PluggyAdminUserDTO> TopUsers { get; set; } = new();
    }

    public class PluggyAdminUserDTO
    {
        /// <summary>
        /// A short, the same type as UsuarioId in the sync DTOs, so ids above 32767 cannot be
        /// represented.
        /// </summary>
        public short UsuarioId { get; set; }
        public string UsuarioNome { get; set; } = "";
        public int ConnectionCount { get; set; }
        public int TransactionCount { get; set; }
        public DateTime? LastActivity { get; set; }
    }

    public class PluggyPaymentDataDTO
    {
        /// <summary>
        /// Payer and Receiver share PluggyParticipantDTO. Each side is nullable, and so is its
        /// DocumentNumber, which stores the document as a Type/Value pair.
        /// </summary>
        public PluggyParticipantDTO? Payer { get; set; }
        public PluggyParticipantDTO? Receiver { get; set; }
        public string? PaymentMethod { get; set; }
        public string? Reason { get; set; }
        public string? ReferenceNumber { get; set; }
    }

    public class PluggyParticipantDTO
    {
        public string? Name { get; set; }
        public string? BranchNumber { get; set; }
        public string? AccountNumber { get; set; }
        public string? RoutingNumber { get; set; }
        public string? RoutingNumberISPB { get; set; }
        public PluggyDocumentDTO? DocumentNumber { get; set; }
    }

    public class PluggyDocumentDTO
    {
        public string? Type { get; set; }
        public string? Value { get; set; }
    }

    public class PluggyMerchantDTO
    {
        public string? Name { get; set; }
        public string? BusinessName { get; set; }
        public string? Cnpj { get; set; }
        public string? Cnae { get; set; }
        public string? Category { get; set; }
    }

    public class PluggyCreditCardMetadataDTO
    {
        /// <summary>
        /// Installments use two nullable ints. For example, the third payment of six reads
        /// InstallmentNumber 3 and TotalInstallments 6, and either one may be null when the source
        /// sends none.
        /// </summary>
        public int? InstallmentNumber { get; set; }
        public int? TotalInstallments { get; set; }
        public decimal? TotalAmount { get; set; }
        public int? PayeeMCC { get; set; }
        public string? CardNumber { get; set; }
        public string? BillId { get; set; }
    }

    // === DTOs do painel administrativo do Open Finance ===

    /// <summary>Visão consolidada de um usuário no Open Finance, para o admin diagnosticar.</summary>
    public class AdminOpenFinanceOverviewDTO
    {
        /// <summary>
        /// Every collection and nested object starts as an empty instance, so a user with no
        /// connections, mappings or accounts still yields a complete object without nulls.
        /// </summary>
        public AdminOfUserInfoDTO User { get; set; } = new();
        public List<AdminOfConnectionDTO> Connections { get; set; } = new();
        public List<AdminOfMappingDTO> Mappings { get; set; } = new();
        public List<AdminOfContaDTO> Contas { get; set; } = new();
        public AdminOfPendenciesDTO Pendencies { get; set; } = new();

        /// <summary>Ações prescritivas sugeridas pelo admin (ex.: "RESYNC", "LIMPAR_CONEXAO").</summary>
        public List<string> SuggestedActions { get; set; } = new();
    }

    public class AdminOfUserInfoDTO
    {
        public short UsuarioId { get; set; }
        public string Nome { get; set; } = "";

        /// <summary>E-mail mascarado (ex.: "us***@example.com") — nunca enviamos o e-mail completo ao payload do overview.</summary>
        public string EmailMasked { get; set; } = "";
        public string? Platform { get; set; }
        public string? AppVersion { get; set; }
        public bool PluggyAutoCategorizeTx { get; set; }
        public int? MaxPluggyBancos { get; set; }
        public bool IsPremium { get; set; }
        public DateTime? UsuarioDataCriacao { get; set; }
    }

    public class AdminOfConnectionDTO
    {
        public int PluggyConnectionId { get; set; }
        /// <summary>
        /// Only the masked form of the item id exists on this type, matching the masking applied to
        /// EmailMasked.
        /// </summary>
        public string ItemIdMasked { get; set; } = "";
        public string ConnectorName { get; set; } = "";
        public int PluggyConnectorId { get; set; }
        public short? BancoId { get; set; }
        public string? BancoNome { get; set; }
        public string? ConnectorKind { get; set; }

        public string Status { get; set; } = "";

        public string HashState { get; set; } = "";
        public DateTime? LastSyncAt { get; set; }

        /// <summary>Diagnóstico do porquê da conexão estar travada.</summary>
        public List<string> Issues { get; set; } = new();
    }

    /// <summary>Resumo por conta bancária.</summary>
    public class AdminOfContaDTO
    {
        public short ContaId { get; set; }
        public string ContaDes { get; set; } = "";
        public string ContaTipo { get; set; } = "";
        public short BancoId { get; set; }
        public string? BancoNome { get; set; }
        public decimal? ContaSaldoAtual { get; set; }

        public int? ContaPluggySts { get; set; }
        public DateTime? ContaPluggyUltimaAtualizacao { get; set; }

        public bool IsLinkedToPluggy { get; set; }
    }

    public class AdminOfPendenciesDTO
    {
        public int TxTotal { get; set; }
        public int TxPending { get; set; }
        public int TxDiscarded { get; set; }
        public int MovsTotal { get; set; }
        public int AutoConfirmWouldCreate { get; set; }
    }

    /// <summary>
    /// Steps is nullable, so a caller can omit it entirely, which is a different input from sending
    /// an empty list.
    /// </summary>
    public class AdminHealRequestDTO
    {
        public bool DryRun { get; set; }

        /// <summary>Passos a executar na ordem.</summary>
        public List<string>? Steps { get; set; }
    }

    /// <summary>
    /// DryRun repeats the request's flag, so the result states on its own whether it describes a
    /// simulation. Steps holds the per-step results, and Summary is the short text for the whole
    /// run.
    /// </summary>
    public class AdminHealResultDTO
    {
        public bool DryRun { get; set; }
        public List<AdminHealStepResultDTO> Steps { get; set; } = new();
        public string Summary { get; set; } = "";
    }

    /// <summary>Resultado de uma ação pontual do console admin.</summary>
    public class AdminActionResultDTO
    {
        /// <summary>
        /// Success and AlreadyOk are separate flags, so an action that had nothing to do can report
        /// both as true. Data starts empty, so actions without a structured payload still return a
        /// non-null dictionary.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>True quando a ação não tinha nada a fazer ("já OK").</summary>
        public bool AlreadyOk { get; set; }

        /// <summary>Resumo legível do que foi feito.</summary>
        public string? Detail { get; set; }

        /// <summary>Payload estruturado específico de cada ação (opcional).</summary>
        public Dictionary<string, object?> Data { get; set; } = new();
    }
}
