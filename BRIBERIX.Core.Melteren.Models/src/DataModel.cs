/*
 * Defines classes that XmlSerializer maps onto XML row sets. Each row class mirrors one repeated
 * element, and each result class, rooted at a NewDataSet element, holds those rows as a list. When
 * a document is deserialized with a serializer built for one result type, the root is read first.
 * Each child element with the matching name then becomes one row object, and each of its fields is
 * converted by its declared property type. The result classes share the same root name, so the
 * root alone does not tell which kind of rows a document holds, and the caller must choose the
 * result type before reading.
 */
using BRIBERIX.Core.Models.Niteowl;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Melteren.Models
{
    /// <summary>
    /// Holds only the space attribute of its element. There is no XmlText or element member, so any
    /// text or child content inside the element is skipped when reading and lost on a round trip.
    /// The XmlRoot name applies only when this type is serialized on its own; inside
    /// ContractDetailsModel, the XmlElement on the property sets the name.
    /// </summary>
    [XmlRoot(ElementName = "LF10D_FMLA")]
    public class LF10DFMLA
    {
        /// <summary>
        /// No Namespace is given, so this binds only to an attribute named space that has no
        /// prefix. An attribute in a namespace with that local name is not matched, and the
        /// property stays null.
        /// </summary>
        [XmlAttribute(AttributeName = "space")]
        public string Space { get; set; }
    }

    /// <summary>
    /// One row of the LF10D list read into ContractDetailsResult. Numeric, boolean and date
    /// properties are value types. If the element is absent, the property keeps 0, false or
    /// DateTime.MinValue. If the element is present but empty, it cannot be converted and the whole
    /// deserialization throws. String properties are null when their element is absent.
    /// </summary>
    [XmlRoot(ElementName = "LF10D")]
    public class ContractDetailsModel
    {
        /// <summary>
        /// Parsed as an integer by XML rules, so text such as 12.0, or a value beyond the Int32
        /// range, makes the read fail.
        /// </summary>
        [XmlElement(ElementName = "LF10D_ID")]
        public int LF10DID { get; set; }
        [XmlElement(ElementName = "LF10D_LINK")]
        public int LF10DLINK { get; set; }
        [XmlElement(ElementName = "LF10D_MATL")]
        public string LF10DMATL { get; set; }
        /// <summary>
        /// Double fields are read with invariant-culture XML rules: a decimal point is required and
        /// a comma separator fails. INF, -INF and NaN are accepted.
        /// </summary>
        [XmlElement(ElementName = "LF10D_RATE")]
        public double LF10DRATE { get; set; }
        [XmlElement(ElementName = "LF10D_BUOM")]
        public string LF10DBUOM { get; set; }
        [XmlElement(ElementName = "LF10D_TUOM")]
        public string LF10DTUOM { get; set; }
        [XmlElement(ElementName = "LF10D_BQTY")]
        public double LF10DBQTY { get; set; }
        [XmlElement(ElementName = "LF10D_TQTY")]
        public double LF10DTQTY { get; set; }
        [XmlElement(ElementName = "LF10D_BAMT")]
        public double LF10DBAMT { get; set; }
        [XmlElement(ElementName = "LF10D_MIN")]
        public double LF10DMIN { get; set; }
        [XmlElement(ElementName = "LF10D_MAX")]
        public double LF10DMAX { get; set; }
        /// <summary>
        /// Stays null when the element is absent. When the element is present, a new LF10DFMLA is
        /// created even if it has no space attribute.
        /// </summary>
        [XmlElement(ElementName = "LF10D_FMLA")]
        public LF10DFMLA LF10DFMLA { get; set; }
        /// <summary>
        /// The text must be in XML Schema dateTime form (year-month-day, then T and a time, with an
        /// optional offset); other date layouts fail the read.
        /// </summary>
        [XmlElement(ElementName = "LF10D_EFFD")]
        public DateTime LF10DEFFD { get; set; }
        [XmlElement(ElementName = "LF10D_PRICETYPE")]
        public string LF10DPRICETYPE { get; set; }
        [XmlElement(ElementName = "LF10D_MAXQ")]
        public double LF10DMAXQ { get; set; }
        [XmlElement(ElementName = "LF10D_QTY")]
        public double LF10DQTY { get; set; }
        /// <summary>
        /// Under XML boolean rules only true, false, 1 and 0 are accepted; words such as Yes or an
        /// empty element fail the read.
        /// </summary>
        [XmlElement(ElementName = "LF10D_LEED")]
        public bool LF10DLEED { get; set; }
        /// <summary>
        /// XML names are case-sensitive, so this lowercase name must match the incoming element
        /// exactly; an element spelled LM04_DESC would be ignored.
        /// </summary>
        [XmlElement(ElementName = "lm04_desc")]
        public string Lm04Desc { get; set; }
        /// <summary>
        /// These four attributes appear on every row type here. None carries a namespace, so each
        /// binds only to an attribute of that local name with no prefix.
        /// </summary>
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
        /// <summary>
        /// A missing rowOrder attribute leaves 0, and a non-integer value fails the read.
        /// </summary>
        [XmlAttribute(AttributeName = "rowOrder")]
        public int RowOrder { get; set; }
        [XmlAttribute(AttributeName = "msdata")]
        public string Msdata { get; set; }
        [XmlAttribute(AttributeName = "diffgr")]
        public string Diffgr { get; set; }
        /// <summary>
        /// Collects character data written directly inside the row element, outside any child
        /// element.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Read it with a serializer built for this type. A document of another row kind under the same
    /// NewDataSet root is not rejected here; its rows simply fail to match.
    /// </summary>
    [XmlRoot(ElementName = "NewDataSet")]
    public class ContractDetailsResult : INiteowlContractDetailsResult
    {
        /// <summary>
        /// Because XmlElement is on a list, each LF10D child of the root becomes one item, with no
        /// wrapping element. Children with other names are skipped, so they add nothing to this
        /// list rather than causing an error.
        /// </summary>
        [XmlElement(ElementName = "LF10D")]
        public List<ContractDetailsModel> ContractDetails { get; set; }
        /// <summary>
        /// Receives character data placed directly under the root, between row elements.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Row type for the Contracts list, bound to LF10H elements. Its int, DateTime and bool fields
    /// follow the same absent-or-empty rules as ContractDetailsModel.
    /// </summary>
    [XmlRoot(ElementName = "LF10H")]
    public class ContractModel
    {
        [XmlElement(ElementName = "LF10H_ID")]
        public int LF10HID { get; set; }
        [XmlElement(ElementName = "LF10H_DESC")]
        public string LF10HDESC { get; set; }
        /// <summary>
        /// The two DateTime fields are parsed independently, and nothing here checks how they
        /// relate.
        /// </summary>
        [XmlElement(ElementName = "LF10H_SDTE")]
        public DateTime LF10HSDTE { get; set; }
        [XmlElement(ElementName = "LF10H_EDTE")]
        public DateTime LF10HEDTE { get; set; }
        [XmlElement(ElementName = "LF10H_CASH")]
        public bool LF10HCASH { get; set; }
        [XmlElement(ElementName = "LF10H_INBOUND")]
        public bool LF10HINBOUND { get; set; }
        [XmlElement(ElementName = "LF10H_NOTE")]
        public string LF10HNOTE { get; set; }
        [XmlElement(ElementName = "LF10H_CUST")]
        public string LF10HCUST { get; set; }
        [XmlElement(ElementName = "LF10H_WSTC")]
        public string LF10HWSTC { get; set; }
        [XmlElement(ElementName = "LF10H_ORIG")]
        public string LF10HORIG { get; set; }
        /// <summary>
        /// Held as text, so numeric-looking content is kept as written and never fails conversion.
        /// </summary>
        [XmlElement(ElementName = "LF10H_LRATE")]
        public string LF10HLRATE { get; set; }
        [XmlElement(ElementName = "LF10H_SREP")]
        public string LF10HSREP { get; set; }
        [XmlElement(ElementName = "LF10H_SW")]
        public bool LF10HSW { get; set; }
        [XmlElement(ElementName = "LF10H_SWPERM")]
        public bool LF10HSWPERM { get; set; }
        [XmlElement(ElementName = "LF10H_PREP")]
        public string LF10HPREP { get; set; }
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

    /// <summary>
    /// LF10H children of the root fill Contracts; other children are ignored.
    /// </summary>
    [XmlRoot(ElementName = "NewDataSet")]
    public class ContractResult : INiteowlContractResult
    {
        [XmlElement(ElementName = "LF10H")]
        public List<ContractModel> Contracts { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Bound to TR02LF elements. Only the ID, date and search fields are typed, so only those can
    /// fail conversion.
    /// </summary>
    [XmlRoot(ElementName = "TR02LF")]
    public class ContainerModel
    {
        [XmlElement(ElementName = "TR02LF_ID")]
        public int TR02LFID { get; set; }
        [XmlElement(ElementName = "TR02LF_DESC")]
        public string TR02LFDESC { get; set; }
        /// <summary>
        /// Kept as a string, unlike the double tare on VehicleModel, so code that needs a number
        /// must parse it itself.
        /// </summary>
        [XmlElement(ElementName = "TR02LF_TARE")]
        public string TR02LFTARE { get; set; }
        [XmlElement(ElementName = "TR02LF_TDTE")]
        public DateTime TR02LFTDTE { get; set; }
        [XmlElement(ElementName = "TR02LF_SIZE")]
        public string TR02LFSIZE { get; set; }
        [XmlElement(ElementName = "TR02LF_UOM")]
        public string TR02LFUOM { get; set; }
        [XmlElement(ElementName = "TR02LF_NUMB")]
        public string TR02LFNUMB { get; set; }
        [XmlElement(ElementName = "TR02LF_TUOM")]
        public string TR02LFTUOM { get; set; }
        [XmlElement(ElementName = "TR02LF_SEARCH")]
        public int TR02LFSEARCH { get; set; }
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

    /// <summary>
    /// Fills Containers from TR02LF children of a NewDataSet root.
    /// </summary>
    [XmlRoot(ElementName = "NewDataSet")]
    public class ContainerResult : INiteowlContainerResult
    {
        [XmlElement(ElementName = "TR02LF")]
        public List<ContainerModel> Containers { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Bound to CM03 elements. The customer number is an int, so leading zeros in its text are not
    /// kept when the row is written back.
    /// </summary>
    [XmlRoot(ElementName = "CM03")]
    public class CustomerModel
    {
        [XmlElement(ElementName = "CM03_CUST")]
        public int CM03CUST { get; set; }
        [XmlElement(ElementName = "CM03_NAME")]
        public string CM03NAME { get; set; }
        [XmlElement(ElementName = "CM03_CUSTTYPE")]
        public string CM03CUSTTYPE { get; set; }
        [XmlElement(ElementName = "CM03_ADD1")]
        public string CM03ADD1 { get; set; }
        [XmlElement(ElementName = "CM03_CITY")]
        public string CM03CITY { get; set; }
        [XmlElement(ElementName = "CM03_STAT")]
        public string CM03STAT { get; set; }
        [XmlElement(ElementName = "CM03_PZIP")]
        public string CM03PZIP { get; set; }
        [XmlElement(ElementName = "CM03_PHON")]
        public string CM03PHON { get; set; }
        [XmlElement(ElementName = "CM03_FAX")]
        public string CM03FAX { get; set; }
        [XmlElement(ElementName = "CM03_SREP")]
        public string CM03SREP { get; set; }
        [XmlElement(ElementName = "CM03_AGRE")]
        public string CM03AGRE { get; set; }
        [XmlElement(ElementName = "CM03_ALPH")]
        public string CM03ALPH { get; set; }
        [XmlElement(ElementName = "CM03_ICHG")]
        public bool CM03ICHG { get; set; }
        /// <summary>
        /// Omitting this element leaves DateTime.MinValue, while an empty element fails the read.
        /// </summary>
        [XmlElement(ElementName = "CM03_CDTE")]
        public DateTime CM03CDTE { get; set; }
        [XmlElement(ElementName = "CM03_CRED")]
        public string CM03CRED { get; set; }
        [XmlElement(ElementName = "CM03_WARN")]
        public string CM03WARN { get; set; }
        [XmlElement(ElementName = "CM03_CARR")]
        public string CM03CARR { get; set; }
        [XmlElement(ElementName = "CM03_TXJU")]
        public string CM03TXJU { get; set; }
        [XmlElement(ElementName = "CM03_CURR")]
        public string CM03CURR { get; set; }
        /// <summary>
        /// The five numbered fields are plain strings, with no typing or checks.
        /// </summary>
        [XmlElement(ElementName = "CM03_FLD1")]
        public string CM03FLD1 { get; set; }
        [XmlElement(ElementName = "CM03_FLD2")]
        public string CM03FLD2 { get; set; }
        [XmlElement(ElementName = "CM03_FLD3")]
        public string CM03FLD3 { get; set; }
        [XmlElement(ElementName = "CM03_FLD4")]
        public string CM03FLD4 { get; set; }
        [XmlElement(ElementName = "CM03_FLD5")]
        public string CM03FLD5 { get; set; }
        /// <summary>
        /// Most fields from here on are bool, and each accepts only the XML boolean forms.
        /// </summary>
        [XmlElement(ElementName = "CM03_CONTRACTSIGNED")]
        public bool CM03CONTRACTSIGNED { get; set; }
        [XmlElement(ElementName = "CM03_BILLTO")]
        public string CM03BILLTO { get; set; }
        [XmlElement(ElementName = "CM03_COD")]
        public bool CM03COD { get; set; }
        [XmlElement(ElementName = "CM03_SURCHARGEEXEMPTION")]
        public bool CM03SURCHARGEEXEMPTION { get; set; }
        [XmlElement(ElementName = "CM03_ODUL")]
        public bool CM03ODUL { get; set; }
        [XmlElement(ElementName = "CM03_NATIONAL")]
        public bool CM03NATIONAL { get; set; }
        [XmlElement(ElementName = "CM03_CASHACCT")]
        public bool CM03CASHACCT { get; set; }
        [XmlElement(ElementName = "CM03_GLOB")]
        public bool CM03GLOB { get; set; }
        [XmlElement(ElementName = "CM03_ADDVERI")]
        public bool CM03ADDVERI { get; set; }
        [XmlElement(ElementName = "CM03_GENCASHACCT")]
        public bool CM03GENCASHACCT { get; set; }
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

    /// <summary>
    /// Fills Customers from CM03 children of a NewDataSet root.
    /// </summary>
    [XmlRoot(ElementName = "NewDataSet")]
    public class CustomerResult : INiteowlCustomerResult
    {
        [XmlElement(ElementName = "CM03")]
        public List<CustomerModel> Customers { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Every element property is a string, so no field of an LM01 row can fail conversion; numeric
    /// or flag-like values stay as raw text. Only the rowOrder attribute is parsed as a number.
    /// </summary>
    [XmlRoot(ElementName = "LM01")]
    public class FacilityCodeModel
    {
        [XmlElement(ElementName = "LM01_DSTE")]
        public string LM01DSTE { get; set; }
        [XmlElement(ElementName = "LM01_NAME")]
        public string LM01NAME { get; set; }
        [XmlElement(ElementName = "LM01_STRT")]
        public string LM01STRT { get; set; }
        [XmlElement(ElementName = "LM01_CITY")]
        public string LM01CITY { get; set; }
        [XmlElement(ElementName = "LM01_STAT")]
        public string LM01STAT { get; set; }
        [XmlElement(ElementName = "LM01_PZIP")]
        public string LM01PZIP { get; set; }
        [XmlElement(ElementName = "LM01_NOTE")]
        public string LM01NOTE { get; set; }
        [XmlElement(ElementName = "LM01_ACTIVE")]
        public string LM01ACTIVE { get; set; }
        /// <summary>
        /// Unlike the contract, container, customer and vehicle rows, the ID here is a string, so
        /// it is stored and compared as text.
        /// </summary>
        [XmlElement(ElementName = "LM01_ID")]
        public string LM01ID { get; set; }
        [XmlElement(ElementName = "LM01_ADD2")]
        public string LM01ADD2 { get; set; }
        [XmlElement(ElementName = "LM01_ADD3")]
        public string LM01ADD3 { get; set; }
        [XmlElement(ElementName = "LM01_PHON")]
        public string LM01PHON { get; set; }
        [XmlElement(ElementName = "LM01_FAX")]
        public string LM01FAX { get; set; }
        [XmlElement(ElementName = "LM01_EMAIL")]
        public string LM01EMAIL { get; set; }
        [XmlElement(ElementName = "LM01_CASH")]
        public string LM01CASH { get; set; }
        [XmlElement(ElementName = "LM01_DISPLAY")]
        public string LM01DISPLAY { get; set; }
        [XmlElement(ElementName = "LM01_RND")]
        public string LM01RND { get; set; }
        [XmlElement(ElementName = "LM01_MINS")]
        public string LM01MINS { get; set; }
        [XmlElement(ElementName = "LM01_DPST")]
        public string LM01DPST { get; set; }
        [XmlElement(ElementName = "LM01_TRPT")]
        public string LM01TRPT { get; set; }
        [XmlElement(ElementName = "LM01_DRPT")]
        public string LM01DRPT { get; set; }
        [XmlElement(ElementName = "LM01_BRPT")]
        public string LM01BRPT { get; set; }
        [XmlElement(ElementName = "LM01_DMAX")]
        public string LM01DMAX { get; set; }
        [XmlElement(ElementName = "LM01_STIME")]
        public string LM01STIME { get; set; }
        [XmlElement(ElementName = "LM01_MAXW")]
        public string LM01MAXW { get; set; }
        [XmlElement(ElementName = "LM01_MAXA")]
        public string LM01MAXA { get; set; }
        [XmlElement(ElementName = "LM01_RUOM")]
        public string LM01RUOM { get; set; }
        [XmlElement(ElementName = "LM01_OWN")]
        public string LM01OWN { get; set; }
        [XmlElement(ElementName = "LM01_VUOM")]
        public string LM01VUOM { get; set; }
        [XmlElement(ElementName = "LM01_CUOM")]
        public string LM01CUOM { get; set; }
        [XmlElement(ElementName = "LM01_OBWEIGHT")]
        public string LM01OBWEIGHT { get; set; }
        [XmlElement(ElementName = "LM01_ADT1RPT")]
        public string LM01ADT1RPT { get; set; }
        [XmlElement(ElementName = "LM01_ADT2RPT")]
        public string LM01ADT2RPT { get; set; }
        [XmlElement(ElementName = "LM01_DCASH")]
        public string LM01DCASH { get; set; }
        [XmlElement(ElementName = "LM01_2UP")]
        public string LM012UP { get; set; }
        [XmlElement(ElementName = "LM01_FBTQ")]
        public string LM01FBTQ { get; set; }
        [XmlElement(ElementName = "LM01_RECYCLERY")]
        public string LM01RECYCLERY { get; set; }
        [XmlElement(ElementName = "LM01_DMAXP")]
        public string LM01DMAXP { get; set; }
        /// <summary>
        /// This mixed-case name must match the element exactly, because XML names are
        /// case-sensitive.
        /// </summary>
        [XmlElement(ElementName = "lm01_disallowMW")]
        public string Lm01DisallowMW { get; set; }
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

    [XmlRoot(ElementName = "NewDataSet")]
    public class FacilityCodeResult : INiteowlFacilityCodeResult
    {
        [XmlElement(ElementName = "LM01")]
        public List<FacilityCodeModel> FacilityCodes { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Bound to arprefs elements, and OriginCodeResult uses the same name for its list items.
    /// </summary>
    [XmlRoot(ElementName = "arprefs")]
    public class OriginCodeModel
    {
        [XmlElement(ElementName = "CD24_CODE")]
        public string CD24CODE { get; set; }
        [XmlElement(ElementName = "CD24_DESC")]
        public string CD24DESC { get; set; }
        [XmlElement(ElementName = "CD24_TYPE")]
        public string CD24TYPE { get; set; }
        /// <summary>
        /// The only typed element field in this row; an empty CD24_ACTIVE element fails the read.
        /// </summary>
        [XmlElement(ElementName = "CD24_ACTIVE")]
        public bool CD24ACTIVE { get; set; }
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

    [XmlRoot(ElementName = "NewDataSet")]
    public class OriginCodeResult : INiteowlOriginCodeResult
    {
        /// <summary>
        /// Each arprefs child of the root becomes one item here.
        /// </summary>
        [XmlElement(ElementName = "arprefs")]
        public List<OriginCodeModel> OriginCodes { get; set; }
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// Bound to TR01LF elements. It mixes int, double, bool and DateTime fields, so it has the most
    /// places where empty element text can make the read fail.
    /// </summary>
    [XmlRoot(ElementName = "TR01LF")]
    public class VehicleModel
    {
        [XmlElement(ElementName = "TR01LF_ID")]
        public int TR01LFID { get; set; }
        [XmlElement(ElementName = "TR01LF_NUMB")]
        public string TR01LFNUMB { get; set; }
        /// <summary>
        /// Declared as Object, so without an xsi:type attribute XmlSerializer stores the element's
        /// content as an XmlNode array rather than a string. Callers must inspect those nodes to
        /// get the text.
        /// </summary>
        [XmlElement(ElementName = "TR01LF_LICN")]
        public Object TR01LFLICN { get; set; }
        [XmlElement(ElementName = "TR01LF_DESC")]
        public string TR01LFDESC { get; set; }
        [XmlElement(ElementName = "TR01LF_TYPE")]
        public string TR01LFTYPE { get; set; }
        [XmlElement(ElementName = "TR01LF_CONT")]
        public bool TR01LFCONT { get; set; }
        /// <summary>
        /// Parsed as a double with invariant XML rules, unlike the string tare on ContainerModel.
        /// </summary>
        [XmlElement(ElementName = "TR01LF_TARE")]
        public double TR01LFTARE { get; set; }
        [XmlElement(ElementName = "TR01LF_CUST")]
        public int TR01LFCUST { get; set; }
        [XmlElement(ElementName = "TR01LF_JOB")]
        public int TR01LFJOB { get; set; }
        [XmlElement(ElementName = "TR01LF_ORIG")]
        public int TR01LFORIG { get; set; }
        [XmlElement(ElementName = "TR01LF_SIZE")]
        public double TR01LFSIZE { get; set; }
        [XmlElement(ElementName = "TR01LF_UOM")]
        public string TR01LFUOM { get; set; }
        [XmlElement(ElementName = "TR01LF_LOADS")]
        public int TR01LFLOADS { get; set; }
        [XmlElement(ElementName = "TR01LF_DAYS")]
        public int TR01LFDAYS { get; set; }
        [XmlElement(ElementName = "TR01LF_COUN")]
        public int TR01LFCOUN { get; set; }
        [XmlElement(ElementName = "TR01LF_SEARCH")]
        public int TR01LFSEARCH { get; set; }
        [XmlElement(ElementName = "TR01LF_HNUMB")]
        public int TR01LFHNUMB { get; set; }
        [XmlElement(ElementName = "TR01LF_DMAX")]
        public double TR01LFDMAX { get; set; }
        [XmlElement(ElementName = "TR01LF_DMAXUOM")]
        public string TR01LFDMAXUOM { get; set; }
        [XmlElement(ElementName = "TR01LF_TUOM")]
        public string TR01LFTUOM { get; set; }
        [XmlElement(ElementName = "TR01LF_TDTE")]
        public DateTime TR01LFTDTE { get; set; }
        [XmlElement(ElementName = "TR01LF_BTICK")]
        public bool TR01LFBTICK { get; set; }
        [XmlElement(ElementName = "TR01LF_ACTIVE")]
        public bool TR01LFACTIVE { get; set; }
        /// <summary>
        /// Like TR01LFLICN, read as an XmlNode array unless the element carries an xsi:type.
        /// </summary>
        [XmlElement(ElementName = "TR01LF_MESSAGE")]
        public Object TR01LFMESSAGE { get; set; }
        [XmlElement(ElementName = "TR01LF_GENE")]
        public bool TR01LFGENE { get; set; }
        [XmlElement(ElementName = "TR01LF_SCALETARE")]
        public bool TR01LFSCALETARE { get; set; }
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

    /// <summary>
    /// Fills Vehicles from TR01LF children of a NewDataSet root.
    /// </summary>
    [XmlRoot(ElementName = "NewDataSet")]
    public class VehicleResults : INiteowlVehicleResults
    {
        [XmlElement(ElementName = "TR01LF")]
        public List<VehicleModel> Vehicles { get; set; }
        [XmlText]
        public string Text { get; set; }
    }
}
