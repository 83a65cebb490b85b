/*
 * Deserialized form of the asynchronous status reply, holding the getRequestStatusResponse element
 * with its request id and status text.
 */
using System.Xml.Serialization;
using Draderel.Common.Settings.Access;

namespace Draderel.Marketplace.MeinPaket.Comunication {
    [XmlRoot(ElementName = "asynchronousStatusResponse", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/asynchronous")]
    public class AsyncStatusResponse {
        [XmlElement(ElementName = "getRequestStatusResponse")]
        public RequestStatusResponse RequestStatus { get; set; }

        /// <summary>
        /// Both getters return null instead of throwing when the reply had no
        /// getRequestStatusResponse element, so callers must treat null as no answer.
        /// </summary>
        public string GetRequestId() {
            if (RequestStatus == null) {
                return null;
            }
            return RequestStatus.RequestId;
        }

        public string GetRequestStatus() {
            if (RequestStatus == null) {
                return null;
            }
            return RequestStatus.Status;
        }
    }

    public class RequestStatusResponse {
        [XmlElement(ElementName = "requestId")]
        public string RequestId { get; set; }

        [XmlElement(ElementName = "status")]
        public string Status { get; set; }
    }
}
