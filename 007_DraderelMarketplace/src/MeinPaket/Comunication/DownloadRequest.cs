/*
 * Serializable download request that asks either for product offers or for the catalog structure;
 * XmlSerializer leaves out whichever of getProductOffers and catalogstructure is null, so the
 * chosen constructor decides what is requested.
 */
using System.Xml.Serialization;
using Draderel.Common.Settings.Access;

namespace Draderel.Marketplace.MeinPaket.Comunication {
    [XmlRoot(ElementName = "downloadRequest", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/products")]
    public class DownloadRequest {
        public DownloadRequest() {
            this.ProductOfferQuery = new ProductOfferQuery();
        }

        public DownloadRequest(MeinPaketAccess access) {
            this.Header = new Header(access);
            this.ProductOfferQuery = new ProductOfferQuery();
        }

        /// <summary>
        /// Leaves ProductOfferQuery null, so only catalogstructure is written instead of an empty
        /// getProductOffers element.
        /// </summary>
        public DownloadRequest(MeinPaketAccess access, string catalogstructure) {
            this.Header = new Header(access);
            this.Catalogstructure = catalogstructure;
        }

        [XmlElement(ElementName = "header", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public Header Header { get; set; }

        [XmlElement(ElementName = "getProductOffers")]
        public ProductOfferQuery ProductOfferQuery { get; set; }

        [XmlElement(ElementName = "catalogstructure")]
        public string Catalogstructure { get; set; }
    }

    public class ProductOfferQuery {}
}
