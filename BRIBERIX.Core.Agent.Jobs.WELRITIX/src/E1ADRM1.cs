/*
 * Maps one E1ADRM1 XML element onto string properties for XmlSerializer. Each listed child
 * element, the SEGMENT attribute and any loose text lands in its own property. A missing element
 * leaves its property null.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1ADRM1")]
public class E1ADRM1 { 

	/// <summary>
	/// The serializer matches on ElementName, not the property name, which drops the underscore
	/// (PARTNER_Q becomes PARTNERQ). A property can be renamed alone, but ElementName must track
	/// the XML.
	/// </summary>
	[XmlElement(ElementName="PARTNER_Q")] 
	public string PARTNERQ { get; set; } 

	[XmlElement(ElementName="PARTNER_ID")] 
	public string PARTNERID { get; set; } 

	[XmlElement(ElementName="LANGUAGE")] 
	public string LANGUAGE { get; set; } 

	[XmlElement(ElementName="NAME1")] 
	public string NAME1 { get; set; } 

	[XmlElement(ElementName="STREET1")] 
	public string STREET1 { get; set; } 

	[XmlElement(ElementName="POSTL_COD1")] 
	public string POSTLCOD1 { get; set; } 

	[XmlElement(ElementName="CITY1")] 
	public string CITY1 { get; set; } 

	[XmlElement(ElementName="CITY2")] 
	public string CITY2 { get; set; } 

	[XmlElement(ElementName="TELEFAX")] 
	public string TELEFAX { get; set; } 

	[XmlElement(ElementName="E_MAIL")] 
	public string EMAIL { get; set; } 

	[XmlElement(ElementName="COUNTRY1")] 
	public string COUNTRY1 { get; set; } 

	[XmlElement(ElementName="REGION")] 
	public string REGION { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	/// <summary>
	/// Receives character data sitting directly inside the element rather than in any child
	/// element.
	/// </summary>
	[XmlText] 
	public string Text { get; set; } 

	/// <summary>
	/// Declared after Text, so on output NAME2, HOUSE_SUPL and TELEPHONE1 are written after REGION,
	/// because declaration order sets the write order.
	/// </summary>
	[XmlElement(ElementName="NAME2")] 
	public string NAME2 { get; set; } 

	[XmlElement(ElementName="HOUSE_SUPL")] 
	public string HOUSESUPL { get; set; } 

	[XmlElement(ElementName="TELEPHONE1")] 
	public string TELEPHONE1 { get; set; } 
}

}
