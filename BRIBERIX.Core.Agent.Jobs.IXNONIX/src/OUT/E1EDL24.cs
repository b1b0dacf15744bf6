/*
 * Defines the one delivery line item nested under E1EDL20, made of plain string elements carried
 * as read from a SCALE row.
 */
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX.OUT
{
    public class E1EDL24
    {
        [XmlElement("POSNR")]
        public string POSNR { get; set; }
        [XmlElement("MATNR")]
        public string MATNR { get; set; }
        [XmlElement("LFIMG")]
        public string LFIMG { get; set; }
        [XmlElement("MEINS")]
        public string MEINS { get; set; }
        [XmlElement("NTGEW")]
        public string NTGEW { get; set; }
        [XmlElement("BRGEW")]
        public string BRGEW { get; set; }
        [XmlElement("GEWEI")]
        public string GEWEI { get; set; }
        [XmlElement("SEALS")]
        public string SEALS { get; set; }
        /// <summary>
        /// These two properties are written under element names that differ from their own:
        /// Numberplate and TrailerNo.
        /// </summary>
        [XmlElement("Numberplate")]
        public string NBRPLATE_TRACTORNBR { get; set; }
        [XmlElement("TrailerNo")]
        public string TRAILERNBR { get; set; }
    }
}
