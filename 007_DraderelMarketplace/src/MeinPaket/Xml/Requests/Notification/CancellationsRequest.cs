/*
 * Builds the cancellations content of a notification request from the queued storno tasks: one
 * cancellation per task and one cancellationEntry per ordered article.
 * CancellationsResponse.ProcessResults later finds tasks in Stornos by the order ShopId, so the
 * same request object must be kept until the reply is processed.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Notification
{
    public class CancellationsRequest : IContentElement
    {
        private const string CommonPrefix = "common";
        private const string CommonUrl = "http://www.meinpaket.de/xsd/dietmar/1.0/common";

        public List<ResultTask<Storno>> Stornos { get; private set; }

        public CancellationsRequest() {
            Stornos = new List<ResultTask<Storno>>();
        }

        public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, Common.Database.Unicorn.UShop shop) {
            List<XmlNode> nodes = new List<XmlNode>();

            XmlElement stornos = document.CreateElement("cancellations");
            // Added before it is filled; children appended below still appear because the list
            // holds the same element, and with no tasks an empty cancellations element is
            // returned.
            nodes.Add(stornos);

            foreach (var stornoTask in Stornos) {
                var storno = stornoTask.Item;
                XmlElement cancellation = document.CreateElement("cancellation");
                cancellation.AddSimpleElement(document, "orderId", storno.Bestellung.ShopId, false);
                // The order ShopId is also sent as consignmentId, and the response matches
                // confirmations by that value, so these two must stay equal.
                cancellation.AddSimpleElement(document, "consignmentId", storno.Bestellung.ShopId, false);

                foreach (var artikel in storno.Bestellung.Artikel) {
                    string itemShopId;
                    // An article with exactly one VakoArtikel is reported under that item's
                    // ShopId; with none or several, the article's own ShopId is used.
                    if (artikel.VakoArtikel.Count == 1) {
                        itemShopId = artikel.VakoArtikel[0].ShopId;
                    } else {
                        itemShopId = artikel.ShopId;
                    }

                    XmlElement cancellationEntry = document.CreateElement("cancellationEntry");
                    cancellationEntry.AddSimpleElement(document, "productId", CommonPrefix, CommonUrl, itemShopId, false);
                    cancellationEntry.AddSimpleElement(document, "quantity", artikel.Menge, false);
                    cancellationEntry.AddSimpleElement(document, "reason", "DealerRequest", false);
                    // Every entry of one cancellation gets the same fixed reason and the storno's
                    // Bemerkung as comment.
                    cancellationEntry.AddSimpleElement(document, "comment", storno.Bemerkung, false);
                    cancellation.AppendChild(cancellationEntry);
                }
                stornos.AppendChild(cancellation);
            }

            return nodes;
        }
    }
}
