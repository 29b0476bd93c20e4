/*
 * Profile of a merchant identified by Cnpj, with name, business name, default category and
 * subcategory, category text, Cnae, logo and an occurrence count.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Models;

[Table("MerchantProfile")]
public class MerchantProfile
{
    [Key]
    public int MerchantProfileId { get; set; }

    /// <summary>
    /// Required and capped at 20 characters, which leaves room for punctuation around the digits.
    /// </summary>
    [Required, MaxLength(20)]
    public string Cnpj { get; set; } = null!;

    [Required, MaxLength(200)]
    public string Name { get; set; } = null!;

    [MaxLength(300)]
    public string? BusinessName { get; set; }

    /// <summary>
    /// Both defaults are nullable shorts, so a profile can exist with no default category.
    /// </summary>
    public short? DefaultCategoriaId { get; set; }
    public short? DefaultSubcategoriaId { get; set; }

    [MaxLength(100)]
    public string? MerchantCategory { get; set; }

    [MaxLength(10)]
    public string? Cnae { get; set; }

    [MaxLength(500)]
    public string? LogoUrl { get; set; }

    public int TotalOccurrences { get; set; }
    public short? FirstCategorizedByUserId { get; set; }
    /// <summary>
    /// Both dates take DateTimeHelper.Now when the object is built; nothing in this class refreshes
    /// UpdatedAt on later changes.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTimeHelper.Now;
    public DateTime UpdatedAt { get; set; } = DateTimeHelper.Now;
}
