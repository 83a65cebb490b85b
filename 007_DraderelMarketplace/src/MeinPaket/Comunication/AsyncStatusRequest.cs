/*
 * Models the asynchronous status request for XmlSerializer: a header in the common namespace plus
 * one getRequestStatus element per queued request id. A caller builds it with the access
 * constructor, calls Add for each id, then serializes it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Draderel.Common.Settings.Access;

namespace Draderel.Marketplace.MeinPaket.Comunication {
    [XmlRoot(ElementName = "asynchronousStatusRequest", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/asynchronous")]
    public class AsyncStatusRequest {
        /// <summary>
        /// XmlSerializer needs a parameterless constructor; here Header stays null and is then left
        /// out of the output.
        /// </summary>
        public AsyncStatusRequest() {}

        public AsyncStatusRequest(MeinPaketAccess access) {
            this.Header = new Header(access);
        }

        /// <summary>
        /// Creates the list on first use, so a request that never gets an Add keeps a null list and
        /// writes no getRequestStatus element; duplicate ids are kept.
        /// </summary>
        public void Add(string requestId, bool onlyStatus) {
            if (GetRequestStatuses == null) {
                GetRequestStatuses = new List<RequestStatusQuery>();
            }
            GetRequestStatuses.Add(new RequestStatusQuery { RequestId = requestId, OnlyStatus = onlyStatus });
        }

        [XmlElement(ElementName = "header", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public Header Header { get; set; }

        [XmlElement(ElementName = "getRequestStatus")]
        public List<RequestStatusQuery> GetRequestStatuses { get; set; }
    }

    public class RequestStatusQuery {
        [XmlElement(ElementName = "requestId")]
        public string RequestId { get; set; }

        [XmlElement(ElementName = "onlyStatus")]
        public bool OnlyStatus { get; set; }
    }
}
