/*
 * Deserializes a NewDataSet root, turning each LF04 child into a WasteGeneratorCodeModel in
 * WasteGeneratorCodes, and exposes the result through INiteowlWasteGeneratorCodeResults.
 */
using BRIBERIX.Core.Models.Niteowl;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Melteren.Models
{
    [XmlRoot(ElementName = "NewDataSet")]
    public class WasteGeneratorCodeResults : INiteowlWasteGeneratorCodeResults
    {
        [XmlElement(ElementName = "LF04")]
        public List<WasteGeneratorCodeModel> WasteGeneratorCodes { get; set; }
        [XmlText]
        public string Text { get; set; }
    }
}
