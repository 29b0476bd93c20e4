/*
 * Defines entity classes for Turma and its student, file, professional and comment rows, for
 * Usuario with its profile, credentials, preferences and terms acceptance, and for the consent,
 * log, notification, trial, sale, installment and webhook records tied to them. Types link through
 * repeated id properties plus navigation properties. Reference navigations start null behind
 * null!, while collection navigations start as empty lists. Apart from Usuario.HasPassword and
 * UsuarioTrial.IsAtivoEm, every member only stores a value.
 */
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models;

// ==========================================
// CLASSES - ENTITIES (set NorsaRo)
// ==========================================

public class Turma
{
    public Turma() { }
    public short CursoId { get; set; }
    /// <summary>
    /// TurmaId sits beside CursoId, and TurmaAluno, TurmaArquivo and TurmaProfissional each repeat
    /// both properties rather than TurmaId alone.
    /// </summary>
    public short TurmaId { get; set; }
    public DateTime TurmaDataInicio { get; set; }
    public short TurmaQtdAlunos { get; set; }
    public bool TurmaStatus { get; set; }
    public DateTime TurmaDataFim { get; set; }
    public DateTime TurmaDataCriacao { get; set; }
    /// <summary>
    /// The = null! initializer only silences the nullable warning; the string is still null until
    /// something assigns it.
    /// </summary>
    public string TurmaUsuarioCriacao { get; set; } = null!;
    /// <summary>
    /// Valor total do curso para esta turma.
    /// </summary>
    public decimal? TurmaValorCurso { get; set; }

    /// <summary>
    /// Reference navigations like this one are null at construction despite null!, until assigned;
    /// virtual lets a derived type override the getter.
    /// </summary>
    public virtual Curso Curso { get; set; } = null!;
    /// <summary>
    /// Collection navigations start as empty List instances, so callers can Add to them or
    /// enumerate them on a new Turma without a null check.
    /// </summary>
    public virtual ICollection<Aula> Aulas { get; set; } = new List<Aula>();
    public virtual ICollection<TurmaAluno> TurmaAlunos { get; set; } = new List<TurmaAluno>();
    public virtual ICollection<TurmaArquivo> TurmaArquivos { get; set; } = new List<TurmaArquivo>();
    public virtual ICollection<TurmaProfissional> TurmaProfissionals { get; set; } = new List<TurmaProfissional>();
    /// <summary>
    /// Turma holds a collection of Venda1, and Venda1.Turmas holds a collection of Turma, so one
    /// sale can list several Turma rows and one Turma several sales.
    /// </summary>
    public virtual ICollection<Venda1> Venda { get; set; } = new List<Venda1>();
}

public class TurmaAluno
{
    public TurmaAluno() { }
    public short             CursoId { get; set; }
    public short             TurmaId { get; set; }
    public short             AlunoId { get; set; }
    public bool              TurmaAlunoStatus { get; set; }
    public DateTime          TurmaAlunoDataCriacao { get; set; }
    public string            TurmaAlunoUsuarioCriacao { get; set; } = null!;
    public short?            TurmaAlunoPorcentagem { get; set; }

    public virtual Aluno                         Aluno                  { get; set; } = null!;
    public virtual ICollection<AulaAluno>        Aulaalunos             { get; set; } = new List<AulaAluno>();
    public virtual Turma                         Turma                  { get; set; } = null!;
    public virtual ICollection<TurmaAlunoComentario> TurmaAlunoComentarios { get; set; } = new List<TurmaAlunoComentario>();
}

public class TurmaAlunoComentario
{
    public TurmaAlunoComentario() { }
    public short CursoId { get; set; }
    public short TurmaId { get; set; }
    public short AlunoId { get; set; }
    /// <summary>
    /// The comment row repeats the CursoId, TurmaId and AlunoId properties that TurmaAluno declares
    /// and adds its own short id beside them.
    /// </summary>
    public short TurmaAlunoComentarioId { get; set; }
    public string? TurmaAlunoComentarioDes { get; set; }
    public DateTime TurmaAlunoComDataCriacao { get; set; }
    public string TurmaAlunoComUsuarioCriacao { get; set; } = null!;

