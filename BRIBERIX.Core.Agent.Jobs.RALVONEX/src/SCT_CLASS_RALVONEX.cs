/*
 * Maps a fixed tree of XML segment elements onto plain classes that XmlSerializer can read and
 * write, with one class per element name and, in almost every case, one string property per child
 * element. Nesting uses typed properties. A parent holds a child segment as a single object, or as
 * a List where the child may repeat, as the two text header classes do with their line classes.
 * Every class also reads a SEGMENT attribute from its own element, and loose character data into
 * Text. Binding goes by the ElementName and AttributeName strings, not by property names, and the
 * classes hold no logic or shared state.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.RALVONEX
{
    /// <summary>
    /// The XmlRoot name is used only when XmlSerializer is built for this type directly. When a
    /// class is nested, the element name comes from the XmlElement on the parent's property. No
    /// Namespace is set on any class here, so elements must be unqualified. A root element in
    /// another namespace makes Deserialize throw, and nested elements in another namespace are
    /// skipped, which leaves their properties null.
    /// </summary>
    [XmlRoot(ElementName = "EDI_DC40")]
    public class EDIDC40
    {
        /// <summary>
        /// Every control field is a string, so codes and numbers are kept exactly as sent, with
        /// leading zeros and padding intact. Any parsing or validation has to happen after
        /// deserialization.
        /// </summary>
        [XmlElement(ElementName = "TABNAM")]
        public string TABNAM { get; set; }

        [XmlElement(ElementName = "MANDT")]
        public string MANDT { get; set; }

        [XmlElement(ElementName = "DOCNUM")]
        public string DOCNUM { get; set; }

        [XmlElement(ElementName = "DOCREL")]
        public string DOCREL { get; set; }

        [XmlElement(ElementName = "STATUS")]
        public string STATUS { get; set; }

        [XmlElement(ElementName = "DIRECT")]
        public string DIRECT { get; set; }

        [XmlElement(ElementName = "OUTMOD")]
        public string OUTMOD { get; set; }

        [XmlElement(ElementName = "IDOCTYP")]
        public string IDOCTYP { get; set; }

        [XmlElement(ElementName = "MESTYP")]
        public string MESTYP { get; set; }

        [XmlElement(ElementName = "SNDPOR")]
        public string SNDPOR { get; set; }

        [XmlElement(ElementName = "SNDPRT")]
        public string SNDPRT { get; set; }

        [XmlElement(ElementName = "SNDPRN")]
        public string SNDPRN { get; set; }

        [XmlElement(ElementName = "RCVPOR")]
        public string RCVPOR { get; set; }

        [XmlElement(ElementName = "RCVPRT")]
        public string RCVPRT { get; set; }

        [XmlElement(ElementName = "RCVPFC")]
        public string RCVPFC { get; set; }

        [XmlElement(ElementName = "RCVPRN")]
        public string RCVPRN { get; set; }

        /// <summary>
        /// CREDAT and CRETIM arrive as two separate strings; nothing here combines, parses or
        /// checks them.
        /// </summary>
        [XmlElement(ElementName = "CREDAT")]
        public string CREDAT { get; set; }

        [XmlElement(ElementName = "CRETIM")]
        public string CRETIM { get; set; }

        [XmlElement(ElementName = "SERIAL")]
        public string SERIAL { get; set; }

        /// <summary>
        /// Read from an attribute on the EDI_DC40 element itself, not from a child element. It is
        /// null when the attribute is absent, and a null value writes no attribute on
        /// serialization.
        /// </summary>
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        /// <summary>
        /// Receives character data that sits directly inside the element rather than inside a child
        /// element. Every class below has the same SEGMENT and Text pair, which behaves the same
        /// way.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Child elements whose names are not declared on a class are skipped by XmlSerializer without
    /// error, so unmodelled data is dropped and not written back. The C# names here drop the
    /// underscore, so VSTELBEZ binds to VSTEL_BEZ. Renaming a property is harmless, but editing an
    /// ElementName changes which element binds.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL22")]
    public class E1EDL22
    {
        [XmlElement(ElementName = "VSTEL_BEZ")]
        public string VSTELBEZ { get; set; }

        [XmlElement(ElementName = "VKORG_BEZ")]
        public string VKORGBEZ { get; set; }

        [XmlElement(ElementName = "INCO1_BEZ")]
        public string INCO1BEZ { get; set; }

        [XmlElement(ElementName = "ROUTE_BEZ")]
        public string ROUTEBEZ { get; set; }

        [XmlElement(ElementName = "VSBED_BEZ")]
        public string VSBEDBEZ { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// The three element names repeat LFART, LPRIO and TRAGR from E1EDL21 with a _BEZ suffix, and
    /// E1EDL21 holds this segment in its E1EDL23 property.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL23")]
    public class E1EDL23
    {
        [XmlElement(ElementName = "LFART_BEZ")]
        public string LFARTBEZ { get; set; }

        [XmlElement(ElementName = "LPRIO_BEZ")]
        public string LPRIOBEZ { get; set; }

        [XmlElement(ElementName = "TRAGR_BEZ")]
        public string TRAGRBEZ { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Holds its own code elements plus one nested E1EDL23 segment. If that child element is
    /// absent, the E1EDL23 property stays null.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL21")]
    public class E1EDL21
    {
        [XmlElement(ElementName = "LFART")]
        public string LFART { get; set; }

        [XmlElement(ElementName = "AUTLF")]
        public string AUTLF { get; set; }

        [XmlElement(ElementName = "LPRIO")]
        public string LPRIO { get; set; }

        [XmlElement(ElementName = "TRAGR")]
        public string TRAGR { get; set; }

        /// <summary>
        /// This is a single object, not a list, so only one occurrence of the child element is
        /// captured. Repeats are kept only by List properties such as E1TXTH8.E1TXTP8.
        /// </summary>
        [XmlElement(ElementName = "E1EDL23")]
        public E1EDL23 E1EDL23 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Has a single QUALF element. A segment without that child deserializes with QUALF null.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL18")]
    public class E1EDL18
    {
        [XmlElement(ElementName = "QUALF")]
        public string QUALF { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Declaration order matters only when writing. XmlSerializer writes attributes first and then
    /// child elements in member order, so JURISDIC through HOUSE_SUPL are emitted after REGION even
    /// though SEGMENT and Text are declared between them. Reading matches children by name, so
    /// their order in the input is not checked.
    /// </summary>
    [XmlRoot(ElementName = "E1ADRM1")]
    public class E1ADRM1
    {
        [XmlElement(ElementName = "PARTNER_Q")]
        public string PARTNERQ { get; set; }

        [XmlElement(ElementName = "PARTNER_ID")]
        public string PARTNERID { get; set; }

        [XmlElement(ElementName = "LANGUAGE")]
        public string LANGUAGE { get; set; }

        [XmlElement(ElementName = "NAME1")]
        public string NAME1 { get; set; }

        [XmlElement(ElementName = "STREET1")]
        public string STREET1 { get; set; }

        /// <summary>
        /// POSTL_COD1 and POSTL_COD2 are separate elements held in separate properties. Neither is
        /// checked against the other, and either may be null.
        /// </summary>
        [XmlElement(ElementName = "POSTL_COD1")]
        public string POSTLCOD1 { get; set; }

        [XmlElement(ElementName = "CITY1")]
        public string CITY1 { get; set; }

        [XmlElement(ElementName = "COUNTRY1")]
        public string COUNTRY1 { get; set; }

        [XmlElement(ElementName = "REGION")]
        public string REGION { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }

        [XmlElement(ElementName = "JURISDIC")]
        public string JURISDIC { get; set; }

        [XmlElement(ElementName = "NAME2")]
        public string NAME2 { get; set; }

        [XmlElement(ElementName = "CITY2")]
        public string CITY2 { get; set; }

        [XmlElement(ElementName = "TELEPHONE1")]
        public string TELEPHONE1 { get; set; }

        [XmlElement(ElementName = "TELEPHONE2")]
        public string TELEPHONE2 { get; set; }

        [XmlElement(ElementName = "TELEFAX")]
        public string TELEFAX { get; set; }

        /// <summary>
        /// The property EMAIL binds to the element E_MAIL only through ElementName. XML names are
        /// case-sensitive, so an element spelled with different case would be skipped.
        /// </summary>
        [XmlElement(ElementName = "E_MAIL")]
        public string EMAIL { get; set; }

        [XmlElement(ElementName = "FORMOFADDR")]
        public string FORMOFADDR { get; set; }

        [XmlElement(ElementName = "POSTL_PBOX")]
        public string POSTLPBOX { get; set; }

        [XmlElement(ElementName = "POSTL_COD2")]
        public string POSTLCOD2 { get; set; }

        [XmlElement(ElementName = "NAME4")]
        public string NAME4 { get; set; }

        [XmlElement(ElementName = "HOUSE_SUPL")]
        public string HOUSESUPL { get; set; }
    }

    /// <summary>
    /// All eleven values arrive as separate strings, including TZONE_BEG and TZONE_END. Nothing
    /// here combines them into date or time values or applies a zone.
    /// </summary>
    [XmlRoot(ElementName = "E1EDT13")]
    public class E1EDT13
    {
        [XmlElement(ElementName = "QUALF")]
        public string QUALF { get; set; }

        [XmlElement(ElementName = "NTANF")]
        public string NTANF { get; set; }

        [XmlElement(ElementName = "NTANZ")]
        public string NTANZ { get; set; }

        [XmlElement(ElementName = "NTEND")]
        public string NTEND { get; set; }

        [XmlElement(ElementName = "NTENZ")]
        public string NTENZ { get; set; }

        [XmlElement(ElementName = "TZONE_BEG")]
        public string TZONEBEG { get; set; }

        [XmlElement(ElementName = "ISDD")]
        public string ISDD { get; set; }

        [XmlElement(ElementName = "ISDZ")]
        public string ISDZ { get; set; }

        [XmlElement(ElementName = "IEDD")]
        public string IEDD { get; set; }

        [XmlElement(ElementName = "IEDZ")]
        public string IEDZ { get; set; }

        [XmlElement(ElementName = "TZONE_END")]
        public string TZONEEND { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// One text line entry. Instances are collected in document order into E1TXTH8.E1TXTP8.
    /// </summary>
    [XmlRoot(ElementName = "E1TXTP8")]
    public class E1TXTP8
    {

        [XmlElement(ElementName = "TDFORMAT")]
        public string TDFORMAT { get; set; }

        [XmlElement(ElementName = "TDLINE")]
        public string TDLINE { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Header for a block of text lines: five scalar elements plus the repeated E1TXTP8 line
    /// segments.
    /// </summary>
    [XmlRoot(ElementName = "E1TXTH8")]
    public class E1TXTH8
    {
        [XmlElement(ElementName = "TDOBJECT")]
        public string TDOBJECT { get; set; }

        [XmlElement(ElementName = "TDOBNAME")]
        public string TDOBNAME { get; set; }

        [XmlElement(ElementName = "TDID")]
        public string TDID { get; set; }

        [XmlElement(ElementName = "TDSPRAS")]
        public string TDSPRAS { get; set; }

        [XmlElement(ElementName = "LANGUA_ISO")]
        public string LANGUAISO { get; set; }

        /// <summary>
        /// XmlElement on a List maps each E1TXTP8 sibling element straight into the list, with no
        /// wrapping element. An XmlArray mapping would instead expect a container element. Readers
        /// should allow for a null or empty list when a header has no lines.
        /// </summary>
        [XmlElement(ElementName = "E1TXTP8")]
        public List<E1TXTP8> E1TXTP8 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// ROUTE_BEZ and VSART_BEZ repeat the ROUTE and VSART names of E1EDL28 with a _BEZ suffix, and
    /// that class holds this one as a single child.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL29")]
    public class E1EDL29
    {

        [XmlElement(ElementName = "ROUTE_BEZ")]
        public string ROUTEBEZ { get; set; }

        [XmlElement(ElementName = "VSART_BEZ")]
        public string VSARTBEZ { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Has three code elements and one nested E1EDL29. The nested property is null when the child
    /// element is missing.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL28")]
    public class E1EDL28
    {
        [XmlElement(ElementName = "ROUTE")]
        public string ROUTE { get; set; }

        [XmlElement(ElementName = "VSART")]
        public string VSART { get; set; }

        /// <summary>
        /// DISTZ is kept as text, so no numeric conversion or range check happens here.
        /// </summary>
        [XmlElement(ElementName = "DISTZ")]
        public string DISTZ { get; set; }

        [XmlElement(ElementName = "E1EDL29")]
        public E1EDL29 E1EDL29 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Holds only _BEZ-suffixed elements and no nested segment.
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

    /// <summary>
    /// PSTYV, MATKL, PRODH and KVGR1 from E1EDL26 reappear here with a _BEZ suffix. WERKS_BEZ has
    /// no matching element in E1EDL26.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL27")]
    public class E1EDL27
    {

        [XmlElement(ElementName = "PSTYV_BEZ")]
        public string PSTYVBEZ { get; set; }

        [XmlElement(ElementName = "MATKL_BEZ")]
        public string MATKLBEZ { get; set; }

        [XmlElement(ElementName = "PRODH_BEZ")]
        public string PRODHBEZ { get; set; }

        [XmlElement(ElementName = "WERKS_BEZ")]
        public string WERKSBEZ { get; set; }

        [XmlElement(ElementName = "KVGR1_BEZ")]
        public string KVGR1BEZ { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Ten scalar elements plus one nested E1EDL27. If two E1EDL27 children arrive, only one is
    /// captured.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL26")]
    public class E1EDL26
    {

        [XmlElement(ElementName = "PSTYV")]
        public string PSTYV { get; set; }

        [XmlElement(ElementName = "MATKL")]
        public string MATKL { get; set; }

        [XmlElement(ElementName = "PRODH")]
        public string PRODH { get; set; }

        /// <summary>
        /// UMVKZ and UMVKN are raw strings. No arithmetic or range check is applied to either, and
        /// an empty or zero value passes through unchanged.
        /// </summary>
        [XmlElement(ElementName = "UMVKZ")]
        public string UMVKZ { get; set; }

        [XmlElement(ElementName = "UMVKN")]
        public string UMVKN { get; set; }

        [XmlElement(ElementName = "KZTLF")]
        public string KZTLF { get; set; }

        /// <summary>
        /// UEBTO and UNTTO are likewise kept as text, with no numeric limits enforced.
        /// </summary>
        [XmlElement(ElementName = "UEBTO")]
        public string UEBTO { get; set; }

        [XmlElement(ElementName = "UNTTO")]
        public string UNTTO { get; set; }

        [XmlElement(ElementName = "XCHBW")]
        public string XCHBW { get; set; }

        [XmlElement(ElementName = "KZUMW")]
        public string KZUMW { get; set; }

        [XmlElement(ElementName = "KVGR1")]
        public string KVGR1 { get; set; }

        [XmlElement(ElementName = "E1EDL27")]
        public E1EDL27 E1EDL27 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Has one VKTRT element and is held by E1EDD10 as a single child.
    /// </summary>
    [XmlRoot(ElementName = "E1EDD11")]
    public class E1EDD11
    {

        [XmlElement(ElementName = "VKTRT")]
        public string VKTRT { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Each value element is paired with a partner whose name is a U-prefixed variant, as with
    /// SOOWA/USOOW, DENTWE/UDENTWE and STPRES/USTPRE. Both are stored independently, and nothing
    /// here checks that a value arrives with its partner.
    /// </summary>
    [XmlRoot(ElementName = "E1EDD12")]
    public class E1EDD12
    {

        [XmlElement(ElementName = "FLTMP")]
        public string FLTMP { get; set; }

        [XmlElement(ElementName = "TPFUN")]
        public string TPFUN { get; set; }

        [XmlElement(ElementName = "SOOWA")]
        public string SOOWA { get; set; }

        [XmlElement(ElementName = "USOOW")]
        public string USOOW { get; set; }

        [XmlElement(ElementName = "DENTWE")]
        public string DENTWE { get; set; }

        [XmlElement(ElementName = "UDENTWE")]
        public string UDENTWE { get; set; }

        [XmlElement(ElementName = "BOPOI")]
        public string BOPOI { get; set; }

        [XmlElement(ElementName = "UBOPO")]
        public string UBOPO { get; set; }

        [XmlElement(ElementName = "VISCO")]
        public string VISCO { get; set; }

        [XmlElement(ElementName = "UVISC")]
        public string UVISC { get; set; }

        [XmlElement(ElementName = "STPRES")]
        public string STPRES { get; set; }

        [XmlElement(ElementName = "USTPRE")]
        public string USTPRE { get; set; }

        [XmlElement(ElementName = "MEPOI")]
        public string MEPOI { get; set; }

        [XmlElement(ElementName = "UMEPO")]
        public string UMEPO { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// The top of a three-level group. It holds one E1EDD11 and one E1EDD12, each as a single
    /// object, so a missing child leaves that property null and callers must check before
    /// dereferencing it.
    /// </summary>
    [XmlRoot(ElementName = "E1EDD10")]
    public class E1EDD10
    {
        [XmlElement(ElementName = "MOT")]
        public string MOT { get; set; }

        [XmlElement(ElementName = "VALDAT")]
        public string VALDAT { get; set; }

        [XmlElement(ElementName = "DGNHM")]
        public string DGNHM { get; set; }

        [XmlElement(ElementName = "SDBC")]
        public string SDBC { get; set; }

        [XmlElement(ElementName = "SLBE")]
        public string SLBE { get; set; }

        [XmlElement(ElementName = "LWDG")]
        public string LWDG { get; set; }

        [XmlElement(ElementName = "HQTU")]
        public string HQTU { get; set; }

        [XmlElement(ElementName = "NHME")]
        public string NHME { get; set; }

        [XmlElement(ElementName = "LWDGN")]
        public string LWDGN { get; set; }

        [XmlElement(ElementName = "RVLID")]
        public string RVLID { get; set; }

        /// <summary>
        /// Ten fixed MOS properties rather than a collection, each bound to its own element name.
        /// Any other MOS-prefixed element is skipped until a property is declared for it.
        /// </summary>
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

        [XmlElement(ElementName = "LFDNR")]
        public string LFDNR { get; set; }

        /// <summary>
        /// DG_NET_WEIGHT and DG_GROSS_WEIGHT are separate strings. They are not parsed, and neither
        /// is compared with the other.
        /// </summary>
        [XmlElement(ElementName = "DG_NET_WEIGHT")]
        public string DGNETWEIGHT { get; set; }

        [XmlElement(ElementName = "DG_GROSS_WEIGHT")]
        public string DGGROSSWEIGHT { get; set; }

        [XmlElement(ElementName = "LANGU")]
        public string LANGU { get; set; }

        /// <summary>
        /// Only one E1EDD11 and one E1EDD12 are captured per E1EDD10, because neither property is a
        /// List.
        /// </summary>
        [XmlElement(ElementName = "E1EDD11")]
        public E1EDD11 E1EDD11 { get; set; }

        [XmlElement(ElementName = "E1EDD12")]
        public E1EDD12 E1EDD12 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Has one HERKL_BEZ element and is held as a single child by E1EDL35.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL36")]
    public class E1EDL36
    {

        [XmlElement(ElementName = "HERKL_BEZ")]
        public string HERKLBEZ { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// HERKL here and HERKL_BEZ in the nested E1EDL36 are separate strings with no link enforced
    /// between them.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL35")]
    public class E1EDL35
    {
        [XmlElement(ElementName = "STAWN")]
        public string STAWN { get; set; }

        [XmlElement(ElementName = "HERKL")]
        public string HERKL { get; set; }

        [XmlElement(ElementName = "E1EDL36")]
        public E1EDL36 E1EDL36 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// QUALF, BELNR, POSNR and DATUM are all raw strings, so nothing is validated on read.
    /// </summary>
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

    /// <summary>
    /// This segment uses QUALI, not QUALF as in E1EDL43. ElementName must match the exact spelling,
    /// or the value is skipped.
    /// </summary>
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
    /// Has the same elements as E1TXTP8 but is a separate type, so each header class binds only its
    /// own line element name. TDLINE is the only string? here; the annotation changes only
    /// nullable-analysis warnings, and at runtime any string property is null when its element is
    /// missing.
    /// </summary>
    [XmlRoot(ElementName = "E1TXTP9")]
    public class E1TXTP9
    {
        [XmlElement(ElementName = "TDFORMAT")]
        public string TDFORMAT { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }

        [XmlElement(ElementName = "TDLINE")]
        public string? TDLINE { get; set; }
    }

    /// <summary>
    /// Has the same shape as E1TXTH8 but collects E1TXTP9 lines, so the two header types never
    /// share line objects.
    /// </summary>
    [XmlRoot(ElementName = "E1TXTH9")]
    public class E1TXTH9
    {

        [XmlElement(ElementName = "TDOBJECT")]
        public string TDOBJECT { get; set; }

        [XmlElement(ElementName = "TDOBNAME")]
        public string TDOBNAME { get; set; }

        [XmlElement(ElementName = "TDID")]
        public string TDID { get; set; }

        [XmlElement(ElementName = "TDSPRAS")]
        public string TDSPRAS { get; set; }

        [XmlElement(ElementName = "LANGUA_ISO")]
        public string LANGUAISO { get; set; }

        /// <summary>
        /// Repeated E1TXTP9 sibling elements are appended here in document order without a wrapper
        /// element. The list may be null or empty when the header has no lines.
        /// </summary>
        [XmlElement(ElementName = "E1TXTP9")]
        public List<E1TXTP9> E1TXTP9 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }
}
