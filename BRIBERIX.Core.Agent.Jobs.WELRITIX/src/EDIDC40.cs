/*
 * Binds the EDI_DC40 element for XmlSerializer, with nineteen string children plus the SEGMENT
 * attribute and direct text. Every value, including numeric-looking ones, stays unparsed text.
 * Missing children leave their properties null, and null properties are skipped when writing.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
/// <summary>
/// The XML element is EDI_DC40 with an underscore, while the class is EDIDC40. The serializer
/// matches this ElementName, so renaming the class does not change the XML it reads.
/// </summary>
[XmlRoot(ElementName="EDI_DC40")]
public class EDIDC40 { 

	[XmlElement(ElementName="TABNAM")] 
	public string TABNAM { get; set; } 

	[XmlElement(ElementName="MANDT")] 
	public string MANDT { get; set; } 

	/// <summary>
	/// DOCNUM is a string, so any leading zeros in the XML survive unchanged, which a numeric type
	/// would drop.
	/// </summary>
	[XmlElement(ElementName="DOCNUM")] 
	public string DOCNUM { get; set; } 

	[XmlElement(ElementName="DOCREL")] 
	public string DOCREL { get; set; } 

	[XmlElement(ElementName="STATUS")] 
	public string STATUS { get; set; } 

	[XmlElement(ElementName="DIRECT")] 
	public string DIRECT { get; set; } 

	[XmlElement(ElementName="OUTMOD")] 
	public string OUTMOD { get; set; } 

	[XmlElement(ElementName="IDOCTYP")] 
	public string IDOCTYP { get; set; } 

	[XmlElement(ElementName="MESTYP")] 
	public string MESTYP { get; set; } 

	[XmlElement(ElementName="SNDPOR")] 
	public string SNDPOR { get; set; } 

	[XmlElement(ElementName="SNDPRT")] 
	public string SNDPRT { get; set; } 

	[XmlElement(ElementName="SNDPRN")] 
	public string SNDPRN { get; set; } 

	[XmlElement(ElementName="RCVPOR")] 
	public string RCVPOR { get; set; } 

	[XmlElement(ElementName="RCVPRT")] 
	public string RCVPRT { get; set; } 

	[XmlElement(ElementName="RCVPFC")] 
	public string RCVPFC { get; set; } 

	[XmlElement(ElementName="RCVPRN")] 
	public string RCVPRN { get; set; } 

	/// <summary>
	/// CREDAT and CRETIM are separate raw strings. No date or time type is built from them here, so
	/// any format passes through.
	/// </summary>
	[XmlElement(ElementName="CREDAT")] 
	public string CREDAT { get; set; } 

	[XmlElement(ElementName="CRETIM")] 
	public string CRETIM { get; set; } 

	[XmlElement(ElementName="SERIAL")] 
	public string SERIAL { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	/// <summary>
	/// Collects character data sitting directly inside EDI_DC40 rather than within one of its child
	/// elements.
	/// </summary>
	[XmlText] 
	public string Text { get; set; } 
}

}
