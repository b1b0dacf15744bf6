/*
 * Maps one LF04 XML element to an object through XmlSerializer: its child elements fill the code,
 * name and address properties, and attributes on the element itself fill Id, RowOrder, Msdata and
 * Diffgr.
 */
using BRIBERIX.Core.Models.Niteowl;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Melteren.Models
{
    [XmlRoot(ElementName = "LF04")]
    public class WasteGeneratorCodeModel
    {
        /// <summary>
        /// Parsed as an integer, so a non-numeric LF04_CODE value makes deserialization fail
        /// instead of yielding a default.
        /// </summary>
        [XmlElement(ElementName = "LF04_CODE")]
        public int LF04CODE { get; set; }
        [XmlElement(ElementName = "LF04_NAME")]
        public string LF04NAME { get; set; }
        /// <summary>
        /// Declared as object rather than string, so callers must check the runtime type before
        /// reading these address and phone values.
        /// </summary>
        [XmlElement(ElementName = "LF04_ADD1")]
        public object LF04ADD1 { get; set; }
        [XmlElement(ElementName = "LF04_ADD2")]
        public object LF04ADD2 { get; set; }
        [XmlElement(ElementName = "LF04_CITY")]
        public object LF04CITY { get; set; }
        [XmlElement(ElementName = "LF04_STAT")]
        public object LF04STAT { get; set; }
        [XmlElement(ElementName = "LF04_PZIP")]
        public object LF04PZIP { get; set; }
        [XmlElement(ElementName = "LF04_PHON")]
        public object LF04PHON { get; set; }
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
        [XmlAttribute(AttributeName = "rowOrder")]
        public int RowOrder { get; set; }
        [XmlAttribute(AttributeName = "msdata")]
        public string Msdata { get; set; }
        [XmlAttribute(AttributeName = "diffgr")]
        public string Diffgr { get; set; }
        [XmlText]
        public string Text { get; set; }
    }
}
