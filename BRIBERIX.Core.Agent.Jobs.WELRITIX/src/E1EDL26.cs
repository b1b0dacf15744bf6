/*
 * Binds an E1EDL26 element for XmlSerializer. Twelve string children, one nested E1EDL27 object,
 * the SEGMENT attribute and direct text are all held as properties.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDL26")]
public class E1EDL26 { 

	[XmlElement(ElementName="PSTYV")] 
	public string PSTYV { get; set; } 

	[XmlElement(ElementName="MATKL")] 
	public string MATKL { get; set; } 

	[XmlElement(ElementName="PRODH")] 
	public string PRODH { get; set; } 

	/// <summary>
	/// UMVKZ and UMVKN are separate strings, and nothing here combines or parses them into numbers.
	/// </summary>
	[XmlElement(ElementName="UMVKZ")] 
	public string UMVKZ { get; set; } 

	[XmlElement(ElementName="UMVKN")] 
	public string UMVKN { get; set; } 

	[XmlElement(ElementName="KZTLF")] 
	public string KZTLF { get; set; } 

	[XmlElement(ElementName="UEBTO")] 
	public string UEBTO { get; set; } 

	[XmlElement(ElementName="UNTTO")] 
	public string UNTTO { get; set; } 

	[XmlElement(ElementName="XCHBW")] 
	public string XCHBW { get; set; } 

	[XmlElement(ElementName="KZUMW")] 
	public string KZUMW { get; set; } 

	/// <summary>
	/// The XML names keep their underscores (MATNR_LONG, MATWA_LONG), while the properties drop
	/// them. Only ElementName has to match the XML.
	/// </summary>
	[XmlElement(ElementName="MATNR_LONG")] 
	public string MATNRLONG { get; set; } 

	[XmlElement(ElementName="MATWA_LONG")] 
	public string MATWALONG { get; set; } 

	/// <summary>
	/// Nested E1EDL27 object, left null when that child element is absent.
	/// </summary>
	[XmlElement(ElementName="E1EDL27")] 
	public E1EDL27 E1EDL27 { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
