/*
 * Binds an E1EDD17 element for XmlSerializer, with five string children plus the SEGMENT attribute
 * and direct text.
 */
using System.Xml.Serialization;
namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{  
[XmlRoot(ElementName="E1EDD17")]
public class E1EDD17 { 

	[XmlElement(ElementName="PRIO_ALTERN")] 
	public string PRIOALTERN { get; set; } 

	/// <summary>
	/// Kept as text, so the value is never converted to a number here and passes through in
	/// whatever format the XML holds.
	/// </summary>
	[XmlElement(ElementName="QUANT_OUT_PACK")] 
	public string QUANTOUTPACK { get; set; } 

	[XmlElement(ElementName="RECN_SUB")] 
	public string RECNSUB { get; set; } 

	[XmlElement(ElementName="RECN_CLASS")] 
	public string RECNCLASS { get; set; } 

	[XmlElement(ElementName="TRANSPORT_TYPE")] 
	public string TRANSPORTTYPE { get; set; } 

	[XmlAttribute(AttributeName="SEGMENT")] 
	public string SEGMENT { get; set; } 

	[XmlText] 
	public string Text { get; set; } 
}

}
