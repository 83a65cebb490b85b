/*
 * Maps an Artikel to the productOffer element with price, tax group, stock, delivery time and
 * dispatch type, and can turn an offer back into a minimal Artikel. Price and dates are held as
 * typed properties marked XmlIgnore. They are written through string companion properties that fix
 * the format and use the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Marketplace.MeinPaket.Comunication
{
    [XmlType(TypeName = "productOffer")]
    public class ProductOffer
    {
        [XmlElement(ElementName = "productId", Namespace = "http://www.meinpaket.de/xsd/dietmar/1.0/common")]
        public string ProductId { get; set; }

        [XmlIgnore]
        public double Price { get; set; }

        [XmlElement(ElementName = "price")]
        public string PriceFormatted
        {
            // Always writes two decimals with a dot, so 12.5 becomes "12.50". A value that fails
            // to parse on read becomes 0.
            get => Price.ToString("0.00", CultureInfo.InvariantCulture);
            set => Price = TextUtils.CatchParseErrors(value, v => double.Parse(v, CultureInfo.InvariantCulture), 0d);
        }

        [XmlElement(ElementName = "unitprice")]
        public UnitPrice UnitPrice { get; set; }

        [XmlElement(ElementName = "taxGroup")]
        public string TaxGroup { get; set; }

        [XmlElement(ElementName = "availability")]
        public long Availability { get; set; }

        [XmlElement(ElementName = "startDate")]
        public string StartDateFormatted
        {
            // A null date gives a null string, which XmlSerializer leaves out of the output.
            get => StartDate.HasValue ? string.Format("{0:yyyy-MM-ddTHH:mm:ss}", StartDate) : null;
            set => StartDate = value.ParseDate("yyyy-MM-ddTHH:mm:ss");
        }

        [XmlIgnore]
        public DateTime? StartDate { get; set; }


        [XmlElement(ElementName = "endDate")]
        public string EndDateFormatted
        {
            get => EndDate.HasValue ? string.Format("{0:yyyy-MM-ddTHH:mm:ss}", EndDate) : null;
            set => EndDate = value.ParseDate("yyyy-MM-ddTHH:mm:ss");
        }

        [XmlIgnore]
        public DateTime? EndDate { get; set; }

        [XmlElement(ElementName = "deliverytime")]
        public int Deliverytime { get; set; }

        [XmlElement(ElementName = "deliveryCost")]
        public Price DeliveryCost { get; set; }

        [XmlElement(ElementName = "fixedCost")]
        public bool FixedCost { get; set; }

        [XmlElement(ElementName = "dispatchType")]
        public string DispatchType { get; set; }

        public ProductOffer()
        {

        }

        /// <summary>
        /// Copies the shop id, the final price, a unit price derived from the base price and final
        /// price, and the tax group from the article.
        /// </summary>
        public ProductOffer(Artikel artikel, Dictionary<long, string> versandKlassenMapping)
        {
            ProductId = artikel.ShopId;
            Price = (double)artikel.FinalPreis;
            UnitPrice = UnitPrice.Create(artikel.Grundpreis, Price);
            TaxGroup = MapSteuer(artikel.MwSt);
            // Stock is floored and clamped at zero. For example, 3.7 gives 3, and -2.5 floors to
            // -3 and becomes 0.
            Availability = Math.Floor(artikel.Lagerbestand) < 0 ? 0 : (long)Math.Floor(artikel.Lagerbestand);

            var deliveryTime = artikel.Lieferzeit;
            // Delivery time is capped at 29 days before GreaterZero is applied.
            Deliverytime = (deliveryTime <= 29 ? deliveryTime : 29).GreaterZero();

            //get dispatch type
            if (versandKlassenMapping == null) versandKlassenMapping = new Dictionary<long, string>();
            // The shipping class is looked up in the caller's mapping first, and that result is
            // looked up in VersandklassenDic. A null mapping is replaced by an empty one, so the
            // lookup then yields null.
            var dispatchType = MeinPaketConnector.VersandklassenDic.Get(versandKlassenMapping.Get((long)artikel.VersandKlasse, null), null);
            // "PAKET" and unknown classes leave DispatchType null, so no dispatchType element is
            // written.
            if (dispatchType != null && !dispatchType.Equals("PAKET"))
            {
                DispatchType = dispatchType;
            }
        }

        /// <summary>
        /// NoMwSt maps to "Free", MwSt7 to "Reduced", and every other tax rate to "Standard".
        /// </summary>
        private static string MapSteuer(Steuer steuer)
        {
            if (steuer == Steuer.NoMwSt)
                return "Free";
            else if (steuer == Steuer.MwSt7)
                return "Reduced";
            return "Standard";
        }

        /// <summary>
        /// Only the shop id, availability as Menge and delivery time are copied back into the new
        /// article.
        /// </summary>
        public Artikel ToArtikel()
        {
            Artikel artikel = new Artikel();
            artikel.ShopId = ProductId;
            artikel.Menge = Availability;
            artikel.Lieferzeit = Deliverytime;

            return artikel;
        }
    }
}
