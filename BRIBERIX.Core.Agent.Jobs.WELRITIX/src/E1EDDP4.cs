/*
 * The single nested object of E1EDDH4. It has the same four-string shape as E1EDDP3 but is a
 * separate type.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDDP4")]
public class E1EDDP4 { 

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
