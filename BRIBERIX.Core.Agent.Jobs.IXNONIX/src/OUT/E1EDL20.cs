using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX.OUT
{
    /// <summary>
    /// Root element of the delivery XML written by IXNONIX_SAP_OUT_JOB. All values stay as the
    /// strings read from the database, with no formatting applied.
    /// </summary>
    [XmlRoot("E1EDL20")]
    public class E1EDL20
    {
        [XmlElement("VBELN")]
        public string VBELN { get; set; }
        [XmlElement("BTGEW")]
        public string BTGEW { get; set; }
        [XmlElement("NTGEW")]
        public string NTGEW { get; set; }
        [XmlElement("GEWEI")]
        public string GEWEI { get; set; }
        [XmlElement("VOLUM")]
        public string VOLUM { get; set; }
        [XmlElement("PODAT")]
        public string PODAT { get; set; }
        [XmlElement("POTIM")]
        public string POTIM { get; set; }
        /// <summary>
        /// The ORDERS row the record was read from, recorded in ORDERS_PROCESSED once the file is
        /// saved; not written to the file.
        /// </summary>
        [XmlIgnore]
        public string ORDERIDNO { get; set; }

        /// <summary>
        /// Serialized as repeated E1EDL24 elements directly under the root, without a wrapping list
        /// element.
        /// </summary>
        [XmlElement("E1EDL24")]
        public List<E1EDL24> E1EDL24 { get; set; } = [];

    }
}
