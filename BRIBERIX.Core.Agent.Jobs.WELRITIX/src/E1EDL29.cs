/*
 * Binds the E1EDL29 element nested in E1EDL28: two *_BEZ strings, the SEGMENT attribute and direct
 * text.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDL29")]
public class E1EDL29 { 

	[XmlElement(ElementName="ROUTE_BEZ")] 
	public string ROUTEBEZ { get; set; } 

	[XmlElement(ElementName="VSART_BEZ")] 
	public string VSARTBEZ { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
