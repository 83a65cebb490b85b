/*
 * Builds a trackingNumbers element listing one trackingNumber per shipping info of every delivery
 * note in each queued order task, each carrying a consignmentId element and that info's
 * TrackingNummer as trackingId.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Notification
{
    public class TrackingNumbers : IContentElement {
        public List<ResultTask<BestellVersandInfo>> BestellVersandInfos { get; private set; }

        public TrackingNumbers() {
            BestellVersandInfos = new List<ResultTask<BestellVersandInfo>>();
        }

        public List<XmlNode> CreateContentNodes(XmlDocument document, DatabaseConnector unicorn, Common.Database.Unicorn.UShop shop) {
            List<XmlNode> nodes = new List<XmlNode>();

            XmlElement trackingNumbers = document.CreateElement("trackingNumbers");
            nodes.Add(trackingNumbers);

            // Example: a task with two delivery notes holding three and one shipping infos yields
            // four trackingNumber elements; an empty task list yields an empty trackingNumbers
            // element.
            foreach (var bestellVersandInfoTask in BestellVersandInfos) {
                foreach (var lieferscheinInfo in bestellVersandInfoTask.Item.LieferscheinVersandInfos) {
                    foreach (var versteinInfos in lieferscheinInfo.VersandInfos) {
                        XmlElement trackingNumber = document.CreateElement("trackingNumber");
                        trackingNumber.AddSimpleElement(document, "consignmentId", "consignmentId ???", false);
                        trackingNumber.AddSimpleElement(document, "trackingId", versteinInfos.TrackingNummer, false);
                        trackingNumbers.AppendChild(trackingNumber);
                    }
                }
            }
            return nodes;
        }
    }
}
