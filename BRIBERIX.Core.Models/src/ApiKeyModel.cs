/*
 * Maps one API key row: the key text in an unbounded column, a required active flag, and optional
 * company and site ids that are null when unset.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    [Table("ApiKeys")]
    public class ApiKeyModel
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [Column(TypeName = "nvarchar(max)")]
        public string ApiKey { get; set; } = string.Empty;

        [Required]
        public bool IsActive { get; set; }

        [Column("CompanyId")]
        public int? CompanyId { get; set; }

        [Column("SiteId")]
        public int? SiteId { get; set; }
    }
}
