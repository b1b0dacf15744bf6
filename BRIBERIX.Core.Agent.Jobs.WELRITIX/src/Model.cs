/*
 * Maps the delivery XML read by the import job onto plain classes for XmlSerializer. Each class
 * matches one element by name, each string property holds the text of one child element, each
 * SEGMENT property holds an attribute, and each Text property holds loose character data inside
 * the element. The job deserializes with IDOC as the root. It then walks IDOC to E1EDL20, its
 * E1EDL24 list and each item's E1EDL26, plus IDOC's EDIDC40, to fill ORDERS rows. Every value
 * stays an unparsed string. An element missing from the file leaves its property null, which the
 * job replaces with fallbacks.
 */
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.WELRITIX;

/// <summary>
/// Reached only as the E1EDD10 child of an E1EDL24 item. Its E1EDDH3 property is a list, so
/// repeated E1EDDH3 elements are all kept, while each other nested segment property holds a single
/// element.
/// </summary>
[XmlRoot(ElementName = "E1EDD10")]
public class E1EDD10
{

    [XmlElement(ElementName = "MOT")]
    public string MOT { get; set; }

    [XmlElement(ElementName = "VALDAT")]
    public string VALDAT { get; set; }

    [XmlElement(ElementName = "TKUI")]
    public string TKUI { get; set; }

    [XmlElement(ElementName = "DGNU")]
    public string DGNU { get; set; }

    [XmlElement(ElementName = "COLNO")]
    public string COLNO { get; set; }

    [XmlElement(ElementName = "DGCL")]
    public string DGCL { get; set; }

    [XmlElement(ElementName = "SDBC")]
    public string SDBC { get; set; }

    [XmlElement(ElementName = "SLBE")]
    public string SLBE { get; set; }

    [XmlElement(ElementName = "LWDG")]
    public string LWDG { get; set; }

    [XmlElement(ElementName = "EMSN1")]
    public string EMSN1 { get; set; }

    [XmlElement(ElementName = "HQTU")]
    public string HQTU { get; set; }

    [XmlElement(ElementName = "PGRO")]
    public string PGRO { get; set; }

    [XmlElement(ElementName = "HPN1")]
    public string HPN1 { get; set; }

    [XmlElement(ElementName = "LWDGN")]
    public string LWDGN { get; set; }

    [XmlElement(ElementName = "RVLID")]
    public string RVLID { get; set; }

    [XmlElement(ElementName = "MOS1")]
    public string MOS1 { get; set; }

    [XmlElement(ElementName = "MOS2")]
    public string MOS2 { get; set; }

    [XmlElement(ElementName = "MOS3")]
    public string MOS3 { get; set; }

    [XmlElement(ElementName = "MOS4")]
    public string MOS4 { get; set; }

    [XmlElement(ElementName = "MOS5")]
    public string MOS5 { get; set; }

    [XmlElement(ElementName = "MOS6")]
    public string MOS6 { get; set; }

    [XmlElement(ElementName = "MOS7")]
    public string MOS7 { get; set; }

    [XmlElement(ElementName = "MOS8")]
    public string MOS8 { get; set; }

    [XmlElement(ElementName = "MOS9")]
    public string MOS9 { get; set; }

    [XmlElement(ElementName = "MOSA")]
    public string MOSA { get; set; }

    [XmlElement(ElementName = "DGWOS")]
    public string DGWOS { get; set; }

    [XmlElement(ElementName = "EIMDG")]
    public string EIMDG { get; set; }

    [XmlElement(ElementName = "LFDNR")]
    public string LFDNR { get; set; }

    /// <summary>
    /// The XML name keeps its underscores while the property drops them. Matching uses ElementName
    /// alone, so the property can be renamed, but the string must equal the file's element name
    /// exactly, case included, or the value silently stays null.
    /// </summary>
    [XmlElement(ElementName = "DG_NET_WEIGHT")]
    public string DGNETWEIGHT { get; set; }

    [XmlElement(ElementName = "DG_GROSS_WEIGHT")]
    public string DGGROSSWEIGHT { get; set; }

