/*
 * Binds an E1EDD18 element for XmlSerializer. MIN_QUANT and MAX_QUANT arrive as separate strings,
 * and nothing here compares them.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDD18")]
public class E1EDD18 { 

	[XmlElement(ElementName="TRANSP_TYPE")] 
	public string TRANSPTYPE { get; set; } 

	[XmlElement(ElementName="MIN_QUANT")] 
	public string MINQUANT { get; set; } 

	[XmlElement(ElementName="MAX_QUANT")] 
	public string MAXQUANT { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
