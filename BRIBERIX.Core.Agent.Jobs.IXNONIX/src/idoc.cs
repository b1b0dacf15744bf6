/*
 * Maps the IDOC element: the EDI_DC40 control record, the E1EDL20 delivery header, the BEGIN
 * attribute and any loose text content.
 */
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX
{
    [XmlRoot(ElementName = "IDOC")]
    public class IDOC
    {
        [XmlElement(ElementName = "EDI_DC40")]
        public EDIDC40 EDIDC40 { get; set; }

        [XmlElement(ElementName = "E1EDL20")]
        public E1EDL20 E1EDL20 { get; set; }

        [XmlAttribute(AttributeName = "BEGIN")]
        public string BEGIN { get; set; }

        [XmlText]
        public string Text { get; set; }
    }
}
