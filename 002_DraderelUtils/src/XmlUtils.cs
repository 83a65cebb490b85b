using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Draderel.Utils {
    public static class XmlUtils {
        /// <summary>
        /// Appends &lt;name&gt;value&lt;/name&gt; to parent; the value is written invariantly
        /// and, with cdata, as a CDATA section (texts that may hold markup).
        /// </summary>
        public static XmlElement AddSimpleElement(this XmlElement parent, XmlDocument document, string name, object value, bool cdata = true) {
            return Append(parent, document, document.CreateElement(name), value, cdata);
        }

        /// <summary>
        /// As AddSimpleElement, with the element in the namespace namespaceUri under prefix.
        /// </summary>
        public static XmlElement AddSimpleElement(this XmlElement parent, XmlDocument document, string name, string prefix, string namespaceUri, object value, bool cdata = true) {
            return Append(parent, document, document.CreateElement(prefix, name, namespaceUri), value, cdata);
        }

        /// <summary>
        /// Appends an empty element &lt;name attributeName="value"/&gt; to parent.
        /// </summary>
        public static XmlElement AddAttributeElement(this XmlElement parent, XmlDocument document, string name, string attributeName, object attributeValue) {
            XmlElement element = document.CreateElement(name);
            element.SetAttribute(attributeName, TextUtils.ToString(attributeValue));
            parent.AppendChild(element);
            return element;
        }

        private static XmlElement Append(XmlElement parent, XmlDocument document, XmlElement element, object value, bool cdata) {
            if (value != null) {
                string text = TextUtils.ToString(value);
                element.AppendChild(cdata ? (XmlNode)document.CreateCDataSection(text) : document.CreateTextNode(text));
            }
            parent.AppendChild(element);
            return element;
        }

        /// <summary>
        /// The text of the node that xpath selects below node, null when there is none.
        /// </summary>
        public static string GetString(this XmlNode node, string xpath, XmlNamespaceManager manager = null) {
            XmlNode found = manager == null ? node.SelectSingleNode(xpath) : node.SelectSingleNode(xpath, manager);
            return found?.InnerText;
        }

        /// <summary>
        /// The selected text as a number (invariant, dot as decimal separator), 0 when missing or
        /// not a number.
        /// </summary>
        public static float GetFloat(this XmlNode node, string xpath, XmlNamespaceManager manager = null) {
            float value;
            return float.TryParse(GetString(node, xpath, manager), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
        }

        public static int GetInt(this XmlNode node, string xpath, XmlNamespaceManager manager = null) {
            int value;
            return int.TryParse(GetString(node, xpath, manager), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// The value of the attribute, null when the node has no such attribute.
        /// </summary>
        public static string GetAttributeValue(this XmlNode node, string name) {
            return node?.Attributes?[name]?.Value;
        }

        /// <summary>
        /// The object as UTF-8 XML through XmlSerializer.
        /// </summary>
        public static string Serialize(object value) {
            var serializer = new XmlSerializer(value.GetType());
            using (var stream = new MemoryStream()) {
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) })) {
                    serializer.Serialize(writer, value);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T Deserialize<T>(string xml) {
            using (var reader = new StringReader(xml)) {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