    public virtual TurmaAluno TurmaAluno { get; set; } = null!;
}

public class TurmaArquivo
{
    public TurmaArquivo() { }
    public short    CursoId { get; set; }
    public short    TurmaId { get; set; }
    public short    ArquivoId { get; set; }
    public DateTime TurmaArquivoDatacriacao { get; set; }
    public string   TurmaArquivoUsuarioCriacao { get; set; } = null!;
    public bool     TurmaArquivoStatus { get; set; }
    public string?  TurmaArquivoTitulo { get; set; }
    public string?  TurmaArquivoComentario { get; set; }

    public virtual CursoArquivo CursoArquivo { get; set; } = null!;
    public virtual Turma Turma { get; set; } = null!;
}

public class TurmaProfissional
{
    public TurmaProfissional() { }
    public short           TurmaId                { get; set; }
    public short           CursoId                { get; set; }
    public short           ProfissionalId         { get; set; }
    public DateTime        TurmaProfissionalData  { get; set; }

    public virtual ICollection<AulaProfissional>   AulaProfissionals    { get; set; } = new List<AulaProfissional>();
    public virtual CursoProfissional               CursoProfissional    { get; set; } = null!;
    public virtual ICollection<PagamentoProfissional> PagamentoProfissionals { get; set; } = new List<PagamentoProfissional>();
    public virtual Turma Turma { get; set; } = null!;
}

public class UserCustomization
{
    public UserCustomization() { }
    /// <summary>
    /// Held as a string, so matching two ids compares their text, including letter case and hyphen
    /// layout, not Guid values.
    /// </summary>
    public string? UserCustomizationsId { get; set; }  // Guid como string
    public string? UserCustomizationsKey { get; set; }
    public string? UserCustomizationsValue { get; set; }
}

public class Usuario
{
    public Usuario() { }
    // ── Identidade ──────────────────────────────────────────────────────────
    public short     UsuarioId { get; set; }
    public string?   UsuarioGamGuid { get; set; }
    public string?   UsuarioCpf { get; set; }
    /// <summary>
    /// System.Text.Json's JsonIgnore drops this property both when serializing and when
    /// deserializing a Usuario. The same attribute marks the verification token, password hash,
    /// reset token, two-factor secret and PIN below.
    /// </summary>
    [JsonIgnore]
    public string?   UsuarioCpfHash { get; set; }
    /// <summary>
    /// Name and surname are non-nullable but start null behind null!, unlike the nullable contact
    /// fields below.
    /// </summary>
    public string    UsuarioNome { get; set; } = null!;
    public string    UsuarioSobrenome { get; set; } = null!;
    public DateTime  UsuarioDataNascimento { get; set; }
    public byte[]?   UsuarioFoto { get; set; }
    public string?   UsuarioFotoGxi { get; set; }
    // ── Perfil ──────────────────────────────────────────────────────────────
    public string?   UsuarioGenero { get; set; }
    public string?   UsuarioEmail { get; set; }
    public string?   UsuarioTelefone { get; set; }
    public string?   UsuarioCelular { get; set; }
    // ── Status / role ───────────────────────────────────────────────────────
    public bool      UsuarioStatus { get; set; }
    /// <summary>
    /// Role defaults to "User" on construction, and the property accepts any string.
    /// </summary>
    public string    UsuarioRole { get; set; } = "User";  // "Admin" | "User"
    public DateTime? UsuarioDataCriacao { get; set; }
    public bool?     UsuarioFlagCadastro { get; set; }
    public bool?     UsuarioPrimeiroAcesso { get; set; }
    /// <summary>
    /// Declared bool? yet initialized to false, so a new Usuario reads false; it is null only if
    /// something assigns null.
    /// </summary>
    public bool? OnboardingCompleted { get; set; } = false;
    public DateTime? UsuarioOnboardingDispensadoEm { get; set; }

    // ── E-mail / verificação ────────────────────────────────────────────────
    public bool      EmailVerificado { get; set; }
    [JsonIgnore]
    public string?   EmailVerificationToken { get; set; }
    /// <summary>
    /// This expiry has no JsonIgnore, so it is serialized even though the token it belongs to is
    /// not.
    /// </summary>
    public DateTime? EmailVerificationTokenExpiry { get; set; }

