/*
 * Deserialized download reply holding product offers and categories, converted on demand into the
 * program's Artikel and Kategorie objects through Map.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Draderel.Common.Settings.Access;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Comunication {
    [XmlRoot(ElementName = "downloadResponse", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/products")]
    public class DownloadResponse {

        [XmlArray(ElementName = "productOffers")]
        public List<ProductOffer> ProductOffers { get; set; }

        [XmlElement(ElementName = "category")]
        public List<Category> Categories { get; set; }

        /// <summary>
        /// Returns a new empty list when the reply had no productOffers, so callers never receive
        /// null; GetKategorien follows the same rule for categories.
        /// </summary>
        public List<Artikel> GetArtikel() {
            if (ProductOffers != null) {
                return ProductOffers.Map(art => art.ToArtikel());
            }
            return new List<Artikel>();
        }

        public List<Kategorie> GetKategorien() {
            if (Categories != null) {
                return Categories.Map(cat => cat.ToKategorie());
            }
            return new List<Kategorie>();
        }
    }
}
