/*
 * Supplies the asynchronousStatusRequest root for the shared Request base, declaring the
 * asynchronous namespace as default and binding the common prefix; the header passed in goes
 * straight to the base constructor.
 */
using System.Xml;
using Draderel.Marketplace.MeinPaket.Comunication;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Async {
    public class AsyncAction : Request {
        public AsyncAction(Header header) : base(header) {}

        protected override XmlNode CreateRequestNode(XmlDocument document) {
            var root = document.CreateElement("asynchronousStatusRequest");
            root.SetAttribute("xmlns", "http://www.meinpaket.de/xsd/dietmar/1.0/asynchronous");
            root.SetAttribute("xmlns:common", "http://www.meinpaket.de/xsd/dietmar/1.0/common");
            return root;
        }
    }
}
