/*
 * Binds an E1EDD01 element for XmlSerializer: one NCDG child, the SEGMENT attribute and direct
 * text, each kept as a raw string.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDD01")]
public class E1EDD01 { 

	[XmlElement(ElementName="NCDG")] 
	public string NCDG { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
