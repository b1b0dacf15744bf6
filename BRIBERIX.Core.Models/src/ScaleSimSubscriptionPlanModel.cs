using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// Model for ScaleSim subscription plans/tiers
    /// </summary>
    [Table("ScaleSim_SubscriptionPlans", Schema = "dbo")]
    public class ScaleSimSubscriptionPlanModel
    {
        /// <summary>
        /// Primary key - Unique identifier for the subscription plan
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }

        /// <summary>
        /// Plan name (Basic, Professional, Enterprise, etc.)
        /// </summary>
        [Column("planName")]
        [StringLength(100)]
        public string? PlanName { get; set; }

        /// <summary>
        /// Plan description
        /// </summary>
        [Column("planDescription")]
        [StringLength(500)]
        public string? PlanDescription { get; set; }

        /// <summary>
        /// Stripe price ID for this plan
        /// </summary>
        [Column("stripePriceId")]
        [StringLength(255)]
        public string? StripePriceId { get; set; }

        /// <summary>
        /// Monthly price
        /// </summary>
        [Column("monthlyPrice", TypeName = "decimal(10,2)")]
        public decimal MonthlyPrice { get; set; }

        /// <summary>
        /// Yearly price
        /// </summary>
        [Column("yearlyPrice", TypeName = "decimal(10,2)")]
        public decimal YearlyPrice { get; set; }

        /// <summary>
        /// Maximum number of agents allowed
        /// </summary>
        [Column("maxAgents")]
        public int MaxAgents { get; set; }

        /// <summary>
        /// Maximum number of jobs per agent
        /// </summary>
        [Column("maxJobsPerAgent")]
        public int MaxJobsPerAgent { get; set; }

        /// <summary>
        /// Features included in this plan (JSON format)
        /// </summary>
        [Column("features")]
        [StringLength(1000)]
        public string? Features { get; set; }

        /// <summary>
        /// Whether this plan is active and available for purchase
        /// </summary>
        [Column("isActive")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Date when the plan was created
        /// </summary>
        [Column("createdAt")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Date when the plan was last updated
        /// </summary>
        [Column("updatedAt")]
        public DateTime UpdatedAt { get; set; }
    }
}
