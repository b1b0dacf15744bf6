/*
 * Root wrapper for ZDELTRANS_HAZ XML, holding a single IDOC element.
 */
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX
{
    [XmlRoot(ElementName = "ZDELTRANS_HAZ")]
    public class ZDELTRANSHAZ
    {
        [XmlElement(ElementName = "IDOC")]
        public IDOC IDOC { get; set; }
    }
}
