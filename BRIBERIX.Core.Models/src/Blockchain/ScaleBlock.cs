/*
 * In-memory block model: ScaleBlock links to its predecessor through PreviousHash and carries one
 * ScaleData reading, whose fields mirror the measurement columns of BlockchainBlockEntity, with
 * metadata as a string dictionary.
 */
using System;
using System.Security.Cryptography;

namespace BRIBERIX.Core.Models.Blockchain
{
    public class ScaleBlock
    {
        public string Hash { get; set; } = null!;
        public string PreviousHash { get; set; } = null!;
        public DateTime Timestamp { get; set; }
        public ScaleData Data { get; set; } = null!;
        public long Nonce { get; set; }
    }

    public class ScaleData
    {
        public string? CompanyId { get; set; }
        public string? ScaleId { get; set; }
        public string? TruckId { get; set; }
        public decimal Weight { get; set; }
        public DateTime MeasurementTime { get; set; }
        public string? OperatorId { get; set; }
        public string? SiteId { get; set; }
        public string? TicketNumber { get; set; }
        /// <summary>
        /// May be null; no keys are defined by this class.
        /// </summary>
        public Dictionary<string, string>? Metadata { get; set; }
    }
}
