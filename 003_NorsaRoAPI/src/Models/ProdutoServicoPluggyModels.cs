/*
 * Entity classes for the data layer. They cover catalog products and services with per-user prices
 * and dated price rows, and rental properties with photos, bookings and the cost lines attached to
 * each. They also cover professionals and the requests offered to them, user subcategories with
 * sync fields, and the bank-aggregation records that link Pluggy connections, accounts, imported
 * transactions and usage logs. Most classes carry no mapping attributes; only SupportDatabaseFile,
 * PluggyQuotaAlerta, RelatorioMensal and TrialAvisoLog declare table names and keys through
 * attributes. Navigation collections start as empty lists and required references start as null!
 * placeholders, so a fresh instance can be filled in and added to a context before anything is
 * loaded.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Services.Json;
using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models
{
    /// <summary>
    /// Catalog product. The icon is held twice, as raw bytes in Produtoicone and as a companion
    /// string in ProdutoiconeGxi, and both are nullable, so a product may have no icon at all.
    /// ProdutoStatus is a single on/off flag, while dated prices sit in ProdutoValors.
    /// </summary>
    public class Produto
    {
        /// <summary>
        /// As a short, the id cannot go above 32767, which caps how many positive ids this table
        /// can use.
        /// </summary>
        public short ProdutoId { get; set; }

        public string? ProdutoDescricao { get; set; }

        public byte[]? Produtoicone { get; set; }

        public string? ProdutoiconeGxi { get; set; }

        public bool ProdutoStatus { get; set; }

        /// <summary>
        /// Collections start as empty lists, so code can Add to them or iterate them on a newly
        /// built instance without a null check.
        /// </summary>
        public virtual ICollection<ProdutoUsuario> ProdutoUsuarios { get; set; } = new List<ProdutoUsuario>();

        public virtual ICollection<ProdutoValor> ProdutoValors { get; set; } = new List<ProdutoValor>();

        public virtual ICollection<PropriedadeCusto> PropriedadeCustos { get; set; } = new List<PropriedadeCusto>();

        public virtual ICollection<ReservaCusto> ReservaCustos { get; set; } = new List<ReservaCusto>();
    }

    /// <summary>
    /// Per-user price of a catalog product. The UsuarioId plus ProdutoId pair ties one user to one
    /// Produto, and ProdutoUsuarioValor is that user's own amount, separate from the ProdutoValor
    /// rows. PropriedadeCusto and ReservaCusto point back here through their
    /// ProdutoUsuarioUsuarioId and ProdutoUsuarioProdutoId pair.
    /// </summary>
    public class ProdutoUsuario
    {
        public short UsuarioId { get; set; }

        public short ProdutoId { get; set; }

        public string? ProdutoUsuarioDescricao { get; set; }

        /// <summary>
        /// Decimal keeps cents exact, so 0.10 + 0.20 gives exactly 0.30, which double would not.
        /// </summary>
        public decimal ProdutoUsuarioValor { get; set; }

        public bool ProdutoUsuarioStatus { get; set; }

        /// <summary>
        /// The null! initializer only silences the nullable warning. The reference is really null
        /// until it is assigned or loaded, so reading Produto.ProdutoDescricao on an instance built
        /// in code without setting it throws NullReferenceException.
        /// </summary>
        public virtual Produto Produto { get; set; } = null!;

        public virtual Usuario Usuario { get; set; } = null!;

        public virtual ICollection<PropriedadeCusto> PropriedadeCustos { get; set; } = new List<PropriedadeCusto>();

        public virtual ICollection<ReservaCusto> ReservaCustos { get; set; } = new List<ReservaCusto>();
    }

    /// <summary>
    /// One dated price for a product, of which a Produto can hold many through ProdutoValors.
    /// ProdutoValorStatus flags each row on its own, and nothing in the class picks the current
    /// price, so callers choose among rows by date and status.
    /// </summary>
    public class ProdutoValor
    {
        public short ProdutoId { get; set; }

        /// <summary>
        /// DateTime here carries no time-zone rule, so whether the value is local or UTC depends on
        /// the code that writes it.
        /// </summary>
        public DateTime ProdutoValorData { get; set; }

        public decimal ProdutoValorRs { get; set; }

        public bool ProdutoValorStatus { get; set; }

        public virtual Produto Produto { get; set; } = null!;
    }

    /// <summary>
    /// Professional profile, linked to a Usuario through ProfissionalNavigation and to courses,
    /// specialties and requests through its collections. Status and type are nullable shorts, but
    /// ProfissionalAprovacao is not nullable, so a new instance starts with approval at 0 unless it
    /// is set.
    /// </summary>
    public class Profissional
    {
        public short ProfissionalId { get; set; }

        public DateTime ProfissionalDataCriacao { get; set; }

        public short? ProfissionalStatus { get; set; }

        public DateTime? ProfissionalDataAtualizacao { get; set; }

        public string? ProfissionalMatricula { get; set; }

        public short? ProfissionalTipo { get; set; }

        /// <summary>
        /// Hourly rate as a decimal, which is 0 on a new instance until it is assigned.
        /// </summary>
        public decimal ProfissionalValorHora { get; set; }

        public DateTime? ProfissionalDataInclusao { get; set; }

        public string? ProfissionalUsuarioInclusao { get; set; }

        public string? ProfissionalCargo { get; set; }

        /// <summary>
        /// The photo and the curriculum are raw bytes stored in the row itself, so loading a whole
        /// Profissional also pulls these blobs.
        /// </summary>
        public byte[]? ProfissionalFoto { get; set; }

        public string? ProfissionalFotoGxi { get; set; }

        public string? ProfissionalResumoEspecialidad { get; set; }

        public string? ProfissionalSobre { get; set; }

        public short ProfissionalAprovacao { get; set; }

        public byte[]? ProfissionalCurriculo { get; set; }

        public virtual Usuario ProfissionalNavigation { get; set; } = null!;

        public virtual ICollection<CursoProfissional> CursoProfissionals { get; set; } = new List<CursoProfissional>();

        public virtual ICollection<ProfissionalEspecialidade> ProfissionalEspecialidades { get; set; } = new List<ProfissionalEspecialidade>();

        public virtual ICollection<SolicitacaoProfissional> SolicitacaoProfissionais { get; set; } = new List<SolicitacaoProfissional>();
    }

    /// <summary>
    /// Link row between a professional and a specialty, with an optional inclusion date and user.
    /// Only the Profissional side has a navigation here; the specialty is reached only through
    /// EspecialidadeId.
    /// </summary>
    public class ProfissionalEspecialidade
    {
        public short ProfissionalId { get; set; }

        public short EspecialidadeId { get; set; }

        public DateTime? ProfissionalEspecialidadeDataI { get; set; }

        public string? ProfissionalEspecialidadeUsuar { get; set; }

        public virtual Profissional Profissional { get; set; } = null!;
    }

    /// <summary>
    /// Rental property owned by a user. PropriedadeCusto, PropriedadeFoto and Reserva repeat the
    /// same UsuarioId and PropriedadeId pair next to their navigation to Propriedade. Yes/no
    /// features such as pool, barbecue, playground and pets are strings rather than bools, so their
    /// accepted values are whatever the writing code stores.
    /// </summary>
    public class Propriedade
    {
        public short UsuarioId { get; set; }

        public short PropriedadeId { get; set; }

        public string? PropriedadeEndereco { get; set; }

        public short? PropriedadeNumQuarto { get; set; }

        public short? PropriedadeNumBanheiro { get; set; }

        public string? PropriedadeDescricao { get; set; }

        public string? PropriedadeRegra { get; set; }

        public string? PropriedadeComodidade { get; set; }

        public string? PropriedadeCep { get; set; }

        public string? PropriedadeNumero { get; set; }

        public string? PropriedadeBairro { get; set; }

        public string? PropriedadeComplemento { get; set; }

        public string? PropriedadeEstado { get; set; }

        public string? PropriedadeCidade { get; set; }

        /// <summary>
        /// Area is kept as text, so sorting or summing it needs a parse first.
        /// </summary>
        public string? PropriedadeMetroQuadrado { get; set; }

        public string? PropriedadeTipo { get; set; }

        public string? PropriedadeTemPiscina { get; set; }

        public string? PropriedadeTemChurraqueira { get; set; }

        public string? PropriedadeTemPlayGround { get; set; }

        public string? PropriedadePermitePet { get; set; }

        public virtual Usuario Usuario { get; set; } = null!;

        public virtual ICollection<PropriedadeCusto> PropriedadeCustoPropriedade1s { get; set; } = new List<PropriedadeCusto>();

        public virtual ICollection<PropriedadeCusto> PropriedadeCustoPropriedadeNavigations { get; set; } = new List<PropriedadeCusto>();

        public virtual ICollection<PropriedadeCusto> PropriedadeCustoPropriedades { get; set; } = new List<PropriedadeCusto>();

        public virtual ICollection<PropriedadeFoto> PropriedadeFotos { get; set; } = new List<PropriedadeFoto>();

        public virtual ICollection<Reserva> Reservas { get; set; } = new List<Reserva>();
    }

    /// <summary>
    /// Cost line on a property. It can reference a user-priced product through the ProdutoUsuario
    /// id pair and a user-priced service through the Servicousuario id pair. All four ids are
    /// nullable and nothing in this class requires exactly one pair, so a line may also stand on
    /// PropriedadeCustoValor alone.
    /// </summary>
    public class PropriedadeCusto
    {
        public short UsuarioId { get; set; }

        public short PropriedadeId { get; set; }

        public short PropriedadeCustoId { get; set; }

        public short? ProdutoUsuarioUsuarioId { get; set; }

        public short? ProdutoUsuarioProdutoId { get; set; }

        public decimal PropriedadeCustoValor { get; set; }

        public short? ServicousuarioUsuarioId { get; set; }

        public short? ServicousuarioServicoId { get; set; }

        /// <summary>
        /// This navigation is nullable and is null whenever the cost is not tied to a user-priced
        /// product, so callers must check it before dereferencing.
        /// </summary>
        public virtual ProdutoUsuario? ProdutoUsuario { get; set; }

        public virtual Produto? ProdutoUsuarioProduto { get; set; }

        public virtual Propriedade Propriedade { get; set; } = null!;

        public virtual Propriedade Propriedade1 { get; set; } = null!;

        public virtual Propriedade PropriedadeNavigation { get; set; } = null!;

        public virtual ServicoUsuario? ServicoUsuario { get; set; }

        public virtual Servico? ServicousuarioServico { get; set; }
    }

    /// <summary>
    /// Photo of a property, identified by PropriedadeFotoId together with the owning property's
    /// UsuarioId and PropriedadeId. It holds image bytes in the row, a companion string and an
    /// optional caption.
    /// </summary>
    public class PropriedadeFoto
    {
        public short UsuarioId { get; set; }

        public short PropriedadeId { get; set; }

        public short PropriedadeFotoId { get; set; }

        public byte[]? PropriedadeFoto1 { get; set; }

        public string? PropriedadeFotoGxi { get; set; }

        public string? PropriedadeFotoDescricao { get; set; }

        public virtual Propriedade Propriedade { get; set; } = null!;
    }

    /// <summary>
    /// Booking of a property, with the guest name and count, check-in and check-out dates, a total
    /// value, a position string and optional check-in and check-out PDFs stored as bytes. No rule
    /// here keeps checkout after check-in; a stay from the 10th to the 13th spans 3 days only
    /// because the subtraction 13 − 10 is done by the caller.
    /// </summary>
    public class Reserva
    {
        public short UsuarioId { get; set; }

        public short ReservaId { get; set; }

        public short PropriedadeId { get; set; }

        public string? ReservaNomeHospede { get; set; }

        public DateTime ReservaDataCheckin { get; set; }

        public DateTime ReservaDataCheckout { get; set; }

        public decimal ReservaValor { get; set; }

        public string? ReservaPosicao { get; set; }

        public byte[]? ReservaCheckinPdf { get; set; }

        public string? ReservaCheckinPdfGxi { get; set; }

        public byte[]? ReservaCheckoutPdf { get; set; }

        public string? ReservaCheckoutPdfGxi { get; set; }

        /// <summary>
        /// ReservaData is nullable and separate from the stay dates, which are non-nullable
        /// DateTime values and so always present.
        /// </summary>
        public DateTime? ReservaData { get; set; }

        public short? ReservaNumHospede { get; set; }

        public virtual Propriedade Propriedade { get; set; } = null!;

        public virtual ICollection<Checklist> ChecklistReservaNavigations { get; set; } = new List<Checklist>();

        public virtual ICollection<Checklist> ChecklistReservas { get; set; } = new List<Checklist>();

        public virtual ICollection<Estatistica> Estatisticas { get; set; } = new List<Estatistica>();

        public virtual ICollection<ReservaCusto> ReservaCustoReserva1s { get; set; } = new List<ReservaCusto>();

        public virtual ICollection<ReservaCusto> ReservaCustoReservaNavigations { get; set; } = new List<ReservaCusto>();

        public virtual ICollection<ReservaCusto> ReservaCustoReservas { get; set; } = new List<ReservaCusto>();
    }

    /// <summary>
    /// Cost line on a booking, with the same shape as PropriedadeCusto. It has the same optional
    /// product pair and service pair, ReservaCustoValor as the amount, and UsuarioId plus ReservaId
    /// naming the booking.
    /// </summary>
    public class ReservaCusto
    {
        public short UsuarioId { get; set; }

        public short ReservaId { get; set; }

        public short ReservaCustoId { get; set; }

        public short? ProdutoUsuarioUsuarioId { get; set; }

        public short? ProdutoUsuarioProdutoId { get; set; }

        public decimal ReservaCustoValor { get; set; }

        public short? ServicousuarioUsuarioId { get; set; }

        public short? ServicousuarioServicoId { get; set; }

        public virtual ProdutoUsuario? ProdutoUsuario { get; set; }

        public virtual Produto? ProdutoUsuarioProduto { get; set; }

        public virtual Reserva Reserva { get; set; } = null!;

        public virtual Reserva Reserva1 { get; set; } = null!;

        public virtual Reserva ReservaNavigation { get; set; } = null!;

        public virtual ServicoUsuario? ServicoUsuario { get; set; }

        public virtual Servico? ServicousuarioServico { get; set; }
    }

    /// <summary>
    /// Catalog service, the counterpart of Produto. Unlike ProdutoDescricao, ServicoDescricao is
    /// non-nullable, so code that creates a Servico is expected to assign it; left alone, it stays
    /// null despite its type.
    /// </summary>
    public class Servico
    {
        public short ServicoId { get; set; }

        public string ServicoDescricao { get; set; } = null!;

        public bool ServicoStatus { get; set; }

        public byte[]? ServicoIcone { get; set; }

        public string? ServicoIconeGxi { get; set; }

        public virtual ICollection<PropriedadeCusto> PropriedadeCustos { get; set; } = new List<PropriedadeCusto>();

        public virtual ICollection<ReservaCusto> ReservaCustos { get; set; } = new List<ReservaCusto>();

        public virtual ICollection<ServicoUsuario> ServicoUsuarios { get; set; } = new List<ServicoUsuario>();

        public virtual ICollection<ServicoValor> ServicoValors { get; set; } = new List<ServicoValor>();
    }

    /// <summary>
    /// Per-user price of a service, matching ProdutoUsuario. Its UsuarioId plus ServicoId pair is
    /// what PropriedadeCusto and ReservaCusto store in their Servicousuario fields.
    /// </summary>
    public class ServicoUsuario
    {
        public short UsuarioId { get; set; }

        public short ServicoId { get; set; }

        public string ServicoUsuarioDescricao { get; set; } = null!;

        public decimal ServicoUsuarioValor { get; set; }

        public bool ServicoUsuarioStatus { get; set; }

        public virtual Servico Servico { get; set; } = null!;

        public virtual Usuario Usuario { get; set; } = null!;

        public virtual ICollection<PropriedadeCusto> PropriedadeCustos { get; set; } = new List<PropriedadeCusto>();

        public virtual ICollection<ReservaCusto> ReservaCustos { get; set; } = new List<ReservaCusto>();
    }

    /// <summary>
    /// Dated price row for a service, with the same shape and the same lack of a current-price rule
    /// as ProdutoValor.
    /// </summary>
    public class ServicoValor
    {
        public short ServicoId { get; set; }

        public DateTime ServicoValorData { get; set; }

        public decimal ServicoValorRs { get; set; }

        public bool ServicoValorStatus { get; set; }

        public virtual Servico Servico { get; set; } = null!;
    }

    /// <summary>
    /// Request raised by an Aluno for one Especialidade. It carries a required title, optional
    /// description and priority text, file attachments through SolicitacaoArquivos, and the
    /// professionals it was offered to through SolicitacaoProfissionais.
    /// </summary>
    public class Solicitacao
    {
        public short SolicitacaoId { get; set; }

        public string SolicitacaoTitulo { get; set; } = null!;

        public string? SolicitacaoDescricao { get; set; }

        public string? SolicitacaoPrioridade { get; set; }

        /// <summary>
        /// SolicitacaoData is non-nullable while SolicitacaoDataInclusao is nullable, so a request
        /// always has its own date but may lack an inclusion stamp.
        /// </summary>
        public DateTime SolicitacaoData { get; set; }

        public short AlunoId { get; set; }

        public short EspecialidadeId { get; set; }

        public DateTime? SolicitacaoDataInclusao { get; set; }

        public string? SolicitacaoUsuarioInclusao { get; set; }

        public virtual Aluno Aluno { get; set; } = null!;

        public virtual Especialidade Especialidade { get; set; } = null!;

        public virtual ICollection<SolicitacaoArquivo> SolicitacaoArquivos { get; set; } = new List<SolicitacaoArquivo>();

        public virtual ICollection<SolicitacaoProfissional> SolicitacaoProfissionais { get; set; } = new List<SolicitacaoProfissional>();
    }

    /// <summary>
    /// Attachment of a request. The bytes are stored in the row, with navigations to both the
    /// Solicitacao and an Arquivo record identified by ArquivoId.
    /// </summary>
    public class SolicitacaoArquivo
    {
        public short SolicitacaoId { get; set; }

        public short ArquivoId { get; set; }

        public byte[]? ArquivoAnexo { get; set; }

        public string? ArquivoAnexoGxi { get; set; }

        public virtual Arquivo Arquivo { get; set; } = null!;

        public virtual Solicitacao Solicitacao { get; set; } = null!;
    }

    /// <summary>
    /// Offer of one request to one professional. Service sessions and chats hang off this pairing
    /// rather than off the request or the professional alone.
    /// </summary>
    public class SolicitacaoProfissional
    {
        public short SolicitacaoId { get; set; }

        public short ProfissionalId { get; set; }

        /// <summary>
        /// IsAceito is a short rather than a bool, so it can hold more than two states, and a new
        /// row starts at 0.
        /// </summary>
        public short IsAceito { get; set; }

        public DateTime? SolicitacaoProfissionaisData { get; set; }

        public virtual Profissional Profissional { get; set; } = null!;

        public virtual Solicitacao Solicitacao { get; set; } = null!;

        public virtual ICollection<Atendimento> Atendimentos { get; set; } = new List<Atendimento>();

        public virtual ICollection<Chat> Chats { get; set; } = new List<Chat>();
    }

    /// <summary>
    /// User-owned subcategory under a Categoria, identified alongside UsuarioId and CategoriaId.
    /// Besides its name and icon, it carries the sync fields SyncId, UpdatedAt and IsDeleted, and
    /// an optional PluggyCategoryId linking it to an aggregator category.
    /// </summary>
    public class SubCategoria
    {
        public short UsuarioId { get; set; }

        public short CategoriaId { get; set; }

        public short SubcategoriaId { get; set; }

        public string? SubcategoriaDes { get; set; }

        public byte[]? SubcategoriaIco { get; set; }

        public string? SubcategoriaIcoGxi { get; set; }

        /// <summary>
        /// A bool? has three states: true, false and null for not set, so treating null as false is
        /// a choice the reader must make on purpose.
        /// </summary>
        public bool? TributavelPF { get; set; }

        /// <summary>Espelho UUID do Subcategoria — identificador estável para sync multi-device (offline-first). Nullable até ser populado (cliente envia GUID novo; backfill para linhas pré-existentes é operação diferida).</summary>
        public Guid? SyncId { get; set; }

        public string? PluggyCategoryId { get; set; }

        public virtual Categoria Categoria { get; set; } = null!;

        /// <summary>
        /// UpdatedAt is a long, not a DateTime, and it is 0 on a new instance, which orders before
        /// any positive value.
        /// </summary>
        public long UpdatedAt { get; set; }
        /// <summary>Soft-delete flag para sync multi-device. Linha com IsDeleted = 1 preserva SyncId e UpdatedAt para que outros dispositivos recebam o DELETE no próximo pull.</summary>
        public bool IsDeleted { get; set; }

        public virtual ICollection<Movimentacao> Movimentacaos { get; set; } = new List<Movimentacao>();

        public virtual ICollection<PlanejamentoSubCategoria> PlanejamentoSubCategoria { get; set; } = new List<PlanejamentoSubCategoria>();
    }

    /// <summary>
    /// Subcategory template tied to a CategoriaBase rather than to a user. It has a required
    /// description, an active flag, an icon as text and the same optional aggregator category link
    /// that SubCategoria has.
    /// </summary>
    public class SubcategoriaBase
    {
        public short SubcategoriaBaseId { get; set; }

        public short CategoriaBaseId { get; set; }

        public string SubcategoriaBaseDes { get; set; } = null!;

        public bool SubcategoriaBaseStatus { get; set; }

        public string? Icone { get; set; }

        public string? PluggyCategoryId { get; set; }

        public virtual CategoriaBase CategoriaBase { get; set; } = null!;
    }

    /// <summary>
    /// Uploaded support database file, mapped by attributes: Id is the key, string columns take
    /// their maximum lengths from StringLength, and ForeignKey binds Usuario to UserId, since the
    /// property here is named UserId rather than UsuarioId.
    /// </summary>
    [Table("SupportDatabaseFiles")]
    public class SupportDatabaseFile
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// By default, [Required] rejects empty strings during validation, so the string.Empty
        /// initializer does not satisfy it; FileId needs a non-empty value, and anything over 50
        /// characters fails StringLength.
        /// </summary>
        [Required]
        [StringLength(50)]
        public string FileId { get; set; } = string.Empty;

        [Required]
        [StringLength(255)]
        public string FileName { get; set; } = string.Empty;

        [Required]
        [StringLength(500)]
        public string FilePath { get; set; } = string.Empty;

        /// <summary>
        /// [Required] on a non-nullable value type adds nothing, since an unset UserId is simply 0
        /// and still passes.
        /// </summary>
        [Required]
        public short UserId { get; set; }

        /// <summary>
        /// A long holds sizes past 2,147,483,647 bytes, the most an int could record.
        /// </summary>
        [Required]
        public long FileSizeBytes { get; set; }

        [Required]
        public DateTime UploadedAt { get; set; }

        [ForeignKey("UserId")]
        public virtual Usuario Usuario { get; set; } = null!;
    }

    /// <summary>
    /// Message template with a non-nullable string id, an optional name, title and body text, and a
    /// short TemplateData.
    /// </summary>
    public class Template
    {
        public string TemplateId { get; set; } = null!;

        public string? TemplateNome { get; set; }

        public short TemplateData { get; set; }

        public string? TemplateTitulo { get; set; }

        public string? TemplateTexto { get; set; }
    }

    /// <summary>
    /// One bank connection a user made through Pluggy. It stores the external item id and an
    /// optional hash, the connector id, an optional local Banco, status text with detail, sync and
    /// history-import stamps, and a cached connector name and image. Accounts under it are
    /// PluggyAccountMapping rows, and activity tied to it is PluggyUsageLog rows.
    /// </summary>
    public class PluggyConnection
    {
        public int PluggyConnectionId { get; set; }

        public short UsuarioId { get; set; }

        public string PluggyItemId { get; set; } = null!;

        /// <summary>SHA256 do itemId para lookup sem reidentificação</summary>
        public string? PluggyItemIdHash { get; set; }

        public int PluggyConnectorId { get; set; }

        /// <summary>
        /// BancoId and its Banco navigation are both nullable, so a connection can exist without a
        /// matching local bank.
        /// </summary>
        public short? BancoId { get; set; }

        /// <summary>
        /// New connections start as "ACTIVE" unless set; the status is free text, so comparisons
        /// must match the exact casing the writers use.
        /// </summary>
        public string Status { get; set; } = "ACTIVE";

        /// <summary>Status detail from Pluggy API (e.g. WAITING_USER_INPUT, OUTDATED)</summary>
        public string? StatusDetail { get; set; }

        /// <summary>
        /// Null until a first sync time is recorded.
        /// </summary>
        public DateTime? LastSyncAt { get; set; }

        /// <summary>Nome do conector retornado pela API /api/connectors/{id} (cache)</summary>
        public string? ConnectorName { get; set; }

        /// <summary>URL do ícone do conector (banco) para exibição no app</summary>
        public string? ConnectorImageUrl { get; set; }

        /// <summary>
        /// CreatedAt and UpdatedAt have no initializer, so a new instance holds DateTime.MinValue
        /// until code assigns them.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        /// <summary>Janela efetiva de histórico importado na última execução de ImportarHistoricoCompleto (dias corridos até hoje). Null = sem import de histórico registrado nesta conexão.</summary>
        public int? HistoryImportedDays { get; set; }

        /// <summary>Timestamp da última execução bem-sucedida de ImportarHistoricoCompleto. Null = ainda nenhum import de histórico foi feito nesta conexão.</summary>
        public DateTime? HistoryImportedAt { get; set; }

        public virtual Usuario Usuario { get; set; } = null!;
        public virtual Banco? Banco { get; set; }
        public virtual ICollection<PluggyAccountMapping> AccountMappings { get; set; } = new List<PluggyAccountMapping>();
        public virtual ICollection<PluggyUsageLog> UsageLogs { get; set; } = new List<PluggyUsageLog>();
    }

    /// <summary>
    /// Account found under a connection, together with its optional link to a local account through
    /// ContaId. Balance and credit-card figures are cached copies stamped by
    /// PluggyBalanceUpdatedAt, and AutoMatched is a separate flag stored next to the link.
    /// </summary>
    public class PluggyAccountMapping
    {
        public int PluggyAccountMappingId { get; set; }

        public int PluggyConnectionId { get; set; }

        public string PluggyAccountId { get; set; } = null!;

        /// <summary>SHA256 do accountId para lookup sem reidentificação</summary>
        public string? PluggyAccountIdHash { get; set; }

        /// <summary>BANK ou CREDIT</summary>
        public string PluggyAccountType { get; set; } = null!;

        /// <summary>CHECKING_ACCOUNT, SAVINGS_ACCOUNT, CREDIT_CARD, etc</summary>
        public string? PluggyAccountSubtype { get; set; }

        public string? PluggyAccountName { get; set; }

        public string? PluggyAccountNumber { get; set; }

        /// <summary>NULL = mapeamento pendente pelo usuario</summary>
        public short? ContaId { get; set; }

        /// <summary>
        /// UsuarioId is stored here as well as on the parent connection, so rows can be filtered by
        /// user without joining PluggyConnection.
        /// </summary>
        public short UsuarioId { get; set; }

        public bool AutoMatched { get; set; }

        /// <summary>
        /// Cached figures are nullable, so null means no value was received, which is distinct from
        /// a real zero balance.
        /// </summary>
        public decimal? PluggyBalance { get; set; }

        /// <summary>ISO 4217 currency code (e.g. BRL, USD, EUR)</summary>
        public string? PluggyCurrencyCode { get; set; }

        public DateTime? PluggyBalanceUpdatedAt { get; set; }

        /// <summary>Limite de credito total do cartao</summary>
        public decimal? PluggyCreditLimit { get; set; }

        /// <summary>Limite disponivel do cartao (credito disponivel)</summary>
        public decimal? PluggyAvailableLimit { get; set; }

        /// <summary>Pagamento minimo da fatura</summary>
        public decimal? PluggyMinimumPayment { get; set; }

        /// <summary>Data de fechamento da fatura (dia curto, ex: 11)</summary>
        public DateOnly? PluggyBalanceCloseDate { get; set; }

        /// <summary>Data de vencimento da fatura (dia curto, ex: 15)</summary>
        public DateOnly? PluggyBalanceDueDate { get; set; }

        /// <summary>Marca do cartao (VISA, MASTERCARD, etc)</summary>
        public string? PluggyBrand { get; set; }

        public DateTime CreatedAt { get; set; }

        public virtual PluggyConnection PluggyConnection { get; set; } = null!;
        public virtual Usuario Usuario { get; set; } = null!;
        public virtual ICollection<PluggyTransaction> Transactions { get; set; } = new List<PluggyTransaction>();
    }

    /// <summary>
    /// Category list from the aggregator, keyed by its string id. ParentId and ParentDescription
    /// repeat the parent's id and text on each child, so a parent and child pair can be shown from
    /// one row without joining the table to itself.
    /// </summary>
    public class PluggyCategory
    {
        public string PluggyCategoryId { get; set; } = null!;

        public string? Description { get; set; }

        public string? DescriptionTranslated { get; set; }

        public string? ParentId { get; set; }

        public string? ParentDescription { get; set; }
    }

    /// <summary>
    /// Per-user rule that turns an aggregator category into a local CategoriaId and an optional
    /// SubcategoriaId. TimesUsed starts at 1 on a new instance, so the use that creates the mapping
    /// is already counted.
    /// </summary>
    public class PluggyCategoryMapping
    {
        public int PluggyCategoryMappingId { get; set; }

        public short UsuarioId { get; set; }

        public string PluggyCategoryId { get; set; } = null!;

        public string? PluggyCategoryDesc { get; set; }

        public short CategoriaId { get; set; }

        public short? SubcategoriaId { get; set; }

        public int TimesUsed { get; set; } = 1;

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public virtual Usuario Usuario { get; set; } = null!;
    }

    /// <summary>
    /// Bank transaction imported under one PluggyAccountMapping for one Usuario. MovimentacaoId,
    /// CategoriaId, SubcategoriaId and the suggestion fields are nullable, so a transaction can sit
    /// without any local link or category. ProcessedAt and DiscardReason are likewise empty until
    /// its handling ends.
    /// </summary>
    public class PluggyTransaction
    {
        /// <summary>
        /// A long id, unlike the short and int ids elsewhere, lets the table grow past
        /// 2,147,483,647 rows.
        /// </summary>
        public long PluggyTransactionId { get; set; }

        public int PluggyAccountMappingId { get; set; }

        public short UsuarioId { get; set; }

        /// <summary>
        /// External id kept as the aggregator sends it, distinct from the local
        /// PluggyTransactionId.
        /// </summary>
        public string PluggyExternalId { get; set; } = null!;

        public DateTime TransactionDate { get; set; }

        public string? Description { get; set; }

        public string? DescriptionRaw { get; set; }

        public decimal Amount { get; set; }

        public string? Type { get; set; }

        public string? PluggyCategoryId { get; set; }

        public string? PluggyCategoryDesc { get; set; }

        /// <summary>
        /// FK to Movimentacao.Identificador (Decimal precision 14,2).
        /// JsonConverter: mobile v7 (cfba61e) envia Identificador como Number, mas o regex
        /// original capturava só [^"]+ e pegava desde ':' até o fim da linha — resultado:
        /// string ": 22979.00," em model binding. Converter aceita Number e String.
        /// </summary>
        [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
        public decimal? MovimentacaoId { get; set; }

        /// <summary>
        /// CategoriaId and SubcategoriaId are nullable shorts, so a transaction can be stored
        /// before any category has been chosen.
        /// </summary>
        public short? CategoriaId { get; set; }

        public short? SubcategoriaId { get; set; }

        /// <summary>RULE, GEMINI, USER_LEARNED</summary>
        public string? SuggestionSource { get; set; }

        public decimal? SuggestionConfidence { get; set; }

        /// <summary>
        /// New transactions start as "PENDING" unless set; like the other status fields, this is
        /// free text matched by exact value.
        /// </summary>
        public string Status { get; set; } = "PENDING";

        public DateTime? ProcessedAt { get; set; }

        public string? DiscardReason { get; set; }

        public DateTime CreatedAt { get; set; }

        // ========================================
        // Campos enriquecidos da API Pluggy (migração 2026-04-09)
        // ========================================

        /// <summary>Merchant name from Pluggy API (purchases)</summary>
        public string? MerchantName { get; set; }

        /// <summary>Business name of the merchant</summary>
        public string? MerchantBusinessName { get; set; }

        /// <summary>Merchant CNPJ</summary>
        public string? MerchantCnpj { get; set; }

        /// <summary>Merchant category (e.g. RESTAURANTS, GAS)</summary>
        public string? MerchantCategory { get; set; }

        /// <summary>Counterparty name (PIX/transfers)</summary>
        public string? CounterpartName { get; set; }

        /// <summary>Counterparty document (CPF/CNPJ masked)</summary>
        public string? CounterpartDocument { get; set; }

        /// <summary>Counterparty document type (CPF or CNPJ)</summary>
        public string? CounterpartDocType { get; set; }

        /// <summary>Payment method used (e.g. PIX)</summary>
        public string? PaymentMethod { get; set; }

        /// <summary>Payment reason/description</summary>
        public string? PaymentReason { get; set; }

        /// <summary>Resolved identity name (merchant or counterparty)</summary>
        public string? ResolvedName { get; set; }

        /// <summary>True quando o analyzer rejeitou a sugestão de transferência.
        /// Usado pela UI para mostrar a conta de origem como hint neutro, em vez do chip "Sugestão" verde.</summary>
        public bool NotTransferSuggestion { get; set; }

        /// <summary>ID da fatura BILL no Pluggy (vincula transações de fatura de cartão a uma BILL específica)</summary>
        public string? PluggyBillId { get; set; }

        /// <summary>TRUE quando o analyzer rejeitou a sugestão de pagamento de fatura
        /// (compra direta no cartão, ex: Uber/Amazon — não deve ser interpretada como pagamento de fatura)</summary>
        public bool NotBillPayment { get; set; }

        // Navigation
        public virtual PluggyAccountMapping PluggyAccountMapping { get; set; } = null!;
        /// <summary>
        /// Usuario is referenced directly as well as through PluggyAccountMapping, matching the
        /// UsuarioId stored on this row.
        /// </summary>
        public virtual Usuario Usuario { get; set; } = null!;
    }

    /// <summary>
    /// Alert row about connection quota, whose key is an identity column that the database fills on
    /// insert. Conexoes and Teto are plain int counts, and CriadoEm has no default, so the writer
    /// must set it.
    /// </summary>
    [Table("PluggyQuotaAlerta")]
    public class PluggyQuotaAlerta
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int PluggyQuotaAlertaId { get; set; }

        /// <summary>INFO (>=60%), WARNING (>=80%), CRITICAL (>=95%)</summary>
        [MaxLength(10)]
        public string? Nivel { get; set; }

        /// <summary>
        /// Conexoes and Teto are non-nullable ints, so an unset value is 0 rather than missing.
        /// </summary>
        public int Conexoes { get; set; }

        public int Teto { get; set; }

        public DateTime CriadoEm { get; set; }
    }

    /// <summary>
    /// Log row for aggregator activity by a user. PluggyConnectionId is nullable, so actions not
    /// tied to a connection can still be recorded.
    /// </summary>
    public class PluggyUsageLog
    {
        /// <summary>
        /// A long key, because a row is added for every logged action.
        /// </summary>
        public long PluggyUsageLogId { get; set; }

        public short UsuarioId { get; set; }

        /// <summary>CREATE_TOKEN, SYNC_ACCOUNTS, SYNC_TRANSACTIONS, CATEGORY_MANUAL, etc</summary>
        public string? Action { get; set; }

        public string? Detail { get; set; }

        public int? PluggyConnectionId { get; set; }

        public DateTime CreatedAt { get; set; }

        public virtual Usuario Usuario { get; set; } = null!;
        public virtual PluggyConnection? PluggyConnection { get; set; }
    }
    /// <summary>
    /// Guarda o PDF do relatório mensal gerado pelo backend, para evitar regenerar
    /// (LLM + ECharts + InstaPDF sobem em ~10-20s). Mobile/Web puxam pelo Id.
    /// Nomenclatura: Usuario (não Usuario*s* — convenção do projeto é singular).
    /// </summary>
    [Table("RelatorioMensal")]
    public class RelatorioMensal
    {
        /// <summary>
        /// Identity key filled by the database on insert, so it is left at 0 when adding a new
        /// report.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int RelatorioMensalId { get; set; }

        /// <summary>
        /// UsuarioId, Ano and Mes name the month that a report covers.
        /// </summary>
        public short UsuarioId { get; set; }
        public int Ano { get; set; }
        /// <summary>
        /// Mes and Ano are plain ints with no range check here, so a month of 0 or 13 is stored
        /// exactly as given.
        /// </summary>
        public int Mes { get; set; }

        /// <summary>
        /// SQL Server money keeps four decimal places, so a value such as 10.12345 is stored as
        /// 10.1235.
        /// </summary>
        [Column(TypeName = "money")]
        public decimal TotalReceita { get; set; }

        [Column(TypeName = "money")]
        public decimal TotalDespesa { get; set; }

        [Column(TypeName = "money")]
        public decimal TotalCartaoCredito { get; set; }

        /// <summary>
        /// SaldoMes is stored rather than computed from the totals, so it keeps whatever value the
        /// writer put in.
        /// </summary>
        [Column(TypeName = "money")]
        public decimal SaldoMes { get; set; }

        /// <summary>
        /// Variations are doubles, unlike the money totals; dividing by a zero previous value in
        /// double gives infinity or NaN instead of throwing.
        /// </summary>
        public double VariacaoReceitaPct { get; set; }
        public double VariacaoDespesaPct { get; set; }

        /// <summary>
        /// nvarchar(max) lets generated text go past the 4000-character limit of a sized nvarchar
        /// column.
        /// </summary>
        [Column(TypeName = "nvarchar(max)")]
        public string? ResumoExecutivo { get; set; }

        [Column(TypeName = "nvarchar(max)")]
        public string? AlertasInsights { get; set; }

        [Column(TypeName = "nvarchar(max)")]
        public string? DicaFinanceira { get; set; }

        /// <summary>
        /// JSON payloads are stored as text, and nothing in this class checks them, so readers
        /// parse and handle bad content themselves.
        /// </summary>
        [Column(TypeName = "nvarchar(max)")]
        public string? TopCategoriasJson { get; set; }

        [Column(TypeName = "nvarchar(max)")]
        public string? CartoesCreditoJson { get; set; }

        [Column(TypeName = "nvarchar(max)")]
        public string? EvolucaoJson { get; set; }

        /// <summary>
        /// EnviadoPush starts as false, so a new report counts as not yet pushed.
        /// </summary>
        public bool EnviadoPush { get; set; }
        /// <summary>
        /// The default is set in UTC when an object is constructed; when a row is loaded, the
        /// stored value replaces it, so the initializer only matters for new reports.
        /// </summary>
        public DateTime GeradoEm { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// ForeignKey names UsuarioId as the key property for this navigation; the navigation is
        /// nullable and stays null unless it is loaded.
        /// </summary>
        [ForeignKey("UsuarioId")]
        public virtual Usuario? Usuario { get; set; }
    }

    /// <summary>
    /// Log imutável dos lembretes de trial enviados — 1 linha por (usuário, marco). A duplicidade entra na PK
    /// (igual a OutboxOperationIds) — EnviarLembretesTrial faz pré-check + INSERT direto e capta o PK violation
    /// (2627/2601) sem precisar de Dictionary/lock application-level. Marco = salto na trilha D-5/D-0/D+3/D+7
    /// (não no diário D-4..D-1), pois assim cada momento de decisão dispara só uma vez por usuário.
    /// </summary>
    [Table("TrialAvisoLog")]
    [PrimaryKey(nameof(UsuarioId), nameof(Marco))]
    public class TrialAvisoLog
    {
        /// <summary>
        /// Together with Marco, this forms the primary key declared on the class, so a second
        /// insert for the same user and marco fails with a duplicate-key error.
        /// </summary>
        public short UsuarioId { get; set; }

        /// <summary>D-5, D-0, D+3 ou D+7 — ver ScheduledJobsService.EnviarLembretesTrial</summary>
        [MaxLength(10)]
        public string Marco { get; set; } = null!;

        /// <summary>INSTAPUSH (tinha token push principal) ou NENHUM (sem push — visibilidade)</summary>
        [MaxLength(20)]
        public string Canal { get; set; } = "NENHUM";

        /// <summary>
        /// No default, so the sender sets it; if left alone, it holds DateTime.MinValue.
        /// </summary>
        public DateTime EnviadoEm { get; set; }

        /// <summary>
        /// Optional free text, capped at 255 characters by MaxLength.
        /// </summary>
        [MaxLength(255)]
        public string? Detalhe { get; set; }
    }
}
