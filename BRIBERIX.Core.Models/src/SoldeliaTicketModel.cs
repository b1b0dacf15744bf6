/*
 * Holds one ticket's values as nullable strings and renders them into a single Ticket XML
 * fragment, with one child element per property and each value escaped through
 * SecurityElement.Escape.
 */
using System.Security;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// All values are kept as strings so they can be placed straight into the XML.
    /// </summary>
    public class SoldeliaTicketModel
    {
        /// <summary>
        /// ToXml writes each element tag by hand in this property order, so a property added here
        /// stays out of the XML until ToXml lists it too.
        /// </summary>
        public string? CompanyCode { get; set; }
        public string? numb { get; set; }
        /// <summary>
        /// Dates and times pass through as text with no parsing or formatting, so whatever format
        /// is stored is what the XML carries.
        /// </summary>
        public string? datein { get; set; }
        public string? timein { get; set; }
        public string? timeout { get; set; }
        public string? customer { get; set; }
        public string? truck { get; set; }
        /// <summary>
        /// Nothing here checks that net equals gross minus tare; the three weights are written
        /// exactly as given.
        /// </summary>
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
        /// <summary>
        /// Element names keep the property casing, which mixes forms like TrackingQty and numb, and
        /// XML tag names are case-sensitive.
        /// </summary>
        public string? TrackingQty { get; set; }
        public string? TrackingUOM { get; set; }
        public string? RouteNum { get; set; }
        public string? Reference { get; set; }
        /// <summary>
        /// Values are XML-escaped, so characters such as &lt; or &amp; read back as they were. A
        /// null value gives an empty element. The result starts with a newline and keeps the source
        /// indentation.
        /// </summary>
        public string ToXml()
        {
            // The result is a fragment with no XML declaration or root wrapper, so a caller
            // combining tickets must add its own. For example, a truck value of A&B becomes
            // <truck>A&amp;B</truck>, and quotes turn into &quot;.
            return $@"
              <Ticket>
                <CompanyCode>{SecurityElement.Escape(CompanyCode)}</CompanyCode>
                <numb>{SecurityElement.Escape(numb)}</numb>
                <datein>{SecurityElement.Escape(datein)}</datein>
                <timein>{SecurityElement.Escape(timein)}</timein>
                <timeout>{SecurityElement.Escape(timeout)}</timeout>
                <customer>{SecurityElement.Escape(customer)}</customer>
                <truck>{SecurityElement.Escape(truck)}</truck>
                <gross>{SecurityElement.Escape(gross)}</gross>
                <tare>{SecurityElement.Escape(tare)}</tare>
                <net>{SecurityElement.Escape(net)}</net>
                <vtype>{SecurityElement.Escape(vtype)}</vtype>
                <origin>{SecurityElement.Escape(origin)}</origin>
                <material>{SecurityElement.Escape(material)}</material>
                <per>{SecurityElement.Escape(per)}</per>
                <blad>{SecurityElement.Escape(blad)}</blad>
                <facility>{SecurityElement.Escape(facility)}</facility>
                <rateId>{SecurityElement.Escape(rateId)}</rateId>
                <workorder>{SecurityElement.Escape(workorder)}</workorder>
                <scaleUOM>{SecurityElement.Escape(scaleUOM)}</scaleUOM>
                <containerId>{SecurityElement.Escape(containerId)}</containerId>
                <TrackingQty>{SecurityElement.Escape(TrackingQty)}</TrackingQty>
                <TrackingUOM>{SecurityElement.Escape(TrackingUOM)}</TrackingUOM>
                <RouteNum>{SecurityElement.Escape(RouteNum)}</RouteNum>
                <Reference>{SecurityElement.Escape(Reference)}</Reference>
              </Ticket>";
        }
    }
}
