using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// Model for ScaleSim subscription management with Stripe integration
    /// </summary>
    [Table("ScaleSim_Subscriptions", Schema = "dbo")]
    public class ScaleSimSubscriptionModel
    {
        /// <summary>
        /// Primary key - Unique identifier for the subscription record
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("id")]
        public int Id { get; set; }

        /// <summary>
        /// Company ID that owns this subscription
        /// </summary>
        [Column("companyId")]
        public int? CompanyId { get; set; }

        /// <summary>
        /// Site ID that owns this subscription
        /// </summary>
        [Column("siteId")]
        public int? SiteId { get; set; }

        /// <summary>
        /// User ID of the subscription owner
        /// </summary>
        [Column("userId")]
        public string? UserId { get; set; }

        /// <summary>
        /// Stripe customer ID
        /// </summary>
        [Column("stripeCustomerId")]
        [StringLength(255)]
        public string? StripeCustomerId { get; set; }

        /// <summary>
        /// Stripe subscription ID
        /// </summary>
        [Column("stripeSubscriptionId")]
        [StringLength(255)]
        public string? StripeSubscriptionId { get; set; }

        /// <summary>
        /// Stripe price ID for the current plan
        /// </summary>
        [Column("stripePriceId")]
        [StringLength(255)]
        public string? StripePriceId { get; set; }

        /// <summary>
        /// Subscription status (active, canceled, past_due, etc.)
        /// </summary>
        [Column("subscriptionStatus")]
        [StringLength(50)]
        public string? SubscriptionStatus { get; set; }

        /// <summary>
        /// Current billing period start date
        /// </summary>
        [Column("currentPeriodStart")]
        public DateTime? CurrentPeriodStart { get; set; }

        /// <summary>
        /// Current billing period end date
        /// </summary>
        [Column("currentPeriodEnd")]
        public DateTime? CurrentPeriodEnd { get; set; }

        /// <summary>
        /// Whether the subscription will be canceled at the end of the current period
        /// </summary>
        [Column("cancelAtPeriodEnd")]
        public bool CancelAtPeriodEnd { get; set; }

        /// <summary>
        /// Date when the subscription was created
        /// </summary>
        [Column("createdAt")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Date when the subscription was last updated
        /// </summary>
        [Column("updatedAt")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Whether the subscription is active
        /// </summary>
        [Column("isActive")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Trial end date (if applicable)
        /// </summary>
        [Column("trialEnd")]
        public DateTime? TrialEnd { get; set; }

        /// <summary>
        /// Additional metadata for the subscription (JSON format)
        /// </summary>
        [Column("metadata")]
        [StringLength(1000)]
        public string? Metadata { get; set; }

        /// <summary>
        /// Navigation property to Company
        /// </summary>
        [ForeignKey("CompanyId")]
        public virtual CompanyModel? Company { get; set; }

        /// <summary>
        /// Navigation property to Site
        /// </summary>
        [ForeignKey("SiteId")]
        public virtual SiteModel? Site { get; set; }
    }
}
