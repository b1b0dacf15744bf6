/*
 * Binds an E1EDL18 element for XmlSerializer, keeping its QUALF child, SEGMENT attribute and
 * direct text as unparsed strings.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDL18")]
public class E1EDL18 { 

	[XmlElement(ElementName="QUALF")] 
	public string QUALF { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
