/*
 * Binds the E1EDL23 element nested in E1EDL21. As a property its name comes from E1EDL21's
 * XmlElement, and the XmlRoot here applies only when it is serialized on its own.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDL23")]
public class E1EDL23 { 

	[XmlElement(ElementName="LFART_BEZ")] 
	public string LFARTBEZ { get; set; } 

	[XmlElement(ElementName="LPRIO_BEZ")] 
	public string LPRIOBEZ { get; set; } 

	[XmlElement(ElementName="TRAGR_BEZ")] 
	public string TRAGRBEZ { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
