namespace NorsaRo.API.DTOs;

// ==================== REQUESTS ====================

using System.Text.Json;

/// <summary>Solicita um connect token para abrir o Pluggy Connect no frontend</summary>
public class PluggyConnectTokenRequestDTO
{
}

/// <summary>Processa um item do Pluggy Connect após autenticação bem-sucedida</summary>
public class PluggyProcessConnectionDTO
{
    public string ItemId { get; set; } = null!;
}

/// <summary>Mapeia uma conta do Pluggy para uma conta do sistema</summary>
public class PluggyMapAccountDTO
{
    public int PluggyAccountMappingId { get; set; }
    public short ContaId { get; set; }
}

/// <summary>Confirma uma transação pendente do Pluggy</summary>
public class ConfirmPluggyTransactionDTO
{
    /// <summary>
    /// Transaction ids use long, while movement ids use decimal because they can go up to 10^10 -
    /// 1.
    /// </summary>
    public long PluggyTransactionId { get; set; }
    public short ContaId { get; set; }
    public short? CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    public string? Description { get; set; }
    public string? SuggestionSource { get; set; }
    /// <summary>
    /// Null means the value is not split into installments.
    /// </summary>
    public short? Parcelas { get; set; }
}

/// <summary>Confirma várias transações pendentes em lote</summary>
public class ConfirmPluggyBatchDTO
{
    public List<ConfirmPluggyTransactionDTO> Transactions { get; set; } = new();
}

/// <summary>Descarta uma transação pendente do Pluggy</summary>
public class DiscardPluggyTransactionDTO
{
    public long PluggyTransactionId { get; set; }
    public string? DiscardReason { get; set; }
}

/// <summary>Descarta várias transações pendentes em lote</summary>
public class DiscardPluggyBatchDTO
{
    /// <summary>
    /// When DiscardAllPending is true, the list of ids can be left null.
    /// </summary>
    public List<long>? TransactionIds { get; set; }
    public bool DiscardAllPending { get; set; }
    public string? DiscardReason { get; set; }
}

/// <summary>Vincula uma transação pendente a uma movimentação existente</summary>
public class LinkPluggyTransactionDTO
{
    public long PluggyTransactionId { get; set; }
    public decimal MovimentacaoId { get; set; }
}

/// <summary>Solicita sincronização de uma conexão</summary>
public class PluggySyncRequestDTO
{
    public int PluggyConnectionId { get; set; }
}

public class PluggyHistoryRequestDTO
{
    public int ConnectionId { get; set; }
    /// <summary>
    /// Defaults to a 30-day history window when the client sends no value.
    /// </summary>
    public int Days { get; set; } = 30;
}

/// <summary>
/// Relatório de falha vindo do app no aparelho do usuário, para registrar
/// problemas do fluxo do Pluggy que o servidor não enxerga sozinho.
/// </summary>
public class PluggyClientIssueRequestDTO
{
    public int? ConnectionId { get; set; }

    // O fluxo pode falhar antes de existir conexão (criar o connect token,
    // escolher o banco), então o app manda o nome do conector que ia abrir.
    public string? BankName { get; set; }

    public string? Stage { get; set; }

    public int? HttpStatus { get; set; }
    public int? DurationMs { get; set; }
    public string? Message { get; set; }
}

/// <summary>Concilia uma transferência entre contas do sistema</summary>
public class PluggyReconcileTransferDTO
{
    public long PluggyTransactionId { get; set; }
    public short SourceContaId { get; set; }
    public short DestContaId { get; set; }
    public string? Description { get; set; }
}

/// <summary>Concilia uma transação com a fatura do cartão de crédito</summary>
public class PluggyReconcileInvoiceDTO
{
    public long PluggyTransactionId { get; set; }
    public short ContaId { get; set; } // Conta pagadora (ex: conta corrente)
    public short CartaoContaId { get; set; } // Cartão de crédito
    public string? FaturaMesAno { get; set; }
}

/// <summary>Desfaz a vinculação de uma conexão</summary>
public class PluggyDisconnectDTO
{
    public int PluggyConnectionId { get; set; }
}

public class PluggyAdminDisconnectDTO
{
    public int PluggyConnectionId { get; set; }
}

public class PluggyDeleteOrphanDTO
{
    public string ItemId { get; set; } = "";
}

public class PluggyCleanupExpiredDTO
{
    /// <summary>
    /// Defaults to a dry run, so a request that leaves this out only reports and changes nothing.
    /// </summary>
    public bool DryRun { get; set; } = true;
    /// <summary>
    /// Number of days to keep expired items before cleanup; defaults to 7.
    /// </summary>
    public int GraceDays { get; set; } = 7;
    public short? OnlyUserId { get; set; }
    public bool Force { get; set; } = false;
}

