/*
 * Entity for the TenantRoleDefinitions table, where each row defines one named role for one Entra
 * tenant with a display name, optional description and capabilities text, an active flag and
 * created and modified audit fields. TenantId is a plain string column; no navigation property or
 * foreign key is declared here.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models.Authorization
{
    /// <summary>
    /// Defines application roles specific to each Entra tenant
    /// </summary>
    [Table("TenantRoleDefinitions")]
    public class TenantRoleDefinition
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Required]
        [StringLength(100)]
        [Column("tenant_id")]
        public string TenantId { get; set; } = null!;

        /// <summary>
        /// Limited to 50 characters; nothing in this class checks the value against
        /// ApplicationRoles.
        /// </summary>
        [Required]
        [StringLength(50)]
        [Column("role_name")]
        public string RoleName { get; set; } = null!;

        [Required]
        [StringLength(255)]
        [Column("role_display_name")]
        public string RoleDisplayName { get; set; } = null!;

        [StringLength(1000)]
        [Column("role_description")]
        public string? RoleDescription { get; set; }

        /// <summary>
        /// Free text with no length limit or format set by the model.
        /// </summary>
        [Column("capabilities")]
        public string? Capabilities { get; set; }

        /// <summary>
        /// Defaults to true, so a newly built definition counts as active until switched off.
        /// </summary>
        [Required]
        [Column("is_active")]
        public bool IsActive { get; set; } = true;

        [Required]
        [Column("created_date")]
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        [StringLength(255)]
        [Column("created_by")]
        public string? CreatedBy { get; set; }

        [Column("modified_date")]
        public DateTime? ModifiedDate { get; set; }

        [StringLength(255)]
        [Column("modified_by")]
        public string? ModifiedBy { get; set; }
    }
}
