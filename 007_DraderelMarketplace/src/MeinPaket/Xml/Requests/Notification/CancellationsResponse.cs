/*
 * Parses the reply to a cancellations notification and reports confirmed cancellations back to
 * their tasks. Parse collects the consignmentId of each confirmation's cancellation into
 * Confirmations, and each error's consignmentId with its code and message into Errors;
 * ProcessResults then calls OnSuccess on the storno task whose order ShopId equals a confirmed id.
 * Parse must run first, since both lists start empty.
 */
using System.Collections.Generic;
using System.Xml;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests.Notification
{
    public class CancellationsResponse : IXmlResponse {
        private const string orderPrefix = "default";
        private const string orderUrl = "http://www.meinpaket.de/xsd/dietmar/1.0/orders";
        private const string commonPrefix = "common";
        private const string commonUrl = "http://www.meinpaket.de/xsd/dietmar/1.0/common";

        public List<string> Confirmations { get; private set; }
        public List<CancellationError> Errors { get; private set; }
        public string Xml { get; private set; }

        /// <summary>
        /// The lists are created once, so calling Parse again appends to earlier results rather
        /// than replacing them.
        /// </summary>
        public CancellationsResponse() {
            Confirmations = new List<string>();
            Errors = new List<CancellationError>();
        }

        public void Parse(DatabaseConnector unicorn, UShop shop, string xml) {
            Xml = xml;
            XmlDocument xmlDoc = new XmlDocument();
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
                    // A confirmation without a cancellation child or without a consignmentId is
                    // skipped without notice.
                    var storno = ((XmlNode)node).SelectSingleNode("default:cancellation", manager);
                    if (storno != null) {
                        var shopId = storno.GetString("default:consignmentId", manager);
                        if (shopId != null) {
                            Confirmations.Add(shopId);
                        }
                    }
                }
            }

            XmlNodeList errorers = documentElement.SelectNodes("default:error", manager);
            if (errorers != null) {
                foreach (XmlNode error in errorers) {
                    var storno = error.SelectSingleNode("default:cancellation", manager);
                    if (storno != null) {
                        var shopId = storno.GetString("default:consignmentId", manager);
                        if (shopId != null) {
                            // Code and message come from the error element itself, not from its
                            // cancellation child.
                            CancellationError cancellationError = new CancellationError {
                                Consignment = shopId,
                                Code = error.GetString("default:errorCode", manager),
                                Message = error.GetString("default:errorMessage", manager)
                            };
                            Errors.Add(cancellationError);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each confirmed id, Find returns the first task with that order ShopId; ids with no
        /// matching task are ignored, and tasks without a confirmation are left untouched. Example:
        /// tasks for orders 100 and 200 and a reply confirming only 200 call OnSuccess(null) on the
        /// 200 task alone.
        /// </summary>
        public void ProcessResults(CancellationsRequest request) {
            foreach (var shopId in Confirmations) {
                var storno = request.Stornos.Find(stornoTask => Equals(stornoTask.Item.Bestellung.ShopId, shopId));
                if (storno != null) {
                    storno.OnSuccess(null);
                }
            }
        }
    }
}
