/*
 * Binds an E1EDL22 element for XmlSerializer, with five *_BEZ string children plus the SEGMENT
 * attribute and direct text.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDL22")]
public class E1EDL22 { 

	/// <summary>
	/// Each value is taken as raw text, and a missing child leaves only its own property null.
	/// </summary>
	[XmlElement(ElementName="VSTEL_BEZ")] 
	public string VSTELBEZ { get; set; } 

	[XmlElement(ElementName="VKORG_BEZ")] 
	public string VKORGBEZ { get; set; } 

	[XmlElement(ElementName="INCO1_BEZ")] 
	public string INCO1BEZ { get; set; } 

	[XmlElement(ElementName="ROUTE_BEZ")] 
	public string ROUTEBEZ { get; set; } 

	[XmlElement(ElementName="VSBED_BEZ")] 
	public string VSBEDBEZ { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
