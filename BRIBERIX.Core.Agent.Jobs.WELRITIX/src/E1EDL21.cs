/*
 * Binds an E1EDL21 element for XmlSerializer. Three string children, the SEGMENT attribute and
 * direct text sit beside one nested E1EDL23 object.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDL21")]
public class E1EDL21 { 

	[XmlElement(ElementName="LFART")] 
	public string LFART { get; set; } 

	[XmlElement(ElementName="LPRIO")] 
	public string LPRIO { get; set; } 

	[XmlElement(ElementName="TRAGR")] 
	public string TRAGR { get; set; } 

	/// <summary>
	/// Stays null when no E1EDL23 child is present, so check it before reading its fields.
	/// </summary>
	[XmlElement(ElementName="E1EDL23")] 
	public E1EDL23 E1EDL23 { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