public class PluggyCleanupInactiveDTO
{
    public bool DryRun { get; set; } = true;
    public short? OnlyUserId { get; set; }
}

public class PluggyRegisterWebhookDTO
{
    public string WebhookUrl { get; set; } = "";
    public string? EventType { get; set; }
}

public class EditPluggyDescriptionDTO
{
    public long PluggyTransactionId { get; set; }
    public string Description { get; set; } = "";
}

public class PluggyMapBancoManualDTO
{
    public int ConnectorId { get; set; }
    public short BancoId { get; set; }
    public bool IsPj { get; set; }
}

public class PluggyAutoCreateAccountDTO
{
    public int PluggyAccountMappingId { get; set; }
}

/// <summary>
/// Troca a vaga de uma conta auto-criada por uma conta que o usuário já tem.
/// </summary>
public class PluggyReplaceAccountDTO
{
    public int PluggyAccountMappingId { get; set; }
    /// <summary>
    /// Null means no account is archived as part of the swap.
    /// </summary>
    public short? ContaIdParaArquivar { get; set; }

    // O usuário marca na tela que leu o aviso antes de confirmar a troca.
    public bool Confirmar { get; set; }
}

// ==================== RESPONSES ====================

public class PluggyStatusResponseDTO
{
    public bool HasAccess { get; set; }
    public string AccessType { get; set; } = "";
    public int MaxConnections { get; set; }
    public int ActiveConnections { get; set; }
    public int PendingTransactions { get; set; }
    public int? TrialDaysRemaining { get; set; }
    public int MaxBankMappings { get; set; }
    public int MaxCcMappings { get; set; }
    public int CurrentBankMappings { get; set; }
    public int CurrentCcMappings { get; set; }
    public List<PluggyConnectionDTO> Connections { get; set; } = new();

    // Contas fora do plano.
    public List<PluggyBlockedAccountDTO>? BlockedAccounts { get; set; }
    public string? BlockedMessage { get; set; }
    // Habilita/desabilita a criação automática de contas para novos bancos.
    public bool AutoCreateAccounts { get; set; } = true;

    public bool HideConnectButton { get; set; }

    /// <summary>
    /// Starts off; automatic import has to be turned on explicitly.
    /// </summary>
    public bool AutoImportEnabled { get; set; } = false;
    public int TotalConnections { get; set; }

    // Categorização automática das movimentações importadas está ligada?
    public bool AutoCategorizeTx { get; set; }

    public string? WhatsAppContactUrl { get; set; }
}

public class PluggyConnectionDTO
{
    public int ConnectionId { get; set; }
    public string PluggyItemId { get; set; } = "";
    public int PluggyConnectorId { get; set; }
    public string BancoNome { get; set; } = "";
    public short? BancoId { get; set; }
    public string? BancoIcone { get; set; }
    public string? LogoUrl { get; set; }
    // Preenchido quando o Pluggy devolve, no campo statusDetail, a explicação
    // do estado do item. Vazio não é problema.
    public string? StatusDetail { get; set; }
    public string Status { get; set; } = "";
    public DateTime? LastSyncAt { get; set; }
    public int AccountCount { get; set; }
    public int PendingCount { get; set; }
    public List<PluggyAccountMappingDTO> Accounts { get; set; } = new();
    /// <summary>
    /// Null when no history import has been done for this connection.
    /// </summary>
    public int? HistoryImportedDays { get; set; }
    public DateTime? HistoryImportedAt { get; set; }
}

public class PluggyAccountMappingDTO
{
    public int PluggyAccountMappingId { get; set; }
    public string PluggyAccountId { get; set; } = "";
    public string PluggyAccountType { get; set; } = "";
    public string? PluggyAccountSubtype { get; set; }
    public string? PluggyAccountName { get; set; }
    public string? PluggyAccountNumber { get; set; }
    /// <summary>
    /// Null while the Pluggy account is not yet linked to an account in the system.
    /// </summary>
    public short? ContaId { get; set; }
    public string? ContaNome { get; set; }
    public bool AutoMatched { get; set; }

    // Preenchido quando a conta não foi mapeada nem criada por causa do limite do plano.
    public PluggyBlockedAccountDTO? Bloqueio { get; set; }

    // Saldo e moeda vindos do Pluggy
    public decimal? PluggyBalance { get; set; }
    /// <summary>
    /// May be null when Pluggy sends no currency.
    /// </summary>
    public string? PluggyCurrencyCode { get; set; }
    public DateTime? PluggyBalanceUpdatedAt { get; set; }

