using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Draderel.Utils {
    public enum ResultType { Value, IEnumerable }

    /// <summary>
    /// An XML answer read as a tree: an element with child elements is an IEnumerable of them by
    /// name (a repeated name gives the first), any other element a value.
    /// </summary>
    public class XmlResult {
        private readonly XElement element;

        private XmlResult(XElement element) {
            this.element = element;
        }

        /// <summary>
        /// The document, whose one key is the name of its root element.
        /// </summary>
        public static XmlResult Create(XmlReader reader) {
            return new XmlResult(new XElement("document", XElement.Load(reader)));
        }

        public ResultType Type => element.HasElements ? ResultType.IEnumerable : ResultType.Value;

        public IEnumerable<string> Keys => element.Elements().Select(child => child.Name.LocalName).Distinct().ToList();

        public bool Contains(string key) => element.Element(key) != null;

        public XmlResult this[string key] => new XmlResult(element.Element(key) ?? throw new KeyNotFoundException(key));

        public static explicit operator long(XmlResult result) => long.Parse(result.element.Value);
    }
}
