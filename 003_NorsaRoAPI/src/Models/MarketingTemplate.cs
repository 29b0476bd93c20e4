/*
 * Reusable email template with a name, type code, subject, body and optional action button text
 * and link.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Models;

[Table("MarketingTemplate")]
public class MarketingTemplate
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Required]
    [MaxLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>0 = custom, 1 = Newsletter, 2 = Comunicado</summary>
    public int TemplateType { get; set; }

    [Required]
    [MaxLength(200)]
    public string Subject { get; set; } = string.Empty;

    /// <summary>
    /// Required but without MaxLength, so the body has no length cap.
    /// </summary>
    [Required]
    public string BodyContent { get; set; } = string.Empty;

    [MaxLength(50)]
    public string? ActionText { get; set; }

    [MaxLength(255)]
    public string? ActionUrl { get; set; }

    /// <summary>
    /// True on a new instance, so templates start active unless set otherwise.
    /// </summary>
    public bool Active { get; set; } = true;

    /// <summary>
    /// Taken from DateTimeHelper.Now at construction.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTimeHelper.Now;
}
