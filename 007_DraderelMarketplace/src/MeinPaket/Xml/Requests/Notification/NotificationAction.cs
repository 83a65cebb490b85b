/*
 * Supplies the notificationRequest root for the shared Request base, declaring the orders
 * namespace as default and binding the common prefix, the same namespaces the Notification
 * response parsers read.
 */
using System.Xml;
using Draderel.Interface;
using Draderel.Marketplace.MeinPaket.Comunication;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Notification
{
    public class NotificationAction : Request
    {
        public NotificationAction(Header header) : base(header) {}

        protected override XmlNode CreateRequestNode(XmlDocument document) {
            var root = document.CreateElement("notificationRequest");
            root.SetAttribute("xmlns", "http://www.meinpaket.de/xsd/dietmar/1.0/orders");
            root.SetAttribute("xmlns:common", "http://www.meinpaket.de/xsd/dietmar/1.0/common");
            return root;
        }
    }
}
