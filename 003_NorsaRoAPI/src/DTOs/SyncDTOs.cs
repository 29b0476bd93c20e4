/*
 * Defines the payloads of a two-way sync between the app and the API. A push sends one user's
 * changes with a client timestamp. It gets back processed and failed counts, per-item errors,
 * temporary-to-real id mappings and the entities rejected, identified by SyncId. A pull sends an
 * optional last-sync timestamp and an optional entity-type filter. It gets back a server
 * timestamp, a full-sync flag, one nullable list per entity type and metadata with record counts.
 * Most entity DTOs in this file carry a SyncId, a long UpdatedAt and an IsDeleted flag, so a
 * deletion travels as a row rather than as missing data. A separate status response summarizes one
 * user's totals.
 */
using System.ComponentModel.DataAnnotations;

namespace NorsaRo.API.DTOs
{
    // === Recebe push do app ===
    public class SyncPushRequest
    {
        /// <summary>
        /// UsuarioId is a short, as in every other request and row here. ClientTimestamp is a long,
        /// the same type as ServerTimestamp and each UpdatedAt.
        /// </summary>
        public short UsuarioId { get; set; }
        public long ClientTimestamp { get; set; }
        /// <summary>
        /// Starts empty, so a request that leaves the property out carries an empty list instead of
        /// null.
        /// </summary>
        public List<EntityChange> Changes { get; set; } = new();
    }

    // === Resposta do push ===
    public class SyncPushResponse
    {
        /// <summary>
        /// Success is held apart from the counts, so read ProcessedCount and FailedCount directly
        /// rather than inferring them from Success.
        /// </summary>
        public bool Success { get; set; }
        public int ProcessedCount { get; set; }
        public int FailedCount { get; set; }
        public long ServerTimestamp { get; set; }
        public List<SyncError> Errors { get; set; } = new();
        /// <summary>
        /// Lets the client swap ids it generated locally for the ids the server assigned. For
        /// example, an entry with TempId "-5" and RealId "42" tells the client that its local row
        /// -5 is now 42.
        /// </summary>
        public List<IdMapping> IdMappings { get; set; } = new();
        public List<DiscardedEntity> Discarded { get; set; } = new();
    }

    // === Mapeamento de IDs ===
    public class IdMapping
    {
        /// <summary>
        /// All three fields are strings, so numeric ids and Guid ids both fit. They are nullable,
        /// so check each entry for null before using it.
        /// </summary>
        public string? EntityType { get; set; }
        public string? TempId { get; set; }
        public string? RealId { get; set; }
    }

    /// <summary>
    /// Entidades rejeitadas no push que o cliente precisa conhecer pelo SyncId
    /// para reconciliar o outbox local.
    /// </summary>
    public class DiscardedEntity
    {
        /// <summary>
        /// Unlike IdMapping, these default to empty strings rather than null, so the client can
        /// match on SyncId without null checks.
        /// </summary>
        public string EntityType { get; set; } = string.Empty;
        public string SyncId { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }

    // === Request para pull ===
    public class SyncPullRequest
    {
        public short UsuarioId { get; set; }
        public long? LastSyncTimestamp { get; set; }
        /// <summary>
        /// Nullable, so a request can leave the filter out. The SupportsSharedAccounts flag below
        /// is a plain bool, so a client that never sends it reads as false.
        /// </summary>
        public List<string>? EntityTypes { get; set; }

        /// <summary>
        /// Indica que o cliente suporta receber contas compartilhadas no pull.
        /// </summary>
        public bool SupportsSharedAccounts { get; set; }
    }

    // === Resposta do pull ===
    public class SyncPullResponse
    {
        /// <summary>
        /// ServerTimestamp has the same long type as the request's LastSyncTimestamp and the rows'
        /// UpdatedAt values.
        /// </summary>
        public long ServerTimestamp { get; set; }
        public bool IsFullSync { get; set; }

