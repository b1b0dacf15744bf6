/*
 * Maps XML documents onto plain classes that System.Xml.Serialization.XmlSerializer reads and
 * writes, with E1EDL24 as the widest node, holding most other types here as single or repeated
 * child elements. E1EDL28, with its nested E1EDL29, forms a separate small tree beside it. Each
 * class binds its properties to child elements by exact, case-sensitive ElementName, reads a
 * SEGMENT attribute, and catches loose character data in Text. Every leaf value stays a string, so
 * nothing here parses or checks numbers or dates, and callers do any conversion. An absent element
 * leaves its property null, and by the serializer's default an element with no matching property
 * is skipped without error.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.IXNONIX
{
    /// <summary>
    /// E1EDL29 appears as the single nested child of E1EDL28; XmlRoot only names the element when
    /// an E1EDL29 is serialized on its own, while inside E1EDL28 the XmlElement on that property
    /// decides the name.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL29")]
    public class E1EDL29
    {
        /// <summary>
        /// The property name drops the underscore but ElementName keeps it, so the property can be
        /// renamed freely, while editing ElementName changes which XML element is matched.
        /// </summary>
        [XmlElement(ElementName = "ROUTE_BEZ")]
        public string ROUTEBEZ { get; set; }
        [XmlElement(ElementName = "VSART_BEZ")]
        public string VSARTBEZ { get; set; }

        /// <summary>
        /// SEGMENT comes from an attribute on this element's start tag, not from a child element;
        /// every class in this file declares the same attribute in the same way.
        /// </summary>
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        /// <summary>
        /// XmlText collects character data written directly inside this element, outside any child
        /// element, and is written back there when the object is serialized.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// E1EDL28 holds three string values and one E1EDL29 property that is not a list, so the type
    /// models at most one such child.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL28")]
    public class E1EDL28
    {
        [XmlElement(ElementName = "ROUTE")]
        public string ROUTE { get; set; }
        [XmlElement(ElementName = "VSART")]
        public string VSART { get; set; }
        [XmlElement(ElementName = "DISTZ")]
        public string DISTZ { get; set; }
        /// <summary>
        /// Null when the E1EDL29 element is absent, so readers must check it before reaching
        /// ROUTEBEZ or VSARTBEZ.
        /// </summary>
        [XmlElement(ElementName = "E1EDL29")]
        public E1EDL29 E1EDL29 { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Z1EDLCARRIER is held by E1EDL24 as one optional child, and every value in it is kept as a
    /// raw string with no length or format check.
    /// </summary>
    [XmlRoot(ElementName = "Z1EDLCARRIER")]
    public class Z1EDLCARRIER
    {
        [XmlElement(ElementName = "LIFNR")]
        public string LIFNR { get; set; }
        [XmlElement(ElementName = "NAME1")]
        public string NAME1 { get; set; }
        [XmlElement(ElementName = "STREET")]
        public string STREET { get; set; }
        /// <summary>
        /// The XML element POST_CODE1 binds to POSTCODE1 here; the underscore exists only in
        /// ElementName.
        /// </summary>
        [XmlElement(ElementName = "POST_CODE1")]
        public string POSTCODE1 { get; set; }
        [XmlElement(ElementName = "CITY1")]
        public string CITY1 { get; set; }
        [XmlElement(ElementName = "COUNTRY")]
        public string COUNTRY { get; set; }
        [XmlElement(ElementName = "STCEG")]
        public string STCEG { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Z1EDLCHARACT is one optional child of E1EDL24 with three string elements and the shared
    /// SEGMENT and Text members.
    /// </summary>
    [XmlRoot(ElementName = "Z1EDLCHARACT")]
    public class Z1EDLCHARACT
    {
        [XmlElement(ElementName = "ADR_CLASS")]
        public string ADRCLASS { get; set; }
        [XmlElement(ElementName = "UN_CODE")]
        public string UNCODE { get; set; }
        [XmlElement(ElementName = "ADR_NUMBER")]
        public string ADRNUMBER { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Z1EDL24 is a separate type from E1EDL24 despite the shared suffix; E1EDL24 holds it once,
    /// under the element name Z1EDL24, as a single property.
    /// </summary>
    [XmlRoot(ElementName = "Z1EDL24")]
    public class Z1EDL24
    {
        [XmlElement(ElementName = "ZADR1")]
        public string ZADR1 { get; set; }
        [XmlElement(ElementName = "ZADR2")]
        public string ZADR2 { get; set; }
        [XmlElement(ElementName = "ZUN")]
        public string ZUN { get; set; }
        [XmlElement(ElementName = "ZDCN")]
        public string ZDCN { get; set; }
        [XmlElement(ElementName = "ZIMO")]
        public string ZIMO { get; set; }
        [XmlElement(ElementName = "ZIATA")]
        public string ZIATA { get; set; }
        [XmlElement(ElementName = "ZKEN")]
        public string ZKEN { get; set; }
        [XmlElement(ElementName = "ZDECL")]
        public string ZDECL { get; set; }
        [XmlElement(ElementName = "ZTARE")]
        public string ZTARE { get; set; }
        /// <summary>
        /// ZDATIN and ZTIMIN are separate strings; nothing here joins or parses them, so any
        /// combined value has to be built by the caller.
        /// </summary>
        [XmlElement(ElementName = "ZDATIN")]
        public string ZDATIN { get; set; }
        [XmlElement(ElementName = "ZTIMIN")]
        public string ZTIMIN { get; set; }
        [XmlElement(ElementName = "ZHAZARD")]
        public string ZHAZARD { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Z1EDLORDITMTXTLINE is the repeated child of Z1EDLORDITMTXTHDR and has the same two-element
    /// shape as E1TXTP9, but the two are distinct types and do not convert into each other.
    /// </summary>
    [XmlRoot(ElementName = "Z1EDLORDITMTXTLINE")]
    public class Z1EDLORDITMTXTLINE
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
    /// Z1EDLORDITMTXTHDR is held as a list inside E1EDL24, and each instance keeps its own list of
    /// Z1EDLORDITMTXTLINE, giving two levels of repetition.
    /// </summary>
    [XmlRoot(ElementName = "Z1EDLORDITMTXTHDR")]
    public class Z1EDLORDITMTXTHDR
    {
        /// <summary>
        /// XmlElement on a List, rather than XmlArray, means the repeated line elements sit
        /// directly inside this element with no wrapper, and the serializer adds them to the list
        /// in document order.
        /// </summary>
        [XmlElement(ElementName = "Z1EDLORDITMTXTLINE")]
        public List<Z1EDLORDITMTXTLINE> Z1EDLORDITMTXTLINE { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
        /// <summary>
        /// These header values are declared after the list, and XmlSerializer writes members in
        /// declaration order, so serialized output puts all line elements before TDOBJECT; on
        /// reading, order does not matter because no Order is set.
        /// </summary>
        [XmlElement(ElementName = "TDOBJECT")]
        public string TDOBJECT { get; set; }
        [XmlElement(ElementName = "TDNAME")]
        public string TDNAME { get; set; }
        [XmlElement(ElementName = "TDID")]
        public string TDID { get; set; }
        [XmlElement(ElementName = "TDSPRAS")]
        public string TDSPRAS { get; set; }
    }

    /// <summary>
    /// Z1EDLSORDER, like Z1EDLTORDER and Z1EDLBESTEL below, is a single optional child of E1EDL24
    /// holding only string values.
    /// </summary>
    [XmlRoot(ElementName = "Z1EDLSORDER")]
    public class Z1EDLSORDER
    {
        [XmlElement(ElementName = "VBELN")]
        public string VBELN { get; set; }
        [XmlElement(ElementName = "POSNR")]
        public string POSNR { get; set; }
        [XmlElement(ElementName = "AUART")]
        public string AUART { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Z1EDLTORDER")]
    public class Z1EDLTORDER
    {
        /// <summary>
        /// EBELN is the only element this type binds; any other child element inside Z1EDLTORDER is
        /// skipped when reading.
        /// </summary>
        [XmlElement(ElementName = "EBELN")]
        public string EBELN { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Z1EDLBESTEL")]
    public class Z1EDLBESTEL
    {
        [XmlElement(ElementName = "BSTNR")]
        public string BSTNR { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Z1EDLPACKAGE keeps one string, DESCR, so free text of any length passes through unchanged.
    /// </summary>
    [XmlRoot(ElementName = "Z1EDLPACKAGE")]
    public class Z1EDLPACKAGE
    {
        [XmlElement(ElementName = "DESCR")]
        public string DESCR { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// E1EDL25 is one optional child of E1EDL24 whose element names all end in _BEZ; each is stored
    /// under the same name without the underscore.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL25")]
    public class E1EDL25
    {
        [XmlElement(ElementName = "LGORT_BEZ")]
        public string LGORTBEZ { get; set; }
        [XmlElement(ElementName = "LADGR_BEZ")]
        public string LADGRBEZ { get; set; }
        [XmlElement(ElementName = "TRAGR_BEZ")]
        public string TRAGRBEZ { get; set; }
        [XmlElement(ElementName = "VKBUR_BEZ")]
        public string VKBURBEZ { get; set; }
        [XmlElement(ElementName = "VKGRP_BEZ")]
        public string VKGRPBEZ { get; set; }
        [XmlElement(ElementName = "VTWEG_BEZ")]
        public string VTWEGBEZ { get; set; }
        [XmlElement(ElementName = "SPART_BEZ")]
        public string SPARTBEZ { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// E1EDL27 is reached only through the E1EDL26 property, never directly from E1EDL24.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL27")]
    public class E1EDL27
    {
        [XmlElement(ElementName = "PSTYV_BEZ")]
        public string PSTYVBEZ { get; set; }
        [XmlElement(ElementName = "MATKL_BEZ")]
        public string MATKLBEZ { get; set; }
        [XmlElement(ElementName = "WERKS_BEZ")]
        public string WERKSBEZ { get; set; }
        [XmlElement(ElementName = "KVGR5_BEZ")]
        public string KVGR5BEZ { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// E1EDL26 carries ten string elements plus one optional E1EDL27, which stays null when that
    /// element is missing.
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
        [XmlElement(ElementName = "UMVKZ")]
        public string UMVKZ { get; set; }
        [XmlElement(ElementName = "UMVKN")]
        public string UMVKN { get; set; }
        [XmlElement(ElementName = "KZTLF")]
        public string KZTLF { get; set; }
        /// <summary>
        /// UEBTO and UNTTO are strings, so a value such as "10.0" is kept exactly as written and
        /// any numeric use needs parsing by the caller.
        /// </summary>
        [XmlElement(ElementName = "UEBTO")]
        public string UEBTO { get; set; }
        [XmlElement(ElementName = "UNTTO")]
        public string UNTTO { get; set; }
        [XmlElement(ElementName = "SOBKZ")]
        public string SOBKZ { get; set; }
        [XmlElement(ElementName = "KVGR5")]
        public string KVGR5 { get; set; }
        [XmlElement(ElementName = "E1EDL27")]
        public E1EDL27 E1EDL27 { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// E1EDL36 is reached only through E1EDL35 and holds five string elements.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL36")]
    public class E1EDL36
    {
        [XmlElement(ElementName = "STXT1")]
        public string STXT1 { get; set; }
        [XmlElement(ElementName = "EXPRF_BEZ")]
        public string EXPRFBEZ { get; set; }
        [XmlElement(ElementName = "EXART_BEZ")]
        public string EXARTBEZ { get; set; }
        [XmlElement(ElementName = "HERKL_BEZ")]
        public string HERKLBEZ { get; set; }
        [XmlElement(ElementName = "HERKR_BEZ")]
        public string HERKRBEZ { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// E1EDL35 holds E1EDL36 the same way E1EDL26 holds E1EDL27: one optional nested element beside
    /// its plain values.
    /// </summary>
    [XmlRoot(ElementName = "E1EDL35")]
    public class E1EDL35
    {
        [XmlElement(ElementName = "STAWN")]
        public string STAWN { get; set; }
        [XmlElement(ElementName = "EXPRF")]
        public string EXPRF { get; set; }
        [XmlElement(ElementName = "EXART")]
        public string EXART { get; set; }
        [XmlElement(ElementName = "HERKL")]
        public string HERKL { get; set; }
        [XmlElement(ElementName = "HERKR")]
        public string HERKR { get; set; }
        /// <summary>
        /// GRWRT is a string, so a value like "1234.50" stays text until a caller parses it.
        /// </summary>
        [XmlElement(ElementName = "GRWRT")]
        public string GRWRT { get; set; }
        [XmlElement(ElementName = "E1EDL36")]
        public E1EDL36 E1EDL36 { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// E1EDL43 is one of three types E1EDL24 keeps as a list, so several E1EDL43 elements under one
    /// E1EDL24 are all kept, in document order.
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
    /// Unlike E1EDL43, E1EDL41 is bound to a single property on E1EDL24, not a list.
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
    /// E1TXTP9 has the same TDFORMAT and TDLINE shape as Z1EDLORDITMTXTLINE but is bound only
    /// inside E1TXTH9.
    /// </summary>
    [XmlRoot(ElementName = "E1TXTP9")]
    public class E1TXTP9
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
    /// E1TXTH9 is a list inside E1EDL24, and each instance holds its own list of E1TXTP9 followed
    /// by header values, the same layout as Z1EDLORDITMTXTHDR.
    /// </summary>
    [XmlRoot(ElementName = "E1TXTH9")]
    public class E1TXTH9
    {
        [XmlElement(ElementName = "E1TXTP9")]
        public List<E1TXTP9> E1TXTP9 { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
        [XmlElement(ElementName = "TDOBJECT")]
        public string TDOBJECT { get; set; }
        [XmlElement(ElementName = "TDOBNAME")]
        public string TDOBNAME { get; set; }
        [XmlElement(ElementName = "TDID")]
        public string TDID { get; set; }
        [XmlElement(ElementName = "TDSPRAS")]
        public string TDSPRAS { get; set; }
        /// <summary>
        /// LANGUA_ISO in the XML binds to LANGUAISO; the header here has TDOBNAME where
        /// Z1EDLORDITMTXTHDR has TDNAME, so the two headers are not interchangeable.
        /// </summary>
        [XmlElement(ElementName = "LANGUA_ISO")]
        public string LANGUAISO { get; set; }
    }

    /// <summary>
    /// E1EDL24 binds 29 string elements, eleven single child objects and three lists; a caller
    /// reading one usually works through its nested properties, checking each for null.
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
        [XmlElement(ElementName = "ARKTX")]
        public string ARKTX { get; set; }
        [XmlElement(ElementName = "MATKL")]
        public string MATKL { get; set; }
        [XmlElement(ElementName = "WERKS")]
        public string WERKS { get; set; }
        [XmlElement(ElementName = "LGORT")]
        public string LGORT { get; set; }
        /// <summary>
        /// Quantities such as LFIMG stay strings, so "1.000" and "1" differ under any string
        /// comparison.
        /// </summary>
        [XmlElement(ElementName = "LFIMG")]
        public string LFIMG { get; set; }
        [XmlElement(ElementName = "VRKME")]
        public string VRKME { get; set; }
        [XmlElement(ElementName = "LGMNG")]
        public string LGMNG { get; set; }
        [XmlElement(ElementName = "MEINS")]
        public string MEINS { get; set; }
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
        [XmlElement(ElementName = "VKGRP")]
        public string VKGRP { get; set; }
        [XmlElement(ElementName = "VTWEG")]
        public string VTWEG { get; set; }
        [XmlElement(ElementName = "SPART")]
        public string SPART { get; set; }
        [XmlElement(ElementName = "GRKOR")]
        public string GRKOR { get; set; }
        [XmlElement(ElementName = "POSEX")]
        public string POSEX { get; set; }
        [XmlElement(ElementName = "VFDAT")]
        public string VFDAT { get; set; }
        /// <summary>
        /// EXPIRY_DATE_EXT and EXPIRY_DATE_EXT_B are distinct elements with distinct properties; a
        /// typo in either ElementName leaves that property null, because unmatched elements are
        /// skipped.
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
        [XmlElement(ElementName = "Z1EDLCARRIER")]
        public Z1EDLCARRIER Z1EDLCARRIER { get; set; }
        [XmlElement(ElementName = "Z1EDLCHARACT")]
        public Z1EDLCHARACT Z1EDLCHARACT { get; set; }
        /// <summary>
        /// The property shares its name with its type and element, and the serializer resolves it
        /// through ElementName, not through the type name.
        /// </summary>
        [XmlElement(ElementName = "Z1EDL24")]
        public Z1EDL24 Z1EDL24 { get; set; }
        /// <summary>
        /// Null or empty when no Z1EDLORDITMTXTHDR element is present, so callers should guard
        /// before iterating.
        /// </summary>
        [XmlElement(ElementName = "Z1EDLORDITMTXTHDR")]
        public List<Z1EDLORDITMTXTHDR> Z1EDLORDITMTXTHDR { get; set; }
        [XmlElement(ElementName = "Z1EDLSORDER")]
        public Z1EDLSORDER Z1EDLSORDER { get; set; }
        [XmlElement(ElementName = "Z1EDLTORDER")]
        public Z1EDLTORDER Z1EDLTORDER { get; set; }
        [XmlElement(ElementName = "Z1EDLBESTEL")]
        public Z1EDLBESTEL Z1EDLBESTEL { get; set; }
        [XmlElement(ElementName = "Z1EDLPACKAGE")]
        public Z1EDLPACKAGE Z1EDLPACKAGE { get; set; }
        [XmlElement(ElementName = "E1EDL25")]
        public E1EDL25 E1EDL25 { get; set; }
        [XmlElement(ElementName = "E1EDL26")]
        public E1EDL26 E1EDL26 { get; set; }
        [XmlElement(ElementName = "E1EDL35")]
        public E1EDL35 E1EDL35 { get; set; }
        /// <summary>
        /// Repeated E1EDL43 elements may be interleaved with other children in the input; the
        /// serializer still collects them all into this one list.
        /// </summary>
        [XmlElement(ElementName = "E1EDL43")]
        public List<E1EDL43> E1EDL43 { get; set; }
        [XmlElement(ElementName = "E1EDL41")]
        public E1EDL41 E1EDL41 { get; set; }
        /// <summary>
        /// Each E1TXTH9 instance keeps its own E1TXTP9 list, so lines from different headers never
        /// mix.
        /// </summary>
        [XmlElement(ElementName = "E1TXTH9")]
        public List<E1TXTH9> E1TXTH9 { get; set; }
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
        [XmlText]
        public string Text { get; set; }
    }
}
