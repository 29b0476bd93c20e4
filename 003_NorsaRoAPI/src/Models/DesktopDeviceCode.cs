using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorsaRo.API.Models;

/// <summary>
/// Registro temporario de um pedido de ativacao do PWA desktop (fluxo OAuth device_code
/// reaproveitado pra ativacao direta de licenca). O app desktop chama POST /ativar/requerer
/// gerando um par device_code (visivel so pra ele) + user_code (mostrado na tela). O
/// usuario entra no PWA na rota /ativar?code=XXX, confirma o user_code e aprova; o polling
/// do app desktop ve status APROVADO + LicenseKey e finaliza a ativacao.
/// </summary>
[Table("DesktopDeviceCode")]
public class DesktopDeviceCode
{
    /// <summary>
    /// Fixed string values stored in Proposito, Status and the scope CSV fields; changing them
    /// breaks rows already stored.
    /// </summary>
    public const string PropositoLicenca = "LICENCA";
    public const string PropositoVinculo = "VINCULO";
    public const string PropositoExport = "EXPORT";
    public const string StatusPendente = "PENDING";
    public const string StatusAprovado = "APPROVED";
    public const string StatusNegado = "DENIED";
    public const string StatusConsumido = "CONSUMED";
    public const string EscopoVinculo = "vinculo";
    public const string EscopoDados = "dados";

    /// <summary>
    /// Internal key; the device code itself is never stored, only its hash.
    /// </summary>
    [Key]
    public int DeviceCodeId { get; set; }

    /// <summary>Qual fluxo o PWA /ativar deve seguir depois de aprovado. Default = LICENCA.
    /// VINCULO: PWA chama /oauth/authorize com os escopos de <see cref="EscoposPedidos"/>;
    /// usuariosede.json vira "connected" e os endpoints de dados passam a aceitar o JWT.</summary>
    [MaxLength(20)]
    public string Proposito { get; set; } = PropositoLicenca;

    /// <summary>
    /// 64 characters fits a SHA-256 hex digest, the same length as ExportTokenHash.
    /// </summary>
    [MaxLength(64)]
    public string DeviceCodeHash { get; set; } = "";

    /// <summary>
    /// Short code the user types or confirms in the PWA; shown on the desktop screen.
    /// </summary>
    [MaxLength(16)]
    public string UserCode { get; set; } = "";

    /// <summary>
    /// Every request starts as PENDING; it moves to APPROVED or DENIED, then to CONSUMED.
    /// </summary>
    [MaxLength(20)]
    public string Status { get; set; } = StatusPendente;

    /// <summary>Machine seed do app desktop — usado na ativacao de licencas
    /// pra gerar/validar o LicenseKey da maquina certa.</summary>
    [MaxLength(64)]
    public string MachineSeed { get; set; }

    /// <summary>BuildDate do app desktop que pediu a ativacao. Igual ao
    /// DateGeradaBuildStr do desktop, usado na geracao do LicenseKey.</summary>
    public DateTime? BuildDate { get; set; }

    // --- Preenchido na aprovacao (usuario confirmou no PWA) ---

    public int? DesktopLicenseId { get; set; }

    /// <summary>
    /// Purchase details copied at approval so the license can be tied to the order.
    /// </summary>
    [MaxLength(120)]
    public string ProviderRef { get; set; }

    [MaxLength(254)]
    public string CompradorEmail { get; set; }

    [MaxLength(150)]
    public string CompradorNome { get; set; }

    [MaxLength(60)]
    public string Dispositivo { get; set; }

    /// <summary>Estavel em QUALQUER build/plataforma — chave do vinculo (dispositivo).</summary>
    public Guid? InstalacaoPerfilId { get; set; }

    /// <summary>"Windows" | "Android" — de onde o app pediu o vinculo.</summary>
    [MaxLength(40)]
    public string SistemaOperacional { get; set; }

    [MaxLength(20)]
    public string AppVersao { get; set; }

    /// <summary>
    /// Set together with AprovadoEm when the user approves in the PWA.
    /// </summary>
    public short? AprovadoPorUsuarioId { get; set; }
    public DateTime? AprovadoEm { get; set; }

    /// <summary>Escopos que o app pediu (CSV, ex: "vinculo,dados"). O PWA pode pedir mais
    /// depois pelo fluxo de escopos (docs/mobile-oauth-escopos.md).</summary>
    [MaxLength(60)]
    public string EscoposPedidos { get; set; }

    /// <summary>Escopos efetivamente concedidos na aprovacao (CSV). Vazio = acesso amplo
    /// (comportamento legado). Ver docs/mobile-oauth-escopos.md.</summary>
    [MaxLength(60)]
    public string EscoposConcedidos { get; set; }

    // --- Entrega "dados": export vai via URL assinada pelo MinIO, nao pelo JWT ---

    /// <summary>SHA-256 hex do token da URL de export. NULL ate o dono do export
    /// pedir a URL assinada (POST vinculos/export-url/{code}).</summary>
    [MaxLength(64)]
    public string ExportTokenHash { get; set; }

    /// <summary>
    /// Export token is valid only until this time.
    /// </summary>
    public DateTime? ExportTokenExpiraEm { get; set; }

    /// <summary>Vinculo desktop_usuariosede criado na aprovacao de VINCULO (ou no primeiro
    /// export de EXPORT). Liga o DeviceCode ao registro que desaparece no DELETE.</summary>
    public int? VinculoId { get; set; }

    /// <summary>
    /// CreatedAt and ExpiresAt bound the request; LastPolledAt records the desktop polls.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? LastPolledAt { get; set; }
    /// <summary>
    /// Set when the request reaches CONSUMED so it cannot be used again.
    /// </summary>
    public DateTime? ConsumedAt { get; set; }

    [ForeignKey("DesktopLicenseId")]
    public virtual DesktopLicense License { get; set; }

    /// <summary>
    /// Strictly after: a request is still valid at exactly ExpiresAt; pass UTC to match how the
    /// times are stored.
    /// </summary>
    public bool Expirado(DateTime agoraUtc) => agoraUtc > ExpiresAt;
}
