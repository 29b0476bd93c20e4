using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorsaRo.API.Models;

/// <summary>
/// Licenca perpetua do app desktop Windows. Nunca expira —
/// <see cref="UpdatesUntil"/> so controla ate quando a licenca pode ser atualizada pra
/// versoes MAIORES (igual software vitalicio classico). Uma licenca cobre uma
/// versao major e suas menores/patches — upgrade pra nova major exige repurchase. A licenca
/// em si (LicenseKey) e sempre gerada na maquina, via desktop-license/remote/Activate.
/// </summary>
[Table("DesktopLicense")]
public class DesktopLicense
{
    /// <summary>
    /// Perpetual license; RevokedAt is the only way it stops being valid.
    /// </summary>
    [Key]
    public int DesktopLicenseId { get; set; }

    /// <summary>
    /// 64 characters; the key is generated on the machine and stored here.
    /// </summary>
    [MaxLength(64)]
    public string LicenseKey { get; set; } = "";

    [MaxLength(150)]
    public string OwnerName { get; set; }

    /// <summary>
    /// Owner email is required and defaults to empty until the purchase sets it.
    /// </summary>
    [MaxLength(254)]
    public string OwnerEmail { get; set; } = "";

    /// <summary>Data em que a licenca foi adquirida — inicio do compromisso de updates.</summary>
    public DateTime PurchaseDate { get; set; }

    /// <summary>Ate esta data a licenca inclui updates de versao (compromisso comercial —
    /// 1 ano a partir de PurchaseDate por padrao). Depois disso, o app continua funcionando
    /// para sempre na versao que tinha na compra. Nao expira a licenca em si.</summary>
    public DateTime UpdatesUntil { get; set; }

    /// <summary>Dispositivos (maquinas) distintos que podem ativar a mesma licenca. Cada um
    /// ocupa 1 slot de <see cref="Activations"/>; trocar de PC libera o slot do PC antigo
    /// pra reutilizacao. Default 2.</summary>
    public short MaxDevices { get; set; } = 2;

    /// <summary>Major de versao (parte antes do 1º ponto de AppVersao) que a licenca cobre.
    /// Default 1.</summary>
    public short Major { get; set; } = 1;

    /// <summary>
    /// Null until the license is linked to a user account.
    /// </summary>
    public short? UsuarioId { get; set; }

    /// <summary>
    /// Provider plus ProviderOrderId identify the originating order.
    /// </summary>
    [MaxLength(20)]
    public string Provider { get; set; }

    [MaxLength(100)]
    public string ProviderOrderId { get; set; }

    /// <summary>
    /// Revocation date and reason are set together; null means active.
    /// </summary>
    public DateTime? RevokedAt { get; set; }

    [MaxLength(200)]
    public string RevokedReason { get; set; }

    /// <summary>
    /// CreatedAt is a DateTime while UpdatedAt is epoch ms, as in the synced models.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public long UpdatedAt { get; set; }

    /// <summary>
    /// Count of active rows is compared to MaxDevices to decide if a new machine fits.
    /// </summary>
    public virtual ICollection<DesktopLicenseActivation> Activations { get; set; } = new List<DesktopLicenseActivation>();
}
