/*
 * Maps one product attribute to XML: code and variant flag as XML attributes, and name and value
 * as child elements of an attribute element.
 */
using System.Xml.Serialization;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
    [XmlType(TypeName = "attribute")]
    public class Attribute
    {
        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        [XmlAttribute(AttributeName = "variant")]
        public bool Variant { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "value")]
        public string Value { get; set; }
    }
}