    // ── Auth / senha ────────────────────────────────────────────────────────
    [JsonIgnore]
    public string?   SenhaHash { get; set; }
    /// <summary>
    /// NotMapped means no column backs this property; it is computed from SenhaHash and is true
    /// only when the hash is neither null nor empty. It has no JsonIgnore, so serialized output
    /// shows whether a hash exists while the hash itself is omitted.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool HasPassword => !string.IsNullOrEmpty(SenhaHash);
    [JsonIgnore]
    public string?   PasswordResetToken { get; set; }
    public DateTime? PasswordResetTokenExpiry { get; set; }
    public int       PasswordResetAttempts { get; set; }

    // ── 2FA / Apple ─────────────────────────────────────────────────────────
    public bool      TwoFactorEnabled { get; set; }
    [JsonIgnore]
    public string?   TwoFactorSecret { get; set; }
    public string?   AppleSub { get; set; }    // sub do ID token Apple

    // ── Validação adicional (PIN) ────────────────────────────────────────────
    [JsonIgnore]
    public string?   ValidationPin { get; set; }
    public DateTime? ValidationPinExpiry { get; set; }

    // ── Acquisition / onboarding ────────────────────────────────────────────
    public string?   RegistrationSource { get; set; }
    public string?   ReferralSource { get; set; }
    public string?   AppVersion { get; set; }
    public string?   Platform { get; set; }
    public DateTime? LastAppLogin { get; set; }

    // ── Sync offline ────────────────────────────────────────────────────────
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public string? DriverPreferences { get; set; }

    public string? DashboardPreferences { get; set; }

    // Configurações Pluggy
    public bool PluggyAutoCategorizeTx { get; set; } = false;
    /// <summary>
    /// Unlike the categorize flag above it, this flag defaults to true on construction.
    /// </summary>
    public bool PluggyAutoCreateAccounts { get; set; } = true;
    public int? MaxPluggyBancos { get; set; }
    // ── Termos & Condições / Política de Privacidade ───────────────────────
    public string?   TermosVersaoAceita { get; set; }       // versão dos Termos aceita
    public DateTime? TermosAceitoEm { get; set; }            // quando
    /// <summary>
    /// The acceptance details (IP, user agent, platform, app and OS version, device model) are
    /// separate nullable strings, so each may be missing on its own, apart from TermosAceitoEm.
    /// </summary>
    public string?   TermosAceitoIp { get; set; }
    public string?   TermosAceitoUserAgent { get; set; }     // header User-Agent recebido
    public string?   TermosAceitoPlataforma { get; set; }
    public string?   TermosAceitoAppVersao { get; set; }
    public string?   TermosAceitoDeviceModelo { get; set; }
    public string?   TermosAceitoOsVersao { get; set; }

    // ── Navegação ───────────────────────────────────────────────────────────
    public virtual Aluno? Aluno { get; set; }
    public virtual Profissional? Profissional { get; set; }
    /// <summary>
    /// Every collection navigation below starts as an empty List, so a new Usuario enumerates them
    /// as empty, not null.
    /// </summary>
    public virtual ICollection<Aviso> Avisos { get; set; } = new List<Aviso>();
    public virtual ICollection<BillUsuario> BillUsuarios { get; set; } = new List<BillUsuario>();
    public virtual ICollection<Categoria> Categoria { get; set; } = new List<Categoria>();
    public virtual ICollection<CategoriaIndex> CategoriaIndices { get; set; } = new List<CategoriaIndex>();
    public virtual ICollection<Conta> Conta { get; set; } = new List<Conta>();
    public virtual ICollection<DeviceUsuario> DeviceUsuarios { get; set; } = new List<DeviceUsuario>();
    public virtual ICollection<Filtro> Filtros { get; set; } = new List<Filtro>();
    public virtual ICollection<MovDuplicada> MovDuplicada { get; set; } = new List<MovDuplicada>();
    public virtual ICollection<Movimentacao> Movimentacaos { get; set; } = new List<Movimentacao>();
    public virtual ICollection<NotificacaoLog> NotificacaoLogs { get; set; } = new List<NotificacaoLog>();
    public virtual ICollection<Planejamento> Planejamentos { get; set; } = new List<Planejamento>();
    public virtual ICollection<ProdutoUsuario> ProdutoUsuarios { get; set; } = new List<ProdutoUsuario>();
    public virtual ICollection<Propriedade> Propriedades { get; set; } = new List<Propriedade>();
    public virtual ICollection<ServicoUsuario> ServicoUsuarios { get; set; } = new List<ServicoUsuario>();
    public virtual ICollection<UsuarioLog> UsuarioLogs { get; set; } = new List<UsuarioLog>();
    public virtual ICollection<UsuarioNotificacao> Usuarionotificacaos { get; set; } = new List<UsuarioNotificacao>();
    public virtual ICollection<Venda1> Venda1s { get; set; } = new List<Venda1>();
    public virtual ICollection<UsuarioExclusaoLog> UsuarioExclusaoLogs { get; set; } = new List<UsuarioExclusaoLog>();
    public virtual ICollection<NovidadeVisualizacao> NovidadeVisualizacoes { get; set; } = new List<NovidadeVisualizacao>();
    public virtual ICollection<PluggyConnection> PluggyConnections { get; set; } = new List<PluggyConnection>();
    public virtual ICollection<AppSessionLog> AppSessionLogs { get; set; } = new List<AppSessionLog>();
}

