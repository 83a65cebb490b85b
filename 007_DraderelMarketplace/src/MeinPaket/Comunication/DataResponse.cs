/*
 * Deserializes the quota reply into restrictedService entries inside quotaData and looks up the
 * remaining allowance for a named service, with GetUploadQuota as the shortcut for the
 * productUpload service.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Draderel.Common.Settings.Access;

namespace Draderel.Marketplace.MeinPaket.Comunication {
    [XmlRoot(ElementName = "dataResponse", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/data")]
    public class DataResponse {
        [XmlArray(ElementName = "quotaData")]
        public List<RestrictedService> RestrictedServices { get; set; }

        public int? GetUploadQuota() {
            return this.GetQuota("productUpload");
        }

        /// <summary>
        /// Returns the first service named key that has a non-negative count, preferring the
        /// single-request figure over the concurrent one. Example: availableSingleRequest absent
        /// and availableConcurrentRequest="5" gives 5; both absent skips the entry and yields null
        /// if nothing else matches.
        /// </summary>
        public int? GetQuota(string key) {
            if (RestrictedServices == null) {
                return null;
            }
            foreach (RestrictedService service in RestrictedServices) {
                if (Equals(service.Name, key)) {
                    if (service.AvailableSingleRequest >= 0) {
                        return service.AvailableSingleRequest;
                    }
                    if (service.AvailableConcurrentRequest >= 0) {
                        return service.AvailableConcurrentRequest;
                    }
                }
            }
            return null;
        }
    }

    [XmlType(TypeName = "restrictedService")]
    public class RestrictedService {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "availableSingleRequest")]
        public int AvailableSingleRequest { get; set; }

        [XmlAttribute(AttributeName = "availableConcurrentRequest")]
        public int AvailableConcurrentRequest { get; set; }

        /// <summary>
        /// Attributes missing from the XML leave these at -1, which GetQuota reads as not given; a
        /// sent 0 still counts as a real quota.
        /// </summary>
        public RestrictedService() {
            AvailableSingleRequest = -1;
            AvailableConcurrentRequest = -1;
        }
    }
}