    [XmlElement(ElementName = "LANGU")]
    public string LANGU { get; set; }

    [XmlElement(ElementName = "E1EDD11")]
    public E1EDD11 E1EDD11 { get; set; }

    [XmlElement(ElementName = "E1EDD15")]
    public E1EDD15 E1EDD15 { get; set; }

    [XmlElement(ElementName = "E1EDD12")]
    public E1EDD12 E1EDD12 { get; set; }

    /// <summary>
    /// Without XmlArray, the repeated E1EDDH3 elements sit directly inside E1EDD10 with no wrapper
    /// element, and each occurrence becomes one list entry in file order.
    /// </summary>
    [XmlElement(ElementName = "E1EDDH3")]
    public List<E1EDDH3> E1EDDH3 { get; set; }

    [XmlElement(ElementName = "E1EDD17")]
    public E1EDD17 E1EDD17 { get; set; }

    [XmlElement(ElementName = "E1EDD18")]
    public E1EDD18 E1EDD18 { get; set; }

    [XmlElement(ElementName = "E1EDDH4")]
    public E1EDDH4 E1EDDH4 { get; set; }

    /// <summary>
    /// Read from the SEGMENT attribute on the element itself, not from a child element.
    /// </summary>
    [XmlAttribute(AttributeName = "SEGMENT")]
    public string SEGMENT { get; set; }

    /// <summary>
    /// XmlText gathers character data placed directly inside the element beside its children; it is
    /// separate from every named child value.
    /// </summary>
    [XmlText]
    public string Text { get; set; }
}


/// <summary>
/// Reached as the E1EDL35 child of an item; it holds one HERKL value plus the same SEGMENT and Text
/// shape as the other classes.
/// </summary>
[XmlRoot(ElementName = "E1EDL35")]
public class E1EDL35
{

    [XmlElement(ElementName = "HERKL")]
    public string HERKL { get; set; }

    [XmlAttribute(AttributeName = "SEGMENT")]
    public string SEGMENT { get; set; }

    [XmlText]
    public string Text { get; set; }
}


[XmlRoot(ElementName = "E1EDL43")]
public class E1EDL43
{

    [XmlElement(ElementName = "QUALF")]
    public string QUALF { get; set; }

    [XmlElement(ElementName = "BELNR")]
    public string BELNR { get; set; }

    [XmlElement(ElementName = "POSNR")]
    public string POSNR { get; set; }

    [XmlElement(ElementName = "DATUM")]
    public string DATUM { get; set; }

    [XmlAttribute(AttributeName = "SEGMENT")]
    public string SEGMENT { get; set; }

    [XmlText]
    public string Text { get; set; }
}


[XmlRoot(ElementName = "E1EDL41")]
public class E1EDL41
{

    [XmlElement(ElementName = "QUALI")]
    public string QUALI { get; set; }

    [XmlElement(ElementName = "BSTNR")]
    public string BSTNR { get; set; }

    [XmlElement(ElementName = "BSTDT")]
    public string BSTDT { get; set; }

    [XmlAttribute(AttributeName = "SEGMENT")]
    public string SEGMENT { get; set; }

    [XmlText]
    public string Text { get; set; }
}


/// <summary>
/// One item of the file. The job turns each item into its own ORDERS row, taking ARKTX, NTGEW and
/// the UNTTO and UEBTO of E1EDL26, with a fallback string for each one that is null.
/// </summary>
[XmlRoot(ElementName = "E1EDL24")]
public class E1EDL24
{

    [XmlElement(ElementName = "POSNR")]
    public string POSNR { get; set; }

    [XmlElement(ElementName = "MATNR")]
    public string MATNR { get; set; }

    [XmlElement(ElementName = "MATWA")]
    public string MATWA { get; set; }

    /// <summary>
    /// Written to TRMATER; when absent, the row gets NO NAME.
    /// </summary>
    [XmlElement(ElementName = "ARKTX")]
    public string ARKTX { get; set; }

    [XmlElement(ElementName = "MATKL")]
    public string MATKL { get; set; }

    [XmlElement(ElementName = "WERKS")]
    public string WERKS { get; set; }

