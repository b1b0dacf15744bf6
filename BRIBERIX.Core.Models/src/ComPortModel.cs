/*
 * Carries serial-port settings, with parity as text and the rest as integers, together with the
 * company, site, assigned scale id and agent hash the port belongs to.
 */
namespace BRIBERIX.Core.Models
{
    public class ComPortModel
    {
        public int Id { get; set; }
        public string? PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public string? Parity { get; set; }
        public int StopBits { get; set; }
        public int ReceivedBytesThreshold { get; set; }

        public int CompanyId { get; set; }
        public int SiteId { get; set; }
        public int AssignedScaleId { get; set; }
        public string? AgentHash { get; set; }
    }
}
