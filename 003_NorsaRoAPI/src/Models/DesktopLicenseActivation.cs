/*
 * Entity for the DesktopLicenseActivation table: one device's activation under a desktop license,
 * tied by DesktopLicenseId to the License navigation, with device details and activation,
 * last-seen and deactivation times.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Models
{
    [Table("DesktopLicenseActivation")]
    public class DesktopLicenseActivation
    {
        [Key]
        public int ActivationId { get; set; }

        public int DesktopLicenseId { get; set; }

        [MaxLength(100)]
        public string? DeviceLabel { get; set; }

        [MaxLength(64)]
        public string DeviceHash { get; set; } = "";

        [MaxLength(40)]
        public string? Os { get; set; }

        [MaxLength(40)]
        public string? AppVersion { get; set; }

        public DateTime ActivatedAt { get; set; }

        public DateTime? LastSeenAt { get; set; }

        public DateTime? DeactivatedAt { get; set; }

        [ForeignKey("DesktopLicenseId")]
        public virtual DesktopLicense? License { get; set; }
    }
}