    [XmlElement(ElementName = "LFIMG")]
    public string LFIMG { get; set; }

    [XmlElement(ElementName = "VRKME")]
    public string VRKME { get; set; }

    [XmlElement(ElementName = "LGMNG")]
    public string LGMNG { get; set; }

    [XmlElement(ElementName = "MEINS")]
    public string MEINS { get; set; }

    /// <summary>
    /// Written to VOLUMELIMIT as text with no numeric check, so a file value of 12.500 is stored as
    /// the string 12.500; when absent, the row gets 25.
    /// </summary>
    [XmlElement(ElementName = "NTGEW")]
    public string NTGEW { get; set; }

    [XmlElement(ElementName = "BRGEW")]
    public string BRGEW { get; set; }

    [XmlElement(ElementName = "GEWEI")]
    public string GEWEI { get; set; }

    [XmlElement(ElementName = "VOLUM")]
    public string VOLUM { get; set; }

    [XmlElement(ElementName = "LADGR")]
    public string LADGR { get; set; }

    [XmlElement(ElementName = "TRAGR")]
    public string TRAGR { get; set; }

    [XmlElement(ElementName = "VKBUR")]
    public string VKBUR { get; set; }

    [XmlElement(ElementName = "VTWEG")]
    public string VTWEG { get; set; }

    [XmlElement(ElementName = "SPART")]
    public string SPART { get; set; }

    [XmlElement(ElementName = "GRKOR")]
    public string GRKOR { get; set; }

    [XmlElement(ElementName = "MFRGR")]
    public string MFRGR { get; set; }

    [XmlElement(ElementName = "POSEX")]
    public string POSEX { get; set; }

    [XmlElement(ElementName = "VFDAT")]
    public string VFDAT { get; set; }

    /// <summary>
    /// EXPIRY_DATE_EXT and EXPIRY_DATE_EXT_B are separate elements; only the exact names map, so
    /// each fills its own property.
    /// </summary>
    [XmlElement(ElementName = "EXPIRY_DATE_EXT")]
    public string EXPIRYDATEEXT { get; set; }

    [XmlElement(ElementName = "VGBEL")]
    public string VGBEL { get; set; }

    [XmlElement(ElementName = "VGPOS")]
    public string VGPOS { get; set; }

    [XmlElement(ElementName = "ORMNG")]
    public string ORMNG { get; set; }

    [XmlElement(ElementName = "EXPIRY_DATE_EXT_B")]
    public string EXPIRYDATEEXTB { get; set; }

    [XmlElement(ElementName = "E1EDL25")]
    public E1EDL25 E1EDL25 { get; set; }

    /// <summary>
    /// Single element the job reads for UNTTO and UEBTO; an item without it gets tolerance 25 and
    /// LOWLIMIT NO LOW.
    /// </summary>
    [XmlElement(ElementName = "E1EDL26")]
    public E1EDL26 E1EDL26 { get; set; }

    [XmlElement(ElementName = "E1EDD10")]
    public E1EDD10 E1EDD10 { get; set; }

    [XmlElement(ElementName = "E1EDL35")]
    public E1EDL35 E1EDL35 { get; set; }

    [XmlElement(ElementName = "E1EDL43")]
    public E1EDL43 E1EDL43 { get; set; }

    [XmlElement(ElementName = "E1EDL41")]
    public E1EDL41 E1EDL41 { get; set; }

    [XmlAttribute(AttributeName = "SEGMENT")]
    public string SEGMENT { get; set; }

    [XmlText]
    public string Text { get; set; }
}

[XmlRoot(ElementName = "E1EDL37")]
public class E1EDL37
{

    [XmlElement(ElementName = "EXIDV")]
    public string EXIDV { get; set; }

    [XmlElement(ElementName = "NTGEW")]
    public string NTGEW { get; set; }

    [XmlElement(ElementName = "GWEIM")]
    public string GWEIM { get; set; }

    [XmlElement(ElementName = "EXIDV2")]
    public string EXIDV2 { get; set; }

