/*
 * Builds the consignments content of a notification request: for every queued order task it writes
 * one consignment per delivery note, with the order ShopId as orderId, the note's WawiId as
 * consignmentId, an optional trackingId and one consignmentEntry per article.
 * ConsignmentsResponse.ProcessResults maps confirmations back to these tasks by WawiId.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Notification
{
    public class ConsignmentsRequest : IContentElement
    {
        private const string CommonPrefix = "common";
        private const string CommonUrl = "http://www.meinpaket.de/xsd/dietmar/1.0/common";

        public List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>> BestellVersandInfos { get; private set; }

        public ConsignmentsRequest() {
            BestellVersandInfos = new List<ResultTask<BestellVersandInfo, VersandInfo, List<ItemError>>>();
        }

        public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, Common.Database.Unicorn.UShop shop) {
            List<XmlNode> nodes = new List<XmlNode>();

            XmlElement stornos = document.CreateElement("consignments");
            // The outer element is in the result before being filled; an order task without
            // delivery notes adds no consignment, and an empty task list yields an empty
            // consignments element.
            nodes.Add(stornos);

            foreach (var bestellVersandInfoTask in BestellVersandInfos) {
                var bestellVersandInfo = bestellVersandInfoTask.Item;
                foreach (var lieferscheinVersandInfo in bestellVersandInfo.LieferscheinVersandInfos) {
                    var versandInfo = lieferscheinVersandInfo.GetSomeVersandInfo(lieferscheinVersandInfo);

                    XmlElement consignment = document.CreateElement("consignment");
                    consignment.AddSimpleElement(document, "orderId", bestellVersandInfo.Bestellung.ShopId, false);
                    consignment.AddSimpleElement(document, "consignmentId", lieferscheinVersandInfo.WawiId, false);
                    // When no shipping info is found the trackingId element is left out rather
                    // than written empty.
                    if (versandInfo != null) {
                        consignment.AddSimpleElement(document, "trackingId", versandInfo.TrackingNummer, false);
                    }

                    foreach (var artikel in lieferscheinVersandInfo.Artikel) {
                        XmlElement consignmentEntry = document.CreateElement("consignmentEntry");
                        // productId is written under the common prefix and namespace, while
                        // quantity comes from the article's Menge.
                        consignmentEntry.AddSimpleElement(document, "productId", CommonPrefix, CommonUrl, artikel.ShopId, false);
                        consignmentEntry.AddSimpleElement(document, "quantity", artikel.Menge, false);
                        consignment.AppendChild(consignmentEntry);
                    }

                    stornos.AppendChild(consignment);
                }
            }
            return nodes;
        }
    }
}