    // Banco de origem da conexão Pluggy (mesmo para todas as contas da conexão)
    public short? BancoId { get; set; }
    public string? BancoNome { get; set; }
}

public class PluggyConnectTokenResponseDTO
{
    public string ConnectToken { get; set; } = "";
}

public class PluggyAuthResponseDTO
{
    public string ApiKey { get; set; } = "";
}

/// <summary>Resposta da rota POST /connect_token do Pluggy</summary>
public class PluggyConnectTokenApiResponseDTO
{
    public string AccessToken { get; set; } = "";
}

/// <summary>Resposta do Pluggy para rota GET /items</summary>
public class PluggyItemResponseDTO
{
    public string Id { get; set; } = "";
    public int ConnectorId { get; set; }
    public string Status { get; set; } = "";
    public DateTime? LastUpdatedAt { get; set; }

    /// <summary>Informações do conector quando incluído na resposta</summary>
    public PluggyConnectorInfoDTO? Connector { get; set; }
}

/// <summary>Conector dentro de um item Pluggy</summary>
public class PluggyConnectorInfoDTO
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Type { get; set; }
    public string? InstitutionUrl { get; set; }
    public string? ImageUrl { get; set; }
}

/// <summary>Item da listagem de todos os itens Pluggy do cliente (GET /items)</summary>
public class PluggyItemSummaryDTO
{
    public string Id { get; set; } = "";
    public int ConnectorId { get; set; }
    public string Status { get; set; } = "";
    // Preenchido quando o item precisa de atenção.
    public string? StatusDetail { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? LastUpdatedAt { get; set; }
    public string? ClientUserId { get; set; }
    public PluggyConnectorInfoDTO? Connector { get; set; }
}

/// <summary>Conector completo do Pluggy com campo country (GET /connectors/:id)</summary>
public class PluggyConnectorListItemDTO
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? InstitutionUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string? PrimaryColor { get; set; }
    public string? Country { get; set; }
    public string? Type { get; set; }
    public bool? IsSandbox { get; set; }

    /// <summary>
    /// Null when the connector response does not include this flag.
    /// </summary>
    public bool? IsOpenFinance { get; set; }

    /// <summary>
    /// Retorno bruto do endpoint /connectors/:id/health.
    /// O provider define o formato (string, objeto ou array), então deixamos como JsonElement.
    /// </summary>
    public JsonElement? Health { get; set; }
}

/// <summary>Resultado do auto-mapeamento dos conectores Pluggy</summary>
public class PluggyBancoMappingResultDTO
{
    public int TotalConnectors { get; set; }
    public int MappedCount { get; set; }
    public int SkippedCount { get; set; }
    public List<PluggyBancoMappedItemDTO> Mapped { get; set; } = new();
    public List<PluggyBancoUnmappedItemDTO> Unmapped { get; set; } = new();
}

public class PluggyBancoMappedItemDTO
{
    public int ConnectorId { get; set; }
    public string ConnectorName { get; set; } = "";
    public short BancoId { get; set; }
    public string BancoNome { get; set; } = "";
    public string? ImageUrl { get; set; }
    public bool WasNew { get; set; }
}

public class PluggyBancoUnmappedItemDTO
{
    public int ConnectorId { get; set; }
    public string ConnectorName { get; set; } = "";
    public string? ImageUrl { get; set; }
    public string? Type { get; set; }
    public string? Country { get; set; }
}

/// <summary>Conta retornada pelo Pluggy para um item</summary>
public class PluggyAccountResponseDTO
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Subtype { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Number { get; set; }
    public decimal Balance { get; set; }
    public string? CurrencyCode { get; set; }
    public PluggyBankDataDTO? BankData { get; set; }
    public PluggyCreditDataDTO? CreditData { get; set; }

    /// <summary>
    /// Retorna o saldo efetivo da conta: para contas BANK, o maior entre o saldo,
    /// o saldo de fechamento e o saldo aplicado automaticamente.
    /// </summary>
    public decimal GetEffectiveBalance()
    {
        // Starts from the reported balance; for non-BANK types such as CREDIT this is also the
        // final result.
        var balance = this.Balance;
        // Exact, case-sensitive comparison: any other spelling of the type skips the adjustments
        // below.
        if (this.Type == "BANK")
        {
            var bankClosingBalance = this.BankData?.ClosingBalance;
            if (bankClosingBalance.HasValue && bankClosingBalance.Value > balance)
            {
                // Example: Balance 100, ClosingBalance 150, AutomaticallyInvestedBalance 120 gives
                // 150, the largest of the three.
                balance = bankClosingBalance.Value;
            }

            // Compared against the running maximum, not against the original Balance.
            var bankInvestedBalance = this.BankData?.AutomaticallyInvestedBalance;
            if (bankInvestedBalance.HasValue && bankInvestedBalance.Value > balance)
            {
                balance = bankInvestedBalance.Value;
            }
        }

        return balance;
    }
}

