/*
 * Parses the reply to a consignments notification and reports confirmed shipments back to their
 * order tasks. Parse reads each confirmation's consignment child for its consignmentId and
 * collects error entries with code and message; ProcessResults, run after Parse on the same
 * request object that was sent, marks the matching tasks successful. Replies are read in the
 * orders namespace under the default prefix.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Notification
{
    /// <summary>
    /// One rejected consignment: the consignmentId from the reply with the error code and message
    /// of its error element.
    /// </summary>
    public class ConsignmentError {
        public string Consignment { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class ConsignmentsResponse : IXmlResponse {
        private const string orderPrefix = "default";
        private const string orderUrl = "http://www.meinpaket.de/xsd/dietmar/1.0/orders";
        private const string commonPrefix = "common";
        private const string commonUrl = "http://www.meinpaket.de/xsd/dietmar/1.0/common";

        public List<string> Confirmations { get; private set; }
        public List<ConsignmentError> Errors { get; private set; }
        public string Xml { get; private set; }

        /// <summary>
        /// Both lists start empty and are only appended to, so each Parse call adds to what earlier
        /// calls found.
        /// </summary>
        public ConsignmentsResponse() {
            Confirmations = new List<string>();
            Errors = new List<ConsignmentError>();
        }

        public void Parse(DatabaseConnector unicorn, UShop shop, string xml) {
            Xml = xml;
            XmlDocument xmlDoc = new XmlDocument();
            // LoadXml throws on malformed XML; Xml already holds the raw text at that point.
            xmlDoc.LoadXml(xml);
            XmlNamespaceManager manager = new XmlNamespaceManager(xmlDoc.NameTable);
            manager.AddNamespace(orderPrefix, orderUrl);
            manager.AddNamespace(commonPrefix, commonUrl);

            XmlElement documentElement = xmlDoc.DocumentElement;
            if (documentElement == null) {
                return;
            }

            var confirmationNodes = documentElement.SelectNodes("default:confirmation", manager);
            if (confirmationNodes != null) {
                foreach (var node in confirmationNodes) {
                    // Confirmations without a consignment child or consignmentId contribute
                    // nothing and raise no error.
                    var cancellation = ((XmlNode)node).SelectSingleNode("default:consignment", manager);
                    if (cancellation != null) {
                        var shopId = cancellation.GetString("default:consignmentId", manager);
                        if (shopId != null) {
                            Confirmations.Add(shopId);
                        }
                    }
                }
            }

            XmlNodeList errorers = documentElement.SelectNodes("default:error", manager);
            if (errorers != null) {
                foreach (XmlNode error in errorers) {
                    var cancellation = error.SelectSingleNode("default:consignment", manager);
                    if (cancellation != null) {
                        var shopId = cancellation.GetString("default:consignmentId", manager);
                        if (shopId != null) {
                            // The consignmentId is kept as text, so a caller relating errors to
                            // delivery notes compares it with WawiId.ToString() as ProcessResults
                            // does.
                            ConsignmentError consignmentError = new ConsignmentError {
                                Consignment = shopId,
                                Code = error.GetString("default:errorCode", manager),
                                Message = error.GetString("default:errorMessage", manager)
                            };
                            Errors.Add(consignmentError);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Confirmed ids here are delivery-note ids, since the request sends WawiId as the
        /// consignmentId. They are compared against the WawiIds of each order's delivery notes, and a
        /// task is marked successful when one of its delivery notes is confirmed.
        /// </summary>
        public void ProcessResults(ConsignmentsRequest request) {
            foreach (var shopId in Confirmations) {
                // Example: a task whose delivery notes have WawiIds 17 and 18 and a reply
                // confirming "18" match because WawiId.ToString() gives "18"; if both notes are
                // confirmed, OnSuccess runs twice on that task. Unmatched ids are skipped.
                var cancellation = request.BestellVersandInfos.Find(stornoTask => stornoTask.Item.LieferscheinVersandInfos.Exists(l => Equals(l.WawiId.ToString(), shopId)));
                if (cancellation != null) {
                    cancellation.OnSuccess(null);
                }
            }
        }
    }
}
