/*
 * Maps one product image to an image XML element that has url and caption child elements.
 */
using System.Xml.Serialization;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
    [XmlType(TypeName = "image")]
    public class Image
    {
        [XmlElement(ElementName = "url")]
        public string Url { get; set; }

        [XmlElement(ElementName = "caption")]
        public string Caption { get; set; }
    }
}
