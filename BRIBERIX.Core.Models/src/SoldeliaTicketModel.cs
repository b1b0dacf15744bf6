namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// All values are kept as strings so they can be placed straight into the XML.
    /// </summary>
    public class SoldeliaTicketModel
    {
        public string? CompanyCode { get; set; }
        public string? numb { get; set; }
        public string? datein { get; set; }
        public string? timein { get; set; }
        public string? timeout { get; set; }
        public string? customer { get; set; }
        public string? truck { get; set; }
        public string? gross { get; set; }
        public string? tare { get; set; }
        public string? net { get; set; }
        public string? vtype { get; set; }
        public string? origin { get; set; }
        public string? material { get; set; }
        public string? per { get; set; }
        public string? blad { get; set; }
        public string? facility { get; set; }
        public string? rateId { get; set; }
        public string? workorder { get; set; }
        public string? scaleUOM { get; set; }
        public string? containerId { get; set; }
        public string? TrackingQty { get; set; }
        public string? TrackingUOM { get; set; }
        public string? RouteNum { get; set; }
        public string? Reference { get; set; }
        /// <summary>
        /// Values are inserted verbatim, without XML escaping, so characters such as &lt; or &amp;
        /// pass through as they are. A null value gives an empty element. The result starts with a
        /// newline and keeps the source indentation.
        /// </summary>
        public string ToXml()
        {
            return $@"
              <Ticket>
                <CompanyCode>{CompanyCode}</CompanyCode>
                <numb>{numb}</numb>
                <datein>{datein}</datein>
                <timein>{timein}</timein>
                <timeout>{timeout}</timeout>
                <customer>{customer}</customer>
                <truck>{truck}</truck>
                <gross>{gross}</gross>
                <tare>{tare}</tare>
                <net>{net}</net>
                <vtype>{vtype}</vtype>
                <origin>{origin}</origin>
                <material>{material}</material>
                <per>{per}</per>
                <blad>{blad}</blad>
                <facility>{facility}</facility>
                <rateId>{rateId}</rateId>
                <workorder>{workorder}</workorder>
                <scaleUOM>{scaleUOM}</scaleUOM>
                <containerId>{containerId}</containerId>
                <TrackingQty>{TrackingQty}</TrackingQty>
                <TrackingUOM>{TrackingUOM}</TrackingUOM>
                <RouteNum>{RouteNum}</RouteNum>
                <Reference>{Reference}</Reference>
              </Ticket>";
        }
    }
}
