/*
 * Maps the variant group marker to a variantGroupInfo element that carries code and
 * useAsFixedProduct as XML attributes.
 */
using System.Xml.Serialization;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
    [XmlType(TypeName = "variantGroupInfo")]
    public class VariantGroupInfo
    {
        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        [XmlAttribute(AttributeName = "useAsFixedProduct")]
        public bool UseAsFixedProduct { get; set; }
    }
}