        /// <summary>
        /// Every entity list is nullable, so null and empty are distinct states, and each list
        /// needs a null check before it is iterated.
        /// </summary>
        public List<ContaSyncDTO>? Contas { get; set; }
        public List<CategoriaSyncDTO>? Categorias { get; set; }
        public List<SubCategoriaSyncDTO>? SubCategorias { get; set; }
        public List<MovimentacaoSyncDTO>? Movimentacoes { get; set; }
        public List<ContaSaldoSyncDTO>? ContaSaldos { get; set; }
        public List<UsuarioSyncDTO>? Usuarios { get; set; }
        public List<BancoSyncDTO>? Bancos { get; set; }
        public List<PlanejamentoSyncDTO>? Planejamentos { get; set; }
        public List<PlanejamentoCategoriaSyncDTO>? PlanejamentoCategorias { get; set; }
        public List<PlanejamentoSubCategoriaSyncDTO>? PlanejamentoSubCategorias { get; set; }
        public List<PlanejamentoResultadoMesSyncDTO>? PlanejamentoResultadoMes { get; set; }
        public List<ContaCreditoSyncDTO>? ContasCredito { get; set; }
        /// <summary>
        /// These two element types are qualified with Models.DTOs because they come from a
        /// namespace other than this one.
        /// </summary>
        public List<Models.DTOs.AlertaUsuarioDTO>? Alertas { get; set; }
        public List<Models.DTOs.ConfiguracaoAlertaDTO>? ConfiguracoesAlerta { get; set; }
        public List<MetaSyncDTO>? Metas { get; set; }
        public List<MetaDepositoSyncDTO>? MetaDepositos { get; set; }
        public List<CategorizacaoRegraSyncDTO>? CategorizacaoRegras { get; set; }
        public List<InvestimentoProdutoRegraSyncDTO>? InvestimentoProdutoRegras { get; set; }
        public List<InvestimentoTaxaReferenciaSyncDTO>? InvestimentoTaxasReferencia { get; set; }
        public List<IRPFTabelaProgressivaSyncDTO>? IRPFTabelaProgressiva { get; set; }
        public List<CarneLeoMensalSyncDTO>? CarneLeoMensal { get; set; }
        public List<CarneLeoDeducaoVinculoSyncDTO>? CarneLeoDeducaoVinculos { get; set; }

        // Contas compartilhadas
        public List<ContaCompartilhamentoSyncDTO>? ContaCompartilhamentos { get; set; }
        public List<MovimentacaoAutoriaSyncDTO>? MovimentacaoAutorias { get; set; }

        /// <summary>
        /// Initialized, so a new response has non-null Metadata even when no entity list is filled.
        /// </summary>
        public SyncMetadata Metadata { get; set; } = new();
    }

    // === Contas compartilhadas ===

    /// <summary>
    /// Um vínculo de compartilhamento de conta entre o usuário dono e outro usuário.
    /// </summary>
    public class ContaCompartilhamentoSyncDTO
    {
        /// <summary>
        /// An int key, wider than the short ContaId and user ids that it links together.
        /// </summary>
        public int ContaCompartilhamentoId { get; set; }

        /// <summary>Titular da conta compartilhada.</summary>
        public short OwnerUsuarioId { get; set; }
        public short ContaId { get; set; }

        /// <summary>
        /// Nullable, so a sharing record can exist without a guest user id.
        /// </summary>
        public short? ConvidadoUsuarioId { get; set; }

