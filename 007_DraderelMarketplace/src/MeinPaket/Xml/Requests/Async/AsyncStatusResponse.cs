/*
 * Parses the status reply by hand with XPath, keeping the raw text in Xml and reading request id
 * and status from the getRequestStatusResponse child of the root.
 */
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Async
{
    public class AsyncStatusResponse : IXmlResponse {
        private const string prefix = "default";
        private const string url = "http://www.meinpaket.de/xsd/dietmar/1.0/asynchronous";

        public string RequestId { get; set; }
        public string Status { get; set; }
        public string Xml { get; private set; }

        /// <summary>
        /// LoadXml throws on malformed input; Xml is set before that, so it still holds the raw
        /// text when parsing fails.
        /// </summary>
        public void Parse(DatabaseConnector unicorn, UShop shop, string xml) {
            Xml = xml;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            XmlNamespaceManager manager = new XmlNamespaceManager(xmlDoc.NameTable);
            // XPath cannot match a default namespace without a prefix, so the asynchronous
            // namespace is bound to "default"; elements in any other namespace are not found.
            manager.AddNamespace(prefix, url);

            XmlElement documentElement = xmlDoc.DocumentElement;
            if (documentElement != null) {
                // When the reply lacks getRequestStatusResponse, RequestId and Status are left unset.
                // Only the first such element is read.
                XmlNode node = documentElement.SelectSingleNode("default:getRequestStatusResponse", manager);
                if (node != null) {
                    RequestId = node.GetString("default:requestId", manager);
                    Status = node.GetString("default:status", manager);
                }
            }
        }
    }
}
