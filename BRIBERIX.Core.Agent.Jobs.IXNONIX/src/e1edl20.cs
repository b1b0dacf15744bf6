/*
 * Maps the E1EDL20 delivery header element for XmlSerializer, with one property per child element
 * plus the SEGMENT attribute and any text content. Leaf values stay as strings with no parsing,
 * and an element missing from the file leaves its property null. IXNONIX_SAP_IN_JOB reads VBELN,
 * VSBED, the E1EDL18 qualifier, the E1ADRM1 addresses and the E1EDL24 item.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX
{
    [XmlRoot(ElementName = "E1EDL20")]
    public class E1EDL20
    {
        /// <summary>
        /// Written as ORDERNO on insert, and in trimmed form it is the key that DeleteRecord
        /// matches.
        /// </summary>
        [XmlElement(ElementName = "VBELN")]
        public string VBELN { get; set; }

        [XmlElement(ElementName = "VSTEL")]
        public string VSTEL { get; set; }

        [XmlElement(ElementName = "VKORG")]
        public string VKORG { get; set; }

        [XmlElement(ElementName = "ABLAD")]
        public string ABLAD { get; set; }

        [XmlElement(ElementName = "INCO1")]
        public string INCO1 { get; set; }

        [XmlElement(ElementName = "INCO2")]
        public string INCO2 { get; set; }

        [XmlElement(ElementName = "ROUTE")]
        public string ROUTE { get; set; }

        [XmlElement(ElementName = "VSBED")]
        public string VSBED { get; set; }

        [XmlElement(ElementName = "BTGEW")]
        public string BTGEW { get; set; }

        [XmlElement(ElementName = "NTGEW")]
        public string NTGEW { get; set; }

        [XmlElement(ElementName = "GEWEI")]
        public string GEWEI { get; set; }

        [XmlElement(ElementName = "VOLUM")]
        public string VOLUM { get; set; }

        [XmlElement(ElementName = "ANZPK")]
        public string ANZPK { get; set; }

        [XmlElement(ElementName = "PODAT")]
        public string PODAT { get; set; }

        [XmlElement(ElementName = "POTIM")]
        public string POTIM { get; set; }

        [XmlElement(ElementName = "Z1EDLHDRDATES")]
        public Z1EDLHDRDATES Z1EDLHDRDATES { get; set; }

        [XmlElement(ElementName = "Z1EDLHDRTIME")]
        public Z1EDLHDRTIME Z1EDLHDRTIME { get; set; }

        [XmlElement(ElementName = "Z1EDLHDRDATES2")]
        public Z1EDLHDRDATES2 Z1EDLHDRDATES2 { get; set; }

        [XmlElement(ElementName = "Z1ADR1")]
        public Z1ADR1 Z1ADR1 { get; set; }

        [XmlElement(ElementName = "Z1EDL20")]
        public Z1EDL20 Z1EDL20 { get; set; }

        [XmlElement(ElementName = "Z1ONTV")]
        public Z1ONTV Z1ONTV { get; set; }

        [XmlElement(ElementName = "Z1SLOT")]
        public Z1SLOT Z1SLOT { get; set; }

        [XmlElement(ElementName = "Z1SELFB")]
        public Z1SELFB Z1SELFB { get; set; }

        [XmlElement(ElementName = "E1EDL22")]
        public E1EDL22 E1EDL22 { get; set; }

        [XmlElement(ElementName = "E1EDL21")]
        public E1EDL21 E1EDL21 { get; set; }

        /// <summary>
        /// Its QUALF value makes ProcessFiles choose between insert, replace and delete.
        /// </summary>
        [XmlElement(ElementName = "E1EDL18")]
        public E1EDL18 E1EDL18 { get; set; }

        /// <summary>
        /// XmlElement on a list maps repeated E1ADRM1 siblings directly, with no wrapping element.
        /// InsertRecord picks the billing address from this list by PARTNERQ.
        /// </summary>
        [XmlElement(ElementName = "E1ADRM1")]
        public List<E1ADRM1> E1ADRM1 { get; set; }

        [XmlElement(ElementName = "E1EDT13")]
        public List<E1EDT13> E1EDT13 { get; set; }

        [XmlElement(ElementName = "E1TXTH8")]
        public List<E1TXTH8> E1TXTH8 { get; set; }

        [XmlElement(ElementName = "E1EDL33")]
        public E1EDL33 E1EDL33 { get; set; }

        [XmlElement(ElementName = "E1EDL28")]
        public E1EDL28 E1EDL28 { get; set; }

        /// <summary>
        /// A single item element that supplies the item number, material, description, quantity and
        /// carrier fields to the insert.
        /// </summary>
        [XmlElement(ElementName = "E1EDL24")]
        public E1EDL24 E1EDL24 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        /// <summary>
        /// Collects any text placed directly inside E1EDL20 outside its child elements.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }
}
