/*
 * Entity Framework entity for the BlockchainBlocks table, storing one block as a flat row: the
 * chain fields hash, previous hash, timestamp and nonce, followed by the same measurement fields
 * that ScaleData carries, with metadata held as a JSON string column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models.Blockchain
{
    [Table("BlockchainBlocks")]
    public class BlockchainBlockEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// Mapped to a fixed-width char(64) column, so a shorter value comes back padded with
        /// trailing spaces.
        /// </summary>
        [Required]
        [StringLength(64)]
        [Column("hash", TypeName = "char(64)")]
        public string Hash { get; set; } = null!;

        [Required]
        [StringLength(64)]
        [Column("previous_hash", TypeName = "char(64)")]
        public string PreviousHash { get; set; } = null!;

        /// <summary>
        /// Independent of MeasurementTime and CreatedAt; each of the three is set on its own.
        /// </summary>
        [Required]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Required long with no default, so a new entity holds 0 until a value is assigned.
        /// </summary>
        [Required]
        public long Nonce { get; set; }

        // Scale Data Fields
        [StringLength(100)]
        public string? CompanyId { get; set; }

        [StringLength(100)]
        public string? ScaleId { get; set; }

        [StringLength(100)]
        public string? TruckId { get; set; }

        /// <summary>
        /// decimal(18,2) keeps two fractional digits, so finer precision in Weight is not preserved
        /// in the column.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal Weight { get; set; }

        public DateTime MeasurementTime { get; set; }

        [StringLength(100)]
        public string? OperatorId { get; set; }

        [StringLength(100)]
        public string? SiteId { get; set; }

        /// <summary>
        /// Like the other measurement identifiers, capped at 100 characters and nullable.
        /// </summary>
        [StringLength(100)]
        public string? TicketNumber { get; set; }

        // Metadata stored as JSON
        [Column(TypeName = "nvarchar(max)")]
        public string? MetadataJson { get; set; }

        // Audit fields
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
