/*
 * Content element that asks for the catalog structure: it returns a single catalogstructure
 * element with the fixed text "shop" and reads neither the database connection nor the shop.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Settings;
using Draderel.Interface;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Download
{
    public class Catalogstructure : IContentElement
    {
        public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, Common.Database.Unicorn.UShop shop) {
            List<XmlNode> nodes = new List<XmlNode>();
            XmlElement content = document.CreateElement("catalogstructure");
            content.AppendChild(document.CreateTextNode("shop"));
            nodes.Add(content);
            return nodes;
        }
    }
}
