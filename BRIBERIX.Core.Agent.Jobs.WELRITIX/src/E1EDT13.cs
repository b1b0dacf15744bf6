/*
 * Binds an E1EDT13 element for XmlSerializer: a QUALF string, ten further string children through
 * TZONE_END, the SEGMENT attribute and direct text.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDT13")]
public class E1EDT13 { 

	[XmlElement(ElementName="QUALF")] 
	public string QUALF { get; set; } 

	/// <summary>
	/// Each value from here through TZONE_END stays the raw string from the XML. Nothing here
	/// parses, combines or validates them, so format rules must be enforced elsewhere.
	/// </summary>
	[XmlElement(ElementName="NTANF")] 
	public string NTANF { get; set; } 

	[XmlElement(ElementName="NTANZ")] 
	public string NTANZ { get; set; } 

	[XmlElement(ElementName="NTEND")] 
	public string NTEND { get; set; } 

	[XmlElement(ElementName="NTENZ")] 
	public string NTENZ { get; set; } 

	[XmlElement(ElementName="TZONE_BEG")] 
	public string TZONEBEG { get; set; } 

	[XmlElement(ElementName="ISDD")] 
	public string ISDD { get; set; } 

	[XmlElement(ElementName="ISDZ")] 
	public string ISDZ { get; set; } 

	[XmlElement(ElementName="IEDD")] 
	public string IEDD { get; set; } 

	[XmlElement(ElementName="IEDZ")] 
	public string IEDZ { get; set; } 

	[XmlElement(ElementName="TZONE_END")] 
	public string TZONEEND { get; set; } 

	/// <summary>
	/// The SEGMENT attribute is read as a string like the elements, and it is omitted on output
	/// when null.
	/// </summary>
	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
