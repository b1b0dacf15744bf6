/*
 * One entry of the E1EDDH3 list: the TDFORMAT and TDLINE children, the SEGMENT attribute and
 * direct text, each kept as a string.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDDP3")]
public class E1EDDP3 { 

	[XmlElement(ElementName="TDFORMAT")] 
	public string TDFORMAT { get; set; } 

	[XmlElement(ElementName="TDLINE")] 
	public string TDLINE { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