/// <summary>BankData de uma conta Pluggy</summary>
public class PluggyBankDataDTO
{
    public decimal? ClosingBalance { get; set; }
    public decimal? AutomaticallyInvestedBalance { get; set; }
    public string? TransferNumber { get; set; }
    public decimal? OverdraftContractedLimit { get; set; }
    public decimal? OverdraftUsedLimit { get; set; }
    public decimal? UnarrangedOverdraftAmount { get; set; }
}

/// <summary>
/// Resultado da auto-criação de contas e mappings de categoria
/// após confirmar uma transação Pluggy.
/// </summary>
public class PluggyAutoCreatedAccountDTO
{
    public short ContaId { get; set; }
    public string ContaDes { get; set; } = "";
    public string ContaTipo { get; set; } = "";
    public string BancoNome { get; set; } = "";
}

public class PluggyProcessConnectionResponseDTO
{
    public bool Success { get; set; }
    public int ConnectionId { get; set; }
    public string BancoNome { get; set; } = "";
    public int AccountsFound { get; set; }
    public int AccountsAutoMatched { get; set; }
    public int TransactionsImported { get; set; }
    public bool NeedsAccountMapping { get; set; }

    // Auto-criação por default
    public int? AccountsAutoCreated { get; set; }
    // Quantas contas foram puladas por atingir o teto do plano.
    public int? AccountsLimitBlocked { get; set; }
    public List<PluggyAutoCreatedAccountDTO>? AutoCreatedAccounts { get; set; }
    public int? CategoryMappingsCreated { get; set; }

    // Preenchidos quando o plano bloqueou alguma conta.
    public int? ImportWindowDays { get; set; }
    public List<PluggyBlockedAccountDTO>? BlockedAccounts { get; set; }
    public string? BlockedMessage { get; set; }
}

/// <summary>Candidatas para trocar a vaga de uma conta Pluggy</summary>
public class PluggyReplaceCandidatesDTO
{
    public int PluggyAccountMappingId { get; set; }
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = "";
    /// <summary>
    /// Last four digits of the account number, when available.
    /// </summary>
    public string? Final4 { get; set; }
    public bool JaMapeada { get; set; }
    public bool TemVaga { get; set; }
    /// <summary>
    /// Teto is the plan's account limit and Usadas is how many of those slots are already taken.
    /// </summary>
    public int Teto { get; set; }
    public int Usadas { get; set; }
    public List<PluggyReplaceCandidateDTO> Candidatas { get; set; } = new();
}

public class PluggyReplaceCandidateDTO
{
    public short ContaId { get; set; }
    public string ContaDes { get; set; } = "";
    public string? BancoNome { get; set; }
    /// <summary>
    /// Balance and movement count help the user choose which existing account should take the slot.
    /// </summary>
    public decimal SaldoAtual { get; set; }
    public int Movimentacoes { get; set; }
    public bool DeOpenFinance { get; set; }
}

/// <summary>Detalhe de uma conta bloqueada pelo plano (trial ou sub ativa)</summary>
public class PluggyBlockedAccountDTO
{
    public int PluggyAccountMappingId { get; set; }
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = ""; // BANK ou CREDIT
    public string? Final4 { get; set; }
    public string Motivo { get; set; } = "";
    public string MotivoTexto { get; set; } = "";

    // Indica se o bloqueio se resolve pelo plano.
    public bool ResolvePorPlano { get; set; }
}

/// <summary>Status das opções de importação/atualização do usuário</summary>
public class PluggyPreferencesDTO
{
    public bool AutoCategorizeTx { get; set; } // Categorização automática habilitada
    public bool AutoCreateAccounts { get; set; } = true; // Criar contas automaticamente
}

/// <summary>Resultado do mapeamento automático de categorias</summary>
public class PluggyCategoryMappingResultDTO
{
    public int Mapped { get; set; }
    public int Created { get; set; }
    public int Skipped { get; set; }
}

/// <summary>Resultado da confirmação automática de transações</summary>
public class PluggyAutoConfirmResultDTO
{
    public int Confirmed { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
}
