/*
 * Records one marketing send to a segment over the channel in Channel, with separate recipient
 * counts and notification id fields for email and push.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Models;

[Table("MarketingCampaign")]
public class MarketingCampaign
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Required]
    [MaxLength(40)]
    public string SegmentKey { get; set; } = string.Empty;

    [Required]
    [MaxLength(120)]
    public string SegmentLabel { get; set; } = string.Empty;

    /// <summary>"email", "push" ou "both"</summary>
    [Required]
    [MaxLength(10)]
    public string Channel { get; set; } = "email";

    /// <summary>
    /// RecipientCount and PushRecipientCount are kept separately, so a "both" campaign can hold a
    /// different count per channel.
    /// </summary>
    public int RecipientCount { get; set; }

    public int PushRecipientCount { get; set; }

    [MaxLength(200)]
    public string? EmailSubject { get; set; }

    [MaxLength(120)]
    public string? PushTitle { get; set; }

    [MaxLength(64)]
    public string? PushNotificationId { get; set; }

    /// <summary>
    /// No MaxLength, unlike the 64-character PushNotificationId, so this column is not
    /// length-capped.
    /// </summary>
    public string? EmailNotificationIds { get; set; }

    public short? SentByUsuarioId { get; set; }

    /// <summary>
    /// Set from DateTimeHelper.Now when the object is built, not when it is saved.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTimeHelper.Now;
}
