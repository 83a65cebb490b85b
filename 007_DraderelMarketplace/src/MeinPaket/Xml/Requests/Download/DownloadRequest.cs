/*
 * Supplies the downloadRequest root for the shared Request base, declaring the products namespace
 * as default and binding the common prefix; the header passed in goes straight to the base
 * constructor.
 */
using System.Xml;
using Draderel.Marketplace.MeinPaket.Comunication;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Download {
    public class DownloadRequest : Request {
        public DownloadRequest(Header header) : base(header) {}

        protected override XmlNode CreateRequestNode(XmlDocument document) {
            var root = document.CreateElement("downloadRequest");
            root.SetAttribute("xmlns", "http://www.meinpaket.de/xsd/dietmar/1.0/products");
            root.SetAttribute("xmlns:common", "http://www.meinpaket.de/xsd/dietmar/1.0/common");
            return root;
        }
    }
}
