/*
 * Holds the MaxAgents and MaxJobsPerAgent limits for one company and site pair, both defaulting to
 * five. Both ids are required foreign keys behind the Company and Site navigation properties.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models;

    [Table("CompanySiteAgentJobConfig")]
    public class CompanySiteAgentJobConfig
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Required]
        public int CompanyId { get; set; }

        [Required]
        public int SiteId { get; set; }

        [ForeignKey("CompanyId")]
        public virtual CompanyModel? Company { get; set; }

        [ForeignKey("SiteId")]
        public virtual SiteModel? Site { get; set; }

        public int MaxAgents { get; set; } = 5;
        public int MaxJobsPerAgent { get; set; } = 5;
    }
