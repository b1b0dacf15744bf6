/*
 * Binds an E1EDDH3 element for XmlSerializer. Header strings, the SEGMENT attribute and direct
 * text sit beside a list that collects the repeated E1EDDP3 children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDDH3")]
public class E1EDDH3 { 

	[XmlElement(ElementName="TDOBJECT")] 
	public string TDOBJECT { get; set; } 

	[XmlElement(ElementName="TDOBNAME")] 
	public string TDOBNAME { get; set; } 

	[XmlElement(ElementName="TDID")] 
	public string TDID { get; set; } 

	[XmlElement(ElementName="LANGUA_ISO")] 
	public string LANGUAISO { get; set; } 

	[XmlElement(ElementName="IDENTIFIER")] 
	public string IDENTIFIER { get; set; } 

	[XmlElement(ElementName="LANGUA_PHR")] 
	public string LANGUAPHR { get; set; } 

	/// <summary>
	/// XmlElement on a list flattens it, so each E1EDDP3 child, with no wrapper element around
	/// them, becomes one entry in document order.
	/// </summary>
	[XmlElement(ElementName="E1EDDP3")] 
	public List<E1EDDP3> E1EDDP3 { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 

	[XmlElement(ElementName="PHRSEL")] 
	public string PHRSEL { get; set; } 
}

}
