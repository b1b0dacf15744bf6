/*
 * Declares plain data classes with no serialization attributes: an empty PriceDataModel, and a
 * Ticket whose lowercase properties hold fields as strings, apart from the decimal gross, tare and
 * net.
 */
using System.Xml.Serialization;

namespace BRIBERIX.Core.Melteren.Models
{
    public class PriceDataModel
    {

    }

    /// <summary>
    /// XmlSerializer would use these exact lowercase property names as element names. Nothing here
    /// derives net from gross and tare.
    /// </summary>
    public class Ticket
    {
        public string numb { get; set; }
        public string datein { get; set; }
        public string timein { get; set; }
        public string timeout { get; set; }
        public string customer { get; set; }
        public string truck { get; set; }
        public decimal gross { get; set; }
        public decimal tare { get; set; }
        public decimal net { get; set; }
        public string vtype { get; set; }
        public string origin { get; set; }
        public string material { get; set; }
        public string per { get; set; }
        public string blad { get; set; }
        public string facility { get; set; }
        public string rateId { get; set; }
        public string workorder { get; set; }
        public string scaleUOM { get; set; }
        public string containerId { get; set; }
    }
}
