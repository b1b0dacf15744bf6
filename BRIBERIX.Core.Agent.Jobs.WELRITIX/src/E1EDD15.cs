/*
 * Binds an E1EDD15 element for XmlSerializer, keeping its HPN1D child, SEGMENT attribute and
 * direct text as unparsed strings.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDD15")]
public class E1EDD15 { 

	[XmlElement(ElementName="HPN1D")] 
	public string HPN1D { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
