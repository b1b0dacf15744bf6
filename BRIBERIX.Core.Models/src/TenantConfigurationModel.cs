/*
 * Entity mapping for key/value settings rows. Each row can be scoped to a company and a site
 * through nullable foreign keys, and it carries audit fields and an active flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models;

[Table("TenantConfiguration")]
public class TenantConfigurationModel
{
    [Key]
    public int Id { get; set; }

    [Display(Name = "Company")]
    public int? Company { get; set; }

    [Display(Name = "Site")]
    public int? Site { get; set; }

    /// <summary>
    /// Required rejects empty strings by default, so the empty-string initial value fails
    /// validation until a real key is assigned; the same holds for Value.
    /// </summary>
    [Required]
    [Display(Name = "Configuration Key")]
    public string Key { get; set; } = string.Empty;

    [Required]
    [Display(Name = "Configuration Value (JSON)")]
    public string Value { get; set; } = string.Empty;

    [StringLength(100)]
    [Display(Name = "User")]
    public string? User { get; set; }

    /// <summary>
    /// Defaults to the UTC time when the object is constructed, not when the row is inserted.
    /// </summary>
    [Display(Name = "Created Date")]
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    [Display(Name = "Modified Date")]
    public DateTime? ModifiedDate { get; set; }

    [Display(Name = "Is Active")]
    public bool IsActive { get; set; } = true;

    // Navigation Properties
    [ForeignKey("Company")]
    public virtual CompanyModel? CompanyNavigation { get; set; }

    [ForeignKey("Site")]
    public virtual SiteModel? SiteNavigation { get; set; }
}
