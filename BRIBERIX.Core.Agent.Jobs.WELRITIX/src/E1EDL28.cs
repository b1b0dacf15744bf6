/*
 * Binds an E1EDL28 element for XmlSerializer. Four string children, the SEGMENT attribute and
 * direct text sit beside one nested E1EDL29 object.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDL28")]
public class E1EDL28 { 

	[XmlElement(ElementName="ROUTE")] 
	public string ROUTE { get; set; } 

	[XmlElement(ElementName="VSART")] 
	public string VSART { get; set; } 

	[XmlElement(ElementName="ROUID")] 
	public string ROUID { get; set; } 

	[XmlElement(ElementName="DISTZ")] 
	public string DISTZ { get; set; } 

	/// <summary>
	/// Nested E1EDL29 object, null when the child is absent, so read it only after a null check.
	/// </summary>
	[XmlElement(ElementName="E1EDL29")] 
	public E1EDL29 E1EDL29 { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
