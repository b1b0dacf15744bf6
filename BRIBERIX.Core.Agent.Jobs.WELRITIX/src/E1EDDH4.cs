/*
 * Binds an E1EDDH4 element for XmlSerializer: string header fields, one nested E1EDDP4 object, the
 * SEGMENT attribute and direct text.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDDH4")]
public class E1EDDH4 { 

	[XmlElement(ElementName="TDOBJECT")] 
	public string TDOBJECT { get; set; } 

	[XmlElement(ElementName="TDOBNAME")] 
	public string TDOBNAME { get; set; } 

	[XmlElement(ElementName="TDID")] 
	public string TDID { get; set; } 

	[XmlElement(ElementName="LANGUA_ISO")] 
	public string LANGUAISO { get; set; } 

	[XmlElement(ElementName="PHRSEL")] 
	public string PHRSEL { get; set; } 

	[XmlElement(ElementName="TABNAME")] 
	public string TABNAME { get; set; } 

	[XmlElement(ElementName="FIELDNAME")] 
	public string FIELDNAME { get; set; } 

	[XmlElement(ElementName="LANGUA_PHR")] 
	public string LANGUAPHR { get; set; } 

	/// <summary>
	/// A single object, unlike the list E1EDDH3 keeps for E1EDDP3, so only one E1EDDP4 child is
	/// modelled. It stays null when the child is absent.
	/// </summary>
	[XmlElement(ElementName="E1EDDP4")] 
	public E1EDDP4 E1EDDP4 { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
