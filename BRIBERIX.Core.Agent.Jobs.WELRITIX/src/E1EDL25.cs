/*
 * Binds an E1EDL25 element for XmlSerializer, with six *_BEZ string children plus the SEGMENT
 * attribute and direct text.
 */
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{
    /// <summary>
    /// XmlRoot names the element only when this type is serialized as the document root. Elsewhere
    /// the owning property's XmlElement decides the name.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL25")]
    public class E1EDL25
    {

        [XmlElement(ElementName = "LADGR_BEZ")]
        public string LADGRBEZ { get; set; }

        [XmlElement(ElementName = "TRAGR_BEZ")]
        public string TRAGRBEZ { get; set; }

        [XmlElement(ElementName = "VKBUR_BEZ")]
        public string VKBURBEZ { get; set; }

        [XmlElement(ElementName = "VTWEG_BEZ")]
        public string VTWEGBEZ { get; set; }

        [XmlElement(ElementName = "SPART_BEZ")]
        public string SPARTBEZ { get; set; }

        [XmlElement(ElementName = "MFRGR_BEZ")]
        public string MFRGRBEZ { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

}
