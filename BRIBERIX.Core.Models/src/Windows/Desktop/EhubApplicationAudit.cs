using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models.Windows.Desktop
{
    /// <summary>
    /// One audited action: who touched which table, and when.
    /// </summary>
    [Table("ehub_application_audit")]
    public class EhubApplicationAudit
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("application_audit_id")]
        public int ApplicationAuditId { get; set; }

        [Column("action_datetime")]
        public DateTime ActionDatetime { get; set; }

        [Required]
        [StringLength(100)]
        [Column("user_name")]
        public string UserName { get; set; } = string.Empty;

        [Required]
        [StringLength(100)]
        [Column("table_name")]
        public string TableName { get; set; } = string.Empty;
    }
}