/// <summary>
/// Registro de aceite de consentimento: uma linha por aceite (usuário, tipo, versão).
/// </summary>
public class UsuarioConsentimento
{
    public int ConsentimentoId { get; set; }
    public short UsuarioId { get; set; }
    /// <summary>
    /// Tipo and Versao are non-nullable yet start null behind null!, so both must be assigned
    /// before the row holds real values.
    /// </summary>
    public string Tipo { get; set; } = null!;
    public string Versao { get; set; } = null!;
    /// <summary>
    /// AceitoEm takes DateTime.UtcNow when the object is constructed, not when it is saved, so a
    /// record built early and stored later keeps the earlier time unless it is overwritten.
    /// </summary>
    public DateTime AceitoEm { get; set; } = DateTime.UtcNow;
    public string? IP { get; set; }
    public string? UserAgent { get; set; }
    public string? Contexto { get; set; }
}

public class UsuarioExclusaoLog
{
    public int            ExclusaoLogId       { get; set; }
    public short          UsuarioId           { get; set; }
    public string?        ExclusaoMotivo      { get; set; }
    public string?        ExclusaoDescricao   { get; set; }

    /// <summary>
    /// ExclusaoData has no initializer and reads DateTime.MinValue until set, unlike the UtcNow
    /// default in UsuarioConsentimento.
    /// </summary>
    public DateTime       ExclusaoData        { get; set; }

    public virtual Usuario   Usuario        { get; set; } = null!;
}

public class UsuarioLog
{
    public UsuarioLog() { }
    public short UsuarioId { get; set; }
    public int UsuarioLogId { get; set; }
    public DateTime UsuarioLogData { get; set; }
    public string UsuarioLogChave { get; set; } = null!;
    public string? UsuarioLogValor { get; set; }
    /// <summary>
    /// UsuarioLogValorNum is a non-nullable int, so a row that carries only a text value still
    /// stores 0 here.
    /// </summary>
    public int UsuarioLogValorNum { get; set; }
    public DateTime UsuarioLogDataHora { get; set; }
    public virtual Usuario Usuario { get; set; } = null!;
}

public class UsuarioNotificacao
{
    public UsuarioNotificacao() { }
    public short UsuarioId { get; set; }
    public string NotificacaoId { get; set; } = null!;
    public DateTime UsuarionotificacaoData { get; set; }
    public virtual Notificacao Notificacao { get; set; } = null!;
    public virtual Usuario Usuario { get; set; } = null!;
}