    [XmlAttribute(AttributeName = "SEGMENT")]
    public string SEGMENT { get; set; }

    [XmlText]
    public string Text { get; set; }
}


/// <summary>
/// Sits directly under IDOC and carries the values shared by every row a file produces, plus the
/// item list.
/// </summary>
[XmlRoot(ElementName = "E1EDL20")]
public class E1EDL20
{

    /// <summary>
    /// Logged before the insert and written as ORDERNO on every row; when absent, the rows get NO
    /// ORDER NO.
    /// </summary>
    [XmlElement(ElementName = "VBELN")]
    public string VBELN { get; set; }

    /// <summary>
    /// Written as locationid on every row of the file; when absent, the rows get NO LOC.
    /// </summary>
    [XmlElement(ElementName = "VSTEL")]
    public string VSTEL { get; set; }

    [XmlElement(ElementName = "VKORG")]
    public string VKORG { get; set; }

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

    [XmlElement(ElementName = "INCO2_L")]
    public string INCO2L { get; set; }

    [XmlElement(ElementName = "E1EDL22")]
    public E1EDL22 E1EDL22 { get; set; }

    [XmlElement(ElementName = "E1EDL21")]
    public E1EDL21 E1EDL21 { get; set; }

    [XmlElement(ElementName = "E1EDD01")]
    public E1EDD01 E1EDD01 { get; set; }

    [XmlElement(ElementName = "E1EDL18")]
    public E1EDL18 E1EDL18 { get; set; }

    /// <summary>
    /// Repeated E1ADRM1 elements are all collected here, in file order.
    /// </summary>
    [XmlElement(ElementName = "E1ADRM1")]
    public List<E1ADRM1> E1ADRM1 { get; set; }

    /// <summary>
    /// Collects every E1EDT13 element directly under E1EDL20, in file order.
    /// </summary>
    [XmlElement(ElementName = "E1EDT13")]
    public List<E1EDT13> E1EDT13 { get; set; }

    [XmlElement(ElementName = "E1EDL33")]
    public E1EDL33 E1EDL33 { get; set; }

    [XmlElement(ElementName = "E1EDL28")]
    public E1EDL28 E1EDL28 { get; set; }

    /// <summary>
    /// One entry per delivery item, so every E1EDL24 element in the file reaches the insert.
    /// </summary>
    [XmlElement(ElementName = "E1EDL24")]
    public List<E1EDL24> E1EDL24 { get; set; }

    [XmlElement(ElementName = "E1EDL37")]
    public E1EDL37 E1EDL37 { get; set; }

    [XmlAttribute(AttributeName = "SEGMENT")]
    public string SEGMENT { get; set; }

    [XmlText]
    public string Text { get; set; }
}


/// <summary>
/// Root type the job hands to XmlSerializer, so the file's outermost element must be IDOC in no
/// namespace. Any other root, such as DELVRY07, makes Deserialize throw, and the file goes to
/// ERROR.
/// </summary>
[XmlRoot(ElementName = "IDOC")]
public class IDOC
{

    /// <summary>
    /// EDI_DC40 maps to EDIDC40; the job reads its DOCNUM as documentid for every row, falling back
    /// to NO DOC NO.
    /// </summary>
    [XmlElement(ElementName = "EDI_DC40")]
    public EDIDC40 EDIDC40 { get; set; }

    [XmlElement(ElementName = "E1EDL20")]
    public E1EDL20 E1EDL20 { get; set; }

    /// <summary>
    /// BEGIN is read from an attribute of the IDOC element, not from a child.
    /// </summary>
    [XmlAttribute(AttributeName = "BEGIN")]
    public string BEGIN { get; set; }

    [XmlText]
    public string Text { get; set; }
}


/// <summary>
/// A serializer rooted at this type expects DELVRY07 as the outer element with one IDOC beneath it;
/// the job's serializer is rooted at IDOC, so the files it reads start at IDOC.
/// </summary>
[XmlRoot(ElementName = "DELVRY07")]
public class DELVRY07
{

    [XmlElement(ElementName = "IDOC")]
    public IDOC IDOC { get; set; }
}