        /// <summary>
        /// Permissao and Status are plain strings defaulting to empty. This type places no limit on
        /// which values they hold.
        /// </summary>
        public string Permissao { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public bool IncluirNosTotais { get; set; }

        /// <summary>Nome do dono da conta compartilhada.</summary>
        public string? OwnerNome { get; set; }

        /// <summary>
        /// SyncId is nullable while UpdatedAt and IsDeleted are not, so a row can carry an update
        /// time and a deletion flag without having a SyncId.
        /// </summary>
        public Guid? SyncId { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Autoria (quem criou e quem alterou por último) de cada movimentação de uma
    /// conta compartilhada.
    /// </summary>
    public class MovimentacaoAutoriaSyncDTO
    {
        /// <summary>Dono da conta.</summary>
        public short OwnerUsuarioId { get; set; }
        /// <summary>
        /// A long, the same type as MovimentacaoSyncDTO.MovimentacaoId, so an authorship row can be
        /// paired with its movement by id.
        /// </summary>
        public long MovimentacaoId { get; set; }

        public short? CriadoPorUsuarioId { get; set; }

        /// <summary>Nome do usuário que criou a movimentação.</summary>
        public string? CriadoPorNome { get; set; }
        /// <summary>
        /// Only the creator comes with a name. The last editor is sent as an id alone, so a client
        /// that needs the editor's name has to look it up from that id.
        /// </summary>
        public short? AtualizadoPorUsuarioId { get; set; }

        public Guid? SyncId { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class SyncMetadata
    {
        /// <summary>
        /// RecordsByEntity maps an entity-type key to a count. For example, entries of 3 and 10
        /// would add up to a TotalRecords of 13 if the producer fills both from the same data.
        /// </summary>
        public int TotalRecords { get; set; }
        public bool HasMore { get; set; }
        public Dictionary<string, int> RecordsByEntity { get; set; } = new();
    }

    // === DTOs para sincronização de Contas ===
    public class ContaSyncDTO
    {
        public int ContaId { get; set; }
        public short UsuarioId { get; set; }
        public string ContaNome { get; set; } = string.Empty;
        public string ContaTipo { get; set; } = string.Empty; // "C"=Corrente, "P"=Poupança, "CC"=Cartão
        public int? BancoId { get; set; }
        public string? ContaAgencia { get; set; }
        public string? ContaNumero { get; set; }
        /// <summary>
        /// ContaSaldoInicial is a non-nullable decimal and defaults to 0. ContaSaldoAtual and the
        /// Pluggy balance fields are nullable, so an absent current balance stays null rather than
        /// reading as 0.
        /// </summary>
        public decimal ContaSaldoInicial { get; set; }
        public decimal? ContaLimite { get; set; }
        public decimal? ContaSaldoAlvo { get; set; }
        public DateTime? ContaSaldoAlvoData { get; set; }
        public string? ContaSaldoAlvoOrigem { get; set; } // "M"=manual, "A"=auto
        public bool ContaAtiva { get; set; }
        public string? ContaPluggyId { get; set; }
        public string? ContaCor { get; set; }
        public string? ContaIconeGxi { get; set; }
        public string? ContaCartaoFinalnum { get; set; }
        public DateTime? ContaPluggyUltimaAtualizacao { get; set; }
        public short? ContaPluggySts { get; set; }

        public Guid? SyncId { get; set; }
        /// <summary>
        /// A string, the same as BancoSyncDTO.SyncId, whereas this account's own SyncId is a Guid.
        /// </summary>
        public string? BancoSyncId { get; set; }
        public decimal? ContaFaturaAtual { get; set; }
        public decimal? ContaSaldoAtual { get; set; }
        public string? ContaPluggyItemId { get; set; }
        public string? ContaSenhadesbloqueioExtrato { get; set; }
        public short? ContaVencimentoFatura { get; set; }
        public short? ContaFechamentofatura { get; set; }
        public decimal? PluggyBalance { get; set; }
        public DateTime? PluggyBalanceUpdatedAt { get; set; }
        public decimal? PluggyCreditLimit { get; set; }
        public decimal? PluggyAvailableLimit { get; set; }
        public decimal? PluggyMinimumPayment { get; set; }
        public DateTime? PluggyBalanceCloseDate { get; set; }
        public DateTime? PluggyBalanceDueDate { get; set; }
        public string? InvestimentoIndexador { get; set; }
        public decimal? InvestimentoTaxaPct { get; set; }
        public decimal? InvestimentoTaxaPre { get; set; }
        public string? InvestimentoProduto { get; set; }
        public bool? InvestimentoIsentoIR { get; set; }
        public string? InvestimentoLiquidez { get; set; }
        public DateTime? InvestimentoVencimento { get; set; }
        public DateTime? InvestimentoDataInicio { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class MovimentacaoSyncDTO
    {
        /// <summary>
        /// The movement's own key is a long. Its account, category and subcategory are each
        /// referenced twice: by numeric id and by SyncId (ContaSyncId, CategoriaSyncId,
        /// SubCategoriaSyncId).
        /// </summary>
        public long MovimentacaoId { get; set; }
        public Guid? SyncId { get; set; }
        public short UsuarioId { get; set; }
        public int ContaId { get; set; }
        /// <summary>
        /// The amount is a decimal, while MovimentacaoValorImport further down is a double, so
        /// moving a value between the two requires a type conversion.
        /// </summary>
        public decimal MovimentacaoValor { get; set; }
        public DateTime DataMovimentacao { get; set; }
        public string MovimentacaoDescricao { get; set; } = string.Empty;
        public int? CategoriaId { get; set; }
        public int? SubCategoriaId { get; set; }
        public string? MovimentacaoObservacao { get; set; }
        public string MovimentacaoTipo { get; set; } = string.Empty; // "R"=Receita, "D"=Despesa
        public bool MovimentacaoPago { get; set; }
        public DateTime? MovimentacaoDataPagamento { get; set; }
        public bool MovimentacaoRecorrente { get; set; }
        public bool MovimentacaoParcelado { get; set; }
        /// <summary>
        /// Installment number and total are nullable shorts. For example, the second of ten
        /// installments reads 2 and 10, and both stay null when unset.
        /// </summary>
        public short? MovimentacaoNumParcela { get; set; }
        public short? MovimentacaoTotalParcelas { get; set; }
        public string? MovimentacaoHash { get; set; }
        public string? MovimentacaoAnexoGxi { get; set; }
        public string? MovimentacaoTags { get; set; }
        public int? ContaDestinoId { get; set; }
        public int? MovimentacaoTransferenciaId { get; set; }
        public bool MovimentacaoDespfixa { get; set; }
        public DateTime? MovimentacaoDataFinalDespFixa { get; set; }
        /// <summary>
        /// A non-nullable long, so an origin absent from the input arrives as 0.
        /// </summary>
        public long MovimentacaoOrigemId { get; set; }
        public int? MovimentacaoFaturaMesano { get; set; }
        public Guid? ContaSyncId { get; set; }
        public Guid? CategoriaSyncId { get; set; }
        public Guid? SubCategoriaSyncId { get; set; }
        public string? MovimentacaoConta { get; set; }
        public string? MovimentacaoCategoria { get; set; }
        public string? MovimentacaoSubcategoria { get; set; }
        public string? MovimentacaoPosicao { get; set; }
        public string? MovimentacaoImpId { get; set; }
        public double? MovimentacaoValorImport { get; set; }
        public int? MovimentacaoTrfContaOrigemId { get; set; }
        public int? MovimentacaoPagtoCart { get; set; }
        public DateTime? MovimentacaoDataGasto { get; set; }
        public DateTime? MovimentacaoDataOriginal { get; set; }
        public string? MovimentacaoDescOriginal { get; set; }
        public bool? MovimentacaoConciliada { get; set; }
        public int? OfxTransactionId { get; set; }
        public bool MovimentacaoControle { get; set; }
        public decimal? MovimentacaoOrigemTemplateId { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class CategoriaSyncDTO
    {
        public int CategoriaId { get; set; }
        public Guid? SyncId { get; set; }
        public short UsuarioId { get; set; }
        public string CategoriaDes { get; set; } = string.Empty;
        public string CategoriaTipo { get; set; } = string.Empty; // "R"=Receita, "D"=Despesa
        public string? CategoriaIcoGxi { get; set; }
        public short? IconId { get; set; }
        public bool CategoriaStatus { get; set; }
        /// <summary>
        /// Pluggy's category id is kept as a string; SubCategoriaSyncDTO carries a field of the
        /// same name.
        /// </summary>
        public string? PluggyCategoryId { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class SubCategoriaSyncDTO
    {
        public int SubCategoriaId { get; set; }
        public int CategoriaId { get; set; }
        public Guid? SyncId { get; set; }
        public short UsuarioId { get; set; }
        public string SubCategoriaDes { get; set; } = string.Empty;
        public string? SubCategoriaIcoGxi { get; set; }
        public bool SubCategoriaStatus { get; set; }
        /// <summary>
        /// Nullable, so "not set" stays distinct from false.
        /// </summary>
        public bool? TributavelPF { get; set; }
        public string? PluggyCategoryId { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>SyncId da categoria pai.</summary>
        public Guid? CategoriaSyncId { get; set; }
    }

    /// <summary>
    /// Carries neither SyncId nor IsDeleted, unlike the entity DTOs around it, so a row of this
    /// type can set a balance but cannot mark one as deleted.
    /// </summary>
    public class ContaSaldoSyncDTO
    {
        public short UsuarioId { get; set; }
        public short ContaSaldoContaId { get; set; }
        public decimal ContaSaldoValor { get; set; }
        public long UpdatedAt { get; set; }
    }

    // === Status de sincronização ===
    public class SyncStatusResponse
    {
        /// <summary>
        /// ServerTimestamp is a long like the sync timestamps, while LastSync is a nullable
        /// DateTime, so the two are not directly interchangeable.
        /// </summary>
        public short UsuarioId { get; set; }
        public long ServerTimestamp { get; set; }
        public int TotalContas { get; set; }
        public int TotalMovimentacoes { get; set; }
        public int TotalCategorias { get; set; }
        public DateTime? LastSync { get; set; }
    }

    public class BancoSyncDTO
    {
        /// <summary>
        /// BancoId is a short, and SyncId below is a nullable string rather than the Guid used by
        /// accounts, movements and categories.
        /// </summary>
        public short BancoId { get; set; }

        public string? SyncId { get; set; }
        public string BancoNome { get; set; } = string.Empty;
        public string? BancoIcone { get; set; }
        public string? BancoIconeBase64 { get; set; }
        public bool BancoPadrao { get; set; }
        public string? BancoLlmProvider { get; set; }
        public string? CsvLayoutCC { get; set; }
        public string? CsvLayoutCR { get; set; }
        public string? AiPromptCC { get; set; }
        public string? AiPromptCR { get; set; }
        public string? BancoCNPJ { get; set; }
        public int? BancoRanking { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays distinct from false.
        /// </summary>
        public bool? BancoPluggyHabilitado { get; set; }
        public short? BancoImportacaoTipo { get; set; }
        public string? BancoPrompt { get; set; }
        /// <summary>Conector Pluggy mapeado a este banco.</summary>
        public int? PluggyConnectorId { get; set; }
        public long UpdatedAt { get; set; }

        /// <summary>True quando o banco foi excluído — o cliente deve
        /// soft-deletar a linha local correspondente.</summary>
        public bool IsDeleted { get; set; }
    }
}
