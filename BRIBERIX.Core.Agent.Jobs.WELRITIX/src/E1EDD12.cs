/*
 * Binds an E1EDD12 element for XmlSerializer, with one string property per listed child plus the
 * SEGMENT attribute and direct text.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDD12")]
public class E1EDD12 { 

	/// <summary>
	/// Every value stays a raw string, so nothing here is parsed or range-checked. A null property
	/// is left out when the object is written back to XML.
	/// </summary>
	[XmlElement(ElementName="FLTMP")] 
	public string FLTMP { get; set; } 

	[XmlElement(ElementName="TPFUN")] 
	public string TPFUN { get; set; } 

	[XmlElement(ElementName="VISCO")] 
	public string VISCO { get; set; } 

	[XmlElement(ElementName="UVISC")] 
	public string UVISC { get; set; } 

	[XmlElement(ElementName="STPRES")] 
	public string STPRES { get; set; } 

	[XmlElement(ElementName="USTPRE")] 
	public string USTPRE { get; set; } 

	[XmlElement(ElementName="STOPA")] 
	public string STOPA { get; set; } 

	[XmlElement(ElementName="DANLAB01")] 
	public string DANLAB01 { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