/// <summary>
/// Período de trial do usuário. Ativo enquanto não expirado e antes de TrialEndsAt.
/// </summary>
[System.ComponentModel.DataAnnotations.Schema.Table("UsuarioTrial")]
public class UsuarioTrial
{
    /// <summary>
    /// [Key] makes UsuarioId the primary key, so a user has at most one UsuarioTrial row; [Table]
    /// maps the class to the UsuarioTrial table.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Key]
    public short UsuarioId { get; set; }
    public DateTime TrialStartedAt { get; set; }
    /// <summary>
    /// IsAtivoEm compares TrialEndsAt directly with the caller's time and converts nothing, so both
    /// values must use the same clock basis, as the parameter name utcNow indicates.
    /// </summary>
    public DateTime TrialEndsAt { get; set; }
    public bool OpenFinanceGranted { get; set; }
    public DateTime? ExpiredAt { get; set; }
    /// <summary>
    /// IsAtivoEm never reads ConvertedAt, so a converted trial still counts as active until
    /// TrialEndsAt passes or ExpiredAt is set.
    /// </summary>
    public DateTime? ConvertedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// MaxLength(20) limits TrialSource to 20 characters under validation; the default "SIGNUP" has
    /// 6.
    /// </summary>
    [System.ComponentModel.DataAnnotations.MaxLength(20)]
    public string TrialSource { get; set; } = "SIGNUP";

    /// <summary>
    /// Returns true only when ExpiredAt is null and TrialEndsAt is strictly later than utcNow. With
    /// TrialEndsAt equal to utcNow the result is false; with TrialEndsAt one hour ahead it is true.
    /// If ExpiredAt holds any value, the result is false whatever TrialEndsAt is.
    /// </summary>
    public bool IsAtivoEm(DateTime utcNow)
        => ExpiredAt == null && TrialEndsAt > utcNow;
}

public class Venda1
{
    public Venda1() { }
    public short VendaId { get; set; }
    public short UsuarioId { get; set; }
    public string? VendaFormaPagamento { get; set; }
    public DateTime VendaDataCriacao { get; set; }
    public short VendaDesconto { get; set; }
    public decimal VendaValorTotal { get; set; }
    public decimal VendaValorFinal { get; set; }
    public short? VendaParcela { get; set; }
    public bool VendaStatus { get; set; }
    public DateTime VendaDataAtualizacao { get; set; }

    public virtual Usuario Usuario { get; set; } = null!;
    public virtual ICollection<VendaParcela> VendaParcelas { get; set; } = new List<VendaParcela>();
    /// <summary>
    /// This is the other side of Turma.Venda; each side holds a collection of the other.
    /// </summary>
    public virtual ICollection<Turma> Turmas { get; set; } = new List<Turma>();
}

public class VendaParcela
{
    public VendaParcela() { }
    public short VendaId { get; set; }
    /// <summary>
    /// Each installment carries VendaId beside its own ParcelaId and navigates back to one Venda1
    /// through the Venda property.
    /// </summary>
    public short ParcelaId { get; set; }
    public DateTime ParcelaData { get; set; }
    public decimal ParcelaValor { get; set; }
    public bool ParcelaStatus { get; set; }

    public virtual Venda1 Venda { get; set; } = null!;
}

/// <summary>
/// Registro de webhooks externos para auditoria, deduplicação e reprocessamento.
/// </summary>
public class WebhookRecebido
{
    public int WebhookId { get; set; }
    public string Provider { get; set; } = null!;
    public string EventoId { get; set; } = null!;
    public string Tipo { get; set; } = null!;
    public string? Action { get; set; }
    public string? ResourceId { get; set; }
    public string PayloadHash { get; set; } = null!;
    /// <summary>
    /// Status starts as "PENDING" and RecebidoEm as DateTime.UtcNow at construction; ProcessadoEm
    /// and ErroMsg stay null until set.
    /// </summary>
    public string Status { get; set; } = "PENDING";
    public DateTime RecebidoEm { get; set; } = DateTime.UtcNow;
    public string? PayloadSnippet { get; set; }
    public DateTime? ProcessadoEm { get; set; }
    public string? ErroMsg { get; set; }
    /// <summary>
    /// Tentativas is a byte, so it holds 0 to 255, and incrementing past 255 wraps to 0 outside a
    /// checked context.
    /// </summary>
    public byte Tentativas { get; set; }
}

public class WebhookTeste
{
    public WebhookTeste() { }
    public short WebhookTesteId { get; set; }
    public string? WebhookTesteRetorno { get; set; }
    public string? WebhookTesteCharacter { get; set; }
}
