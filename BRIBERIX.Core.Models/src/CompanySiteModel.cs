/*
 * Maps the dbo.COMPANY_SITE table, pairing a parent company id with a site id in lowercase
 * snake-case columns. Either id may be null, and the row id is generated by the database.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    [Table("COMPANY_SITE", Schema = "dbo")]
    public class CompanySiteModel
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }
        [Column("parent_company_id")]
        public int? ParentCompanyId { get; set; }
        [Column("site_id")]
        public int? SiteId { get; set; }
    }

}
