/*
 * Binds the E1EDL27 element nested in E1EDL26, with four *_BEZ string children plus the SEGMENT
 * attribute and direct text.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDL27")]
public class E1EDL27 { 

	[XmlElement(ElementName="PSTYV_BEZ")] 
	public string PSTYVBEZ { get; set; } 

	[XmlElement(ElementName="MATKL_BEZ")] 
	public string MATKLBEZ { get; set; } 

	[XmlElement(ElementName="PRODH_BEZ")] 
	public string PRODHBEZ { get; set; } 

	[XmlElement(ElementName="WERKS_BEZ")] 
	public string WERKSBEZ { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
