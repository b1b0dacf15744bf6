/*
 * Describes one installed scale: its hardware details, owning company and site, lane and COM port,
 * and the last reading with its time.
 */
namespace BRIBERIX.Core.Models
{
    public class ScaleModel
    {
        public int Id { get; set; }
        /// <summary>
        /// Text fields default to empty strings, so a new scale never carries null in them.
        /// </summary>
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public DateTime InstallDateTime { get; set; }
        public int CompanyId { get; set; }

        /// <summary>
        /// Site identifier
        /// </summary>
        public int SiteId { get; set; }
        public string LaneDescription { get; set; } = string.Empty;
        public int ComPortId { get; set; }
        public DateTime LastReadDateTime { get; set; }
        public string LastReadValue { get; set; } = string.Empty;
        public string? AgentHash { get; set; } // Added to link scale to a specific Windows Agent
    }
}
