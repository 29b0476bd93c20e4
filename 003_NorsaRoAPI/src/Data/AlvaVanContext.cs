/*
 * EF Core database context for the API: it exposes one DbSet per entity type and, on every save
 * through the two parameterless overrides, stamps sync metadata onto tracked entities before the
 * base save runs. The stamping walks the change tracker, writes the current UTC Unix time in
 * milliseconds into a long UpdatedAt property on added or modified entities, and gives newly added
 * entities a fresh Guid SyncId when theirs is empty. The properties are found by reflection on
 * each entity's runtime type, so an entity only takes part if it declares them with a matching
 * name and type. The model itself is configured through partial methods implemented elsewhere in
 * the partial class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Security;

namespace NorsaRo.API.Data;

public partial class AlvaVanContext : DbContext
{
    /// <summary>
    /// This may be null. Only the constructor that takes a protector assigns it.
    /// </summary>
    private readonly ISensitiveDataProtector? _sensitiveDataProtector;

    /// <summary>
    /// Partial hook with no body here; if no other part of the class implements it, C# removes both
    /// the declaration and every call to it, so calling it is harmless either way.
    /// </summary>
    partial void OnModelCreatingPartial(ModelBuilder modelBuilder);

    /// <summary>
    /// Same rule as the hook above: without an implementation elsewhere, calls compile away to
    /// nothing.
    /// </summary>
    partial void OnModelCreatingRelational(ModelBuilder modelBuilder);

    /// <summary>
    /// Configuration-time counterpart of the model hooks; it receives the options builder, and an
    /// unimplemented partial method makes its call a no-op.
    /// </summary>
    partial void OnConfiguringRelational(DbContextOptionsBuilder optionsBuilder);

    /// <summary>
    /// Each DbSet gives callers LINQ queries and add/remove operations for one entity type; callers
    /// reference these property names directly, so renaming one, even where the spelling is odd,
    /// means updating every query that uses it.
    /// </summary>
    public virtual DbSet<Aluno> Alunos { get; set; }

    public virtual DbSet<Arquivo> Arquivos { get; set; }

    public virtual DbSet<Atendimento> Atendimentos { get; set; }

    public virtual DbSet<Aula> Aulas { get; set; }

    public virtual DbSet<AulaAulaSala> AulaAulaSalas { get; set; }

    public virtual DbSet<AulaProfissional> AulaProfissionals { get; set; }

    public virtual DbSet<AulaAluno> Aulaalunos { get; set; }

    public virtual DbSet<Autenticacao> Autenticacaos { get; set; }

    public virtual DbSet<Aviso> Avisos { get; set; }

    public virtual DbSet<Banco> Bancos { get; set; }

    public virtual DbSet<BancoImportacao> BancoImportacaos { get; set; }

    public virtual DbSet<Bill> Bills { get; set; }

    public virtual DbSet<BillUsuario> BillUsuarios { get; set; }

    public virtual DbSet<BillValor> BillValores { get; set; }
    
    public virtual DbSet<BillPagamento> BillPagamentos { get; set; }

    public virtual DbSet<UsuarioConsentimento> UsuarioConsentimentos { get; set; }

    public virtual DbSet<WebhookRecebido> WebhooksRecebidos { get; set; }

    public virtual DbSet<ImpostoConfiguracao> ImpostoConfiguracoes { get; set; }

    public virtual DbSet<CategoriaBase> CategoriaBases { get; set; }

    public virtual DbSet<SubcategoriaBase> SubcategoriaBases { get; set; }

    public virtual DbSet<CategoriaIndex> CategoriaIndices { get; set; }

    public virtual DbSet<Categoria> Categoria { get; set; }

    public virtual DbSet<Chat> Chats { get; set; }

    public virtual DbSet<ChatMensagem> ChatMensagems { get; set; }

    public virtual DbSet<Checklist> Checklists { get; set; }

    public virtual DbSet<Comodo> Comodos { get; set; }

    public virtual DbSet<ComodoItem> ComodoItems { get; set; }

    public virtual DbSet<ContaCredito> ContaCreditos { get; set; }

    public virtual DbSet<ContaCompartilhamento> ContaCompartilhamentos { get; set; }

    public virtual DbSet<MovimentacaoAutoria> MovimentacaoAutorias { get; set; }

    public virtual DbSet<ContaSaldo> ContaSaldos { get; set; }

    public virtual DbSet<LogSistema> LogSistemas { get; set; }
    public virtual DbSet<LlmUsageLog> LlmUsageLogs { get; set; }

    public virtual DbSet<ContaSaldoHistorico> ContaSaldoHistoricos { get; set; }

    public virtual DbSet<Conteudo> Conteudos { get; set; }

    public virtual DbSet<Conta> Conta { get; set; }

    public virtual DbSet<Curso> Cursos { get; set; }

    public virtual DbSet<CursoArquivo> CursoArquivos { get; set; }

    public virtual DbSet<CursoProfissional> CursoProfissionals { get; set; }

    /// <summary>
    /// The property name is spelled differently from its entity type; callers must use it exactly
    /// as written.
    /// </summary>
    public virtual DbSet<DespesaFixa> DespesaFiixas { get; set; }

    public virtual DbSet<Device> Devices { get; set; }
    public virtual DbSet<DeviceUsuario> DeviceUsuarios { get; set; }

    public virtual DbSet<EmailEnviado> EmailEnviados { get; set; }

    public virtual DbSet<EmailEnviadoAnexo> EmailEnviadoAnexos { get; set; }

    public virtual DbSet<EmailEnviadoDestinatario> EmailEnviadoDestinatarios { get; set; }

    public virtual DbSet<EmailEnviadoDestinatarioMensagem> EmailEnviadoDestinatarioMensags { get; set; }

    public virtual DbSet<Especialidade> Especialidades { get; set; }

    public virtual DbSet<Estatistica> Estatisticas { get; set; }

    public virtual DbSet<FaleConosco> FaleConoscos { get; set; }

    public virtual DbSet<Filtro> Filtros { get; set; }

    public virtual DbSet<GeoTrack> GeoTracks { get; set; }

    public virtual DbSet<GeoTrackLocation> GeoTrackLocations { get; set; }
    /// <summary>
    /// Declared like every other set; nothing in this class treats it differently from the rest.
    /// </summary>
    public virtual DbSet<Gxa0002> Gxa0002s { get; set; }

    public virtual DbSet<Gxdeviceresult> Gxdeviceresults { get; set; }

    public virtual DbSet<Gxparameter> Gxparameters { get; set; }

    public virtual DbSet<Gxresultrow> Gxresultrows { get; set; }

    public virtual DbSet<Icon> Icons { get; set; }

    public virtual DbSet<Log> Logs { get; set; }

    public virtual DbSet<LogHandler> LogHandlers { get; set; }

    public virtual DbSet<Materia> Materia { get; set; }

    public virtual DbSet<MesAno> Mesanos { get; set; }

    public virtual DbSet<MovDuplicada> MovDuplicadas { get; set; }

    public virtual DbSet<Movimentacao> Movimentacaos { get; set; }

    public virtual DbSet<OfxImport> OfxImports { get; set; }

    public virtual DbSet<OfxTransaction> OfxTransactions { get; set; }

    public virtual DbSet<CategorizacaoRegra> CategorizacaoRegras { get; set; }

    public virtual DbSet<MigracaoImportacao> MigracaoImportacoes { get; set; }

    public virtual DbSet<MigracaoLinha> MigracaoLinhas { get; set; }

    public virtual DbSet<MigracaoPerfil> MigracaoPerfis { get; set; }

    public virtual DbSet<Notificacao> Notificacaos { get; set; }

    public virtual DbSet<NotificacaoLog> NotificacaoLogs { get; set; }

    public virtual DbSet<PagamentoProfissional> PagamentoProfissionals { get; set; }

    public virtual DbSet<Parametro> Parametros { get; set; }

    public virtual DbSet<Parceiro> Parceiros { get; set; }

    public virtual DbSet<Planejamento> Planejamentos { get; set; }

    public virtual DbSet<PlanejamentoCategoria> PlanejamentoCategoria { get; set; }

    public virtual DbSet<PlanejamentoResultadoMes> PlanejamentoResultadoMes { get; set; }

    public virtual DbSet<PlanejamentoSubCategoria> PlanejamentoSubCategoria { get; set; }

    public virtual DbSet<Produto> Produtos { get; set; }

    public virtual DbSet<ProdutoUsuario> ProdutoUsuarios { get; set; }

    public virtual DbSet<ProdutoValor> ProdutoValors { get; set; }

    public virtual DbSet<Profissional> Profissionals { get; set; }

    public virtual DbSet<ProfissionalEspecialidade> ProfissionalEspecialidades { get; set; }

    public virtual DbSet<Propriedade> Propriedades { get; set; }

    public virtual DbSet<PropriedadeCusto> PropriedadeCustos { get; set; }

    public virtual DbSet<PropriedadeFoto> PropriedadeFotos { get; set; }

    public virtual DbSet<Reserva> Reservas { get; set; }

    public virtual DbSet<ReservaCusto> ReservaCustos { get; set; }

    public virtual DbSet<Servico> Servicos { get; set; }
    public virtual DbSet<ServicoUsuario> ServicoUsuarios { get; set; }

    public virtual DbSet<ServicoValor> ServicoValors { get; set; }

    public virtual DbSet<Solicitacao> Solicitacaos { get; set; }

    public virtual DbSet<SolicitacaoArquivo> SolicitacaoArquivos { get; set; }

    public virtual DbSet<SolicitacaoProfissional> SolicitacaoProfissionais { get; set; }

    public virtual DbSet<SubCategoria> Subcategoria { get; set; }

    public virtual DbSet<Template> Templates { get; set; }

    
    public virtual DbSet<Turma> Turmas { get; set; }

    public virtual DbSet<TurmaAluno> TurmaAlunos { get; set; }

    public virtual DbSet<TurmaAlunoComentario> TurmaAlunoComentarios { get; set; }

    public virtual DbSet<TurmaArquivo> TurmaArquivos { get; set; }

    public virtual DbSet<TurmaProfissional> TurmaProfissionals { get; set; }

    public virtual DbSet<UserCustomization> UserCustomizations { get; set; }

    public virtual DbSet<Usuario> Usuarios { get; set; }

    public virtual DbSet<UsuarioLog> UsuarioLogs { get; set; }

    public virtual DbSet<UsuarioNotificacao> Usuarionotificacaos { get; set; }

    public virtual DbSet<Venda1> Venda1s { get; set; }

    public virtual DbSet<VendaParcela> VendaParcelas { get; set; }

    public virtual DbSet<WebhookTeste> WebhookTestes { get; set; }

    public virtual DbSet<MarketingTemplate> MarketingTemplates { get; set; }

    public virtual DbSet<MarketingCampaign> MarketingCampaigns { get; set; }

    public virtual DbSet<SupportDatabaseFile> SupportDatabaseFiles { get; set; }

    public virtual DbSet<UsuarioExclusaoLog> UsuarioExclusaoLogs { get; set; }

    public virtual DbSet<AlertaUsuario> AlertaUsuarios { get; set; }

    public virtual DbSet<ConfiguracaoAlerta> ConfiguracaoAlertas { get; set; }

    public virtual DbSet<NovidadeAnuncio> NovidadeAnuncios { get; set; }
    public virtual DbSet<NovidadeVisualizacao> NovidadeVisualizacoes { get; set; }

    public virtual DbSet<PluggyConnection> PluggyConnections { get; set; }

    public virtual DbSet<PluggyAccountMapping> PluggyAccountMappings { get; set; }

    public virtual DbSet<PluggyTransaction> PluggyTransactions { get; set; }

    public virtual DbSet<PluggyCategoryMapping> PluggyCategoryMappings { get; set; }

    public virtual DbSet<PluggyCategory> PluggyCategories { get; set; }

    public virtual DbSet<PluggyUsageLog> PluggyUsageLogs { get; set; }

    public virtual DbSet<MerchantProfile> MerchantProfiles { get; set; }

    public virtual DbSet<Meta> Metas { get; set; }

    public virtual DbSet<MetaDeposito> MetaDepositos { get; set; }

    public virtual DbSet<InvestimentoProdutoRegra> InvestimentoProdutoRegras { get; set; }

    public virtual DbSet<InvestimentoTaxaReferencia> InvestimentoTaxasReferencia { get; set; }

    public virtual DbSet<InvestimentoIOFTabela> InvestimentoIOFTabela { get; set; }

    public virtual DbSet<IRPFTabelaProgressiva> IRPFTabelaProgressiva { get; set; }

    public virtual DbSet<IRPFRedutorMensal> IRPFRedutorMensal { get; set; }

    public virtual DbSet<CarneLeoMensal> CarneLeoMensal { get; set; }

    public virtual DbSet<CarneLeoDeducaoVinculo> CarneLeoDeducaoVinculos { get; set; }

    public virtual DbSet<InvestimentoSimulacao> InvestimentoSimulacoes { get; set; }

    public virtual DbSet<RelatorioMensal> RelatoriosMensais { get; set; }
    public virtual DbSet<AppSessionLog> AppSessionLogs { get; set; }
    public virtual DbSet<AppReviewPromptLog> AppReviewPromptLogs { get; set; }
    public virtual DbSet<AppAuditLog> AppAuditLogs { get; set; }
    public virtual DbSet<UsuarioTrial> UsuarioTrials { get; set; }
    public virtual DbSet<TrialAvisoLog> TrialAvisoLogs { get; set; }
    public virtual DbSet<PluggyQuotaAlerta> PluggyQuotaAlertas { get; set; }
    public virtual DbSet<ExportAuditoria> ExportAuditorias { get; set; }

    /// <summary>Licenças desktop</summary>
    public virtual DbSet<DesktopLicense> DesktopLicenses { get; set; }
    public virtual DbSet<DesktopLicenseActivation> DesktopLicenseActivations { get; set; }
    public virtual DbSet<DesktopDeviceCode> DesktopDeviceCodes { get; set; }
    public virtual DbSet<DesktopVinculo> DesktopVinculos { get; set; }

    /// <summary>
    /// Only the parameterless SaveChanges and the SaveChangesAsync taking a token are overridden;
    /// the overloads taking acceptAllChangesOnSuccess are not overridden here, so code that calls
    /// them directly reaches the base save without the stamping step.
    /// </summary>
    public override int SaveChanges()
    {
        // Stamping has to run before the base save so the values written onto the entities are
        // included in the generated INSERT and UPDATE statements; the base save detects changes
        // again and picks up the reflected writes.
        UpdateSyncFields();
        return base.SaveChanges();
    }

    /// <summary>
    /// Async twin of the override above: the stamping runs synchronously, then the base task is
    /// returned unawaited, so the cancellation token only reaches the database work.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        UpdateSyncFields();
        return base.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Changes entity values in place and returns nothing; it relies on the tracker states being
    /// current when it runs, which both save overrides ensure by calling it first.
    /// </summary>
    private void UpdateSyncFields()
    {
        // Enumerating tracker entries runs change detection by default, so an entity edited
        // without an explicit Update call is already in the Modified state by the time the loop
        // checks it.
        var entries = ChangeTracker.Entries();
        // One timestamp is taken per save, so every entity in the same batch gets an identical
        // UpdatedAt value instead of values that drift by a few milliseconds.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Every tracked entity is visited, including ones of types that declare neither property;
        // for those, both lookups return null and nothing changes.
        foreach (var entry in entries)
        {
            // Deleted and Unchanged entries are skipped entirely, so deleting a row never bumps
            // its UpdatedAt, and an untouched entity keeps its old value.
            if (entry.State == Microsoft.EntityFrameworkCore.EntityState.Added || entry.State == Microsoft.EntityFrameworkCore.EntityState.Modified)
            {
                // detect UpdatedAt property
                var upd = entry.Entity.GetType().GetProperty("UpdatedAt");
                // The type check is strict: an UpdatedAt declared as DateTime, DateTimeOffset or
                // long? is left alone, and only a plain long gets the millisecond value.
                if (upd != null && upd.PropertyType == typeof(long))
                {
                    // Writing through reflection needs a public setter; a get-only UpdatedAt of
                    // type long would make SetValue throw and fail the whole save.
                    upd.SetValue(entry.Entity, nowMs);
                }

                // detect SyncId
                if (entry.State == Microsoft.EntityFrameworkCore.EntityState.Added)
                {
                    // SyncId is only considered on insert, so a Modified entity keeps whatever
                    // SyncId it already had, even an empty one.
                    var sync = entry.Entity.GetType().GetProperty("SyncId");
                    if (sync != null)
                    {
                        // The current value is read first so that an id supplied by the caller,
                        // for example one created on a client before syncing, is preserved rather
                        // than overwritten.
                        var current = sync.GetValue(entry.Entity);
                        // The flag only decides the write in the branch that sets it; a SyncId of
                        // any other type, such as int, matches neither branch and is never
                        // assigned.
                        var assign = false;
                        if (sync.PropertyType == typeof(Guid) || sync.PropertyType == typeof(Guid?))
                        {
                            // A plain Guid property boxes to a non-null Guid, so for it only
                            // Guid.Empty triggers assignment; a Guid? holding no value boxes to
                            // null and is caught by the null test. A new entity whose SyncId is
                            // left at its default of all zeros therefore receives a new random
                            // Guid here.
                            assign = current == null || current is Guid g && g == Guid.Empty;
                            if (assign) sync.SetValue(entry.Entity, Guid.NewGuid());
                        }
                        else if (sync.PropertyType == typeof(string))
                        {
                            // Both null and the empty string count as missing, while any other
                            // text, even whitespace, is kept as it is.
                            assign = string.IsNullOrEmpty(current as string);
                            // The Guid is stored in its default string form of 32 hexadecimal
                            // digits in hyphenated groups, 36 characters long, so a string column
                            // must be at least that wide.
                            if (assign) sync.SetValue(entry.Entity, Guid.NewGuid().ToString());
                        }
                    }
                }
            }
        }
    }
}
