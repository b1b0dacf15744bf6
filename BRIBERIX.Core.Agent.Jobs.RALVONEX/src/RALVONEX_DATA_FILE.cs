/*
 * Maps a delivery document in XML onto classes that XmlSerializer fills when the job deserialises
 * a file. DELVRY03 is the root, IDOC sits under it, E1EDL20 is the header and E1EDL24 is the
 * repeated item. Every leaf value is kept as a string, so nothing is parsed or checked here, and
 * numbers and dates reach the insert as text. An absent element leaves its property null, which is
 * what the job's ?? fallbacks test for, and the serializer skips elements that have no matching
 * property.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.RALVONEX
{
    /// <summary>
    /// XmlRoot only takes effect on the type handed to XmlSerializer. This class is reached as a
    /// nested item, so its XML name comes from the XmlElement on the E1EDL20.E1EDL24 list.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "E1EDL24")]
    public class E1EDL24
    {
        /// <summary>
        /// Element names are matched case-sensitively against ElementName, not against the property
        /// name, so renaming a property does not change what binds.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "POSNR")]
        public string POSNR { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "MATNR")]
        public string MATNR { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "MATWA")]
        public string MATWA { get; set; }
        /// <summary>
        /// The job copies ARKTX into TRMATER and uses "NO NAME" when it is absent.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "ARKTX")]
        public string ARKTX { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "MATKL")]
        public string MATKL { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "WERKS")]
        public string WERKS { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "LFIMG")]
        public string LFIMG { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VRKME")]
        public string VRKME { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "LGMNG")]
        public string LGMNG { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "MEINS")]
        public string MEINS { get; set; }
        /// <summary>
        /// The job writes this as VOLUMELIMIT, with "25" when it is null. It passes through as
        /// text, so whatever number format the file uses reaches the column unchanged.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "NTGEW")]
        public string NTGEW { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "BRGEW")]
        public string BRGEW { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "GEWEI")]
        public string GEWEI { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VOLUM")]
        public string VOLUM { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "LADGR")]
        public string LADGR { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "TRAGR")]
        public string TRAGR { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VKBUR")]
        public string VKBUR { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VTWEG")]
        public string VTWEG { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "SPART")]
        public string SPART { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "GRKOR")]
        public string GRKOR { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "MFRGR")]
        public string MFRGR { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "POSEX")]
        public string POSEX { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VFDAT")]
        public string VFDAT { get; set; }
        /// <summary>
        /// The XML name has underscores and the property has none; binding follows ElementName
        /// only.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "EXPIRY_DATE_EXT")]
        public string EXPIRYDATEEXT { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VGBEL")]
        public string VGBEL { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VGPOS")]
        public string VGPOS { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "ORMNG")]
        public string ORMNG { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "EXPIRY_DATE_EXT_B")]
        public string EXPIRYDATEEXTB { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL25")]
        public E1EDL25 E1EDL25 { get; set; }
        /// <summary>
        /// The job reads UNTTO and UEBTO from this segment for tolerance and LOWLIMIT. With no
        /// E1EDL26, they fall back to "25" and "NO LOW".
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL26")]
        public E1EDL26 E1EDL26 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDD10")]
        public E1EDD10 E1EDD10 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL35")]
        public E1EDL35 E1EDL35 { get; set; }
        /// <summary>
        /// A List marked with XmlElement rather than XmlArray collects every sibling E1EDL43
        /// directly under this item, in document order, with no wrapper element.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL43")]
        public List<E1EDL43> E1EDL43 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL41")]
        public E1EDL41 E1EDL41 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1TXTH9")]
        public List<E1TXTH9> E1TXTH9 { get; set; }
        /// <summary>
        /// Filled from the SEGMENT attribute on this element itself, not from a child element; the
        /// other classes bind SEGMENT the same way.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        /// <summary>
        /// XmlText receives character data written directly inside the element, beside its child
        /// elements.
        /// </summary>
        [System.Xml.Serialization.XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Bound as a single object under E1EDL20; the job never reads its values.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "E1EDL37")]
    public class E1EDL37
    {
        [System.Xml.Serialization.XmlElement(ElementName = "EXIDV")]
        public string EXIDV { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "NTGEW")]
        public string NTGEW { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "GWEIM")]
        public string GWEIM { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "EXIDV2")]
        public string EXIDV2 { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [System.Xml.Serialization.XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Delivery header: the job takes VBELN as ORDERNO and VSTEL as locationid from here, and
    /// writes one row per E1EDL24 beneath it.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "E1EDL20")]
    public class E1EDL20
    {
        /// <summary>
        /// Also written to the log before any insert runs.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "VBELN")]
        public string VBELN { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VSTEL")]
        public string VSTEL { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VKORG")]
        public string VKORG { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "INCO1")]
        public string INCO1 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "INCO2")]
        public string INCO2 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "ROUTE")]
        public string ROUTE { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VSBED")]
        public string VSBED { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "BTGEW")]
        public string BTGEW { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "NTGEW")]
        public string NTGEW { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "GEWEI")]
        public string GEWEI { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "VOLUM")]
        public string VOLUM { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "ANZPK")]
        public string ANZPK { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "PODAT")]
        public string PODAT { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "POTIM")]
        public string POTIM { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL22")]
        public E1EDL22 E1EDL22 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL21")]
        public E1EDL21 E1EDL21 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL18")]
        public E1EDL18 E1EDL18 { get; set; }
        /// <summary>
        /// All repeated E1ADRM1 blocks bind into this list, in order.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "E1ADRM1")]
        public List<E1ADRM1> E1ADRM1 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDT13")]
        public List<E1EDT13> E1EDT13 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1TXTH8")]
        public List<E1TXTH8> E1TXTH8 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL28")]
        public E1EDL28 E1EDL28 { get; set; }
        /// <summary>
        /// One entry per delivery item, so every E1EDL24 element in the file reaches the insert.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL24")]
        public List<E1EDL24> E1EDL24 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL37")]
        public E1EDL37 E1EDL37 { get; set; }
        [System.Xml.Serialization.XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [System.Xml.Serialization.XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Pairs the control record (element EDI_DC40, property EDIDC40) with the delivery header; the
    /// job takes documentid from EDIDC40.DOCNUM.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "IDOC")]
    public class IDOC
    {
        [System.Xml.Serialization.XmlElement(ElementName = "EDI_DC40")]
        public EDIDC40 EDIDC40 { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "E1EDL20")]
        public E1EDL20 E1EDL20 { get; set; }
        /// <summary>
        /// Attribute on the IDOC element itself; the job does not use it.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute(AttributeName = "BEGIN")]
        public string BEGIN { get; set; }
        [System.Xml.Serialization.XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// The only XmlRoot that counts when reading, because the job builds its XmlSerializer for this
    /// type. A file whose root element is not DELVRY03 makes Deserialize throw, and the job then
    /// moves that file to ERROR.
    /// </summary>
    [System.Xml.Serialization.XmlRoot(ElementName = "DELVRY03")]
    public class DELVRY03
    {
        /// <summary>
        /// Only one IDOC per file is bound, so each file yields the order rows of one delivery.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "IDOC")]
        public IDOC IDOC { get; set; }
    }
}
