/*
 * Entity for the EntraTenantConfigurations table, holding one Entra ID app registration per row:
 * tenant, client credentials, callback path and flags for active, default and multi-tenant use,
 * plus created and modified audit fields. GetAuthorityUrl turns the row into the sign-in authority
 * used for that tenant.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models.Authorization
{
    /// <summary>
    /// Represents Entra ID tenant configuration for multi-tenant support
    /// </summary>
    [Table("EntraTenantConfigurations")]
    public class EntraTenantConfiguration
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Required]
        [StringLength(100)]
        [Column("tenant_id")]
        public string TenantId { get; set; } = null!;

        [Required]
        [StringLength(255)]
        [Column("tenant_name")]
        public string TenantName { get; set; } = null!;

        [Required]
        [StringLength(100)]
        [Column("client_id")]
        public string ClientId { get; set; } = null!;

        [Required]
        [StringLength(500)]
        [Column("client_secret")]
        public string ClientSecret { get; set; } = null!;

        /// <summary>
        /// Defaults to /signin-oidc when the object is built; a stored value replaces it on load.
        /// </summary>
        [Required]
        [StringLength(500)]
        [Column("callback_path")]
        public string CallbackPath { get; set; } = "/signin-oidc";

        [Required]
        [Column("is_active")]
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// The model adds no constraint limiting IsDefault to one row; choosing among rows is left
        /// to callers.
        /// </summary>
        [Required]
        [Column("is_default")]
        public bool IsDefault { get; set; } = false;

        [Required]
        [Column("allow_multi_tenant")]
        public bool AllowMultiTenant { get; set; } = false;

        [StringLength(1000)]
        [Column("description")]
        public string? Description { get; set; }

        /// <summary>
        /// Takes UTC time at construction, while ModifiedDate stays null until something sets it.
        /// </summary>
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

        /// <summary>
        /// Gets the authority URL for this tenant
        /// </summary>
        public string GetAuthorityUrl()
        {
            // When AllowMultiTenant is true the TenantId is ignored and the shared common endpoint
            // is returned; otherwise the tenant id goes into the path, so TenantId "abc" yields
            // the login host's /abc/v2.0 authority.
            return AllowMultiTenant 
                ? "https://login.microsoftonline.com/common/v2.0"
                : $"https://login.microsoftonline.com/{TenantId}/v2.0";
        }
    }
}
