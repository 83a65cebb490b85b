/*
 * Content element for a status query: CreateContentNodes returns one getRequestStatus node
 * carrying StatusId as requestId and the onlyStatus flag, and reads neither the database
 * connection nor the shop.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Async {
    public class AsyncStatusRequest : IContentElement
    {
        public bool OnlyStatus { get; set; }
        public string StatusId { get; set; }

        public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, UShop shop) {
            List<XmlNode> nodes = new List<XmlNode>();

            XmlElement status = document.CreateElement("getRequestStatus");
            status.AddSimpleElement(document, "requestId", StatusId, false);
            // Written as lowercase text because bool.ToString gives "True" or "False", not the
            // lowercase xs:boolean form.
            status.AddSimpleElement(document, "onlyStatus", OnlyStatus ? "true" : "false", false);
            nodes.Add(status);

            return nodes;
        }
    }
}
