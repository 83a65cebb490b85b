/*
 * Builds the form fields of one statistic report (an order taken over, an order cancelled or an
 * error) and posts them through VendorRequest under an action name. All three public methods go
 * through the private Send. That method turns any exception into a logged warning and a false
 * result, so a failed report never breaks the caller's order handling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;

namespace Draderel.Common
{
    /// <summary>
    /// Reports to the vendor's api (the host) the orders taken over and cancelled and the errors
    /// seen most, under the licence key. A failed report gives false and is logged, so the order
    /// is reported again later.
    /// </summary>
    public static class Statistic
    {
        public static bool Send(Bestellung bestellung, string licence, Land haendlerLand, string haendlerPlz, DatabaseConnector unicorn, UShop shop)
        {
            // Uses the delivery address when there is one, else the customer's; when both are
            // missing, customer country and zip are sent as null.
            Adresse adresse = bestellung.Lieferanschrift?.Adresse ?? bestellung.Kunde?.Adresse;
            // Numbers and dates use the invariant culture, so the host gets one format on every
            // machine: an amount of 12.5 goes as "12.50". The articles field is the total
            // quantity, so Menge values of 2 and 3 give "5". A missing order date falls back to
            // the current local time.
            return Send("statisticOrder", new Dictionary<string, string>
            {
                { "licence", licence },
                { "marketplace", shop.Marketplace.ToString() },
                { "order", bestellung.ShopId },
                { "date", (bestellung.Bestelldatum ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                { "amount", bestellung.Gesammtkosten.ToString("0.00", CultureInfo.InvariantCulture) },
                { "currency", WaehrungsUtil.ToIso(bestellung.Waehrung) },
                { "articles", bestellung.Artikel.Sum(artikel => artikel.Menge).ToString(CultureInfo.InvariantCulture) },
                { "merchantCountry", haendlerLand?.Iso2 },
                { "merchantZip", haendlerPlz },
                { "customerCountry", adresse?.Land?.Iso2 },
                { "customerZip", adresse?.PLZ }
            });
        }

        public static bool SendCancelled(Bestellung bestellung, string licence)
        {
            return Send("statisticCancelled", new Dictionary<string, string>
            {
                { "licence", licence },
                { "order", bestellung.ShopId }
            });
        }

        public static bool SendError(string marketplace, string message)
        {
            return Send("statisticError", new Dictionary<string, string>
            {
                { "marketplace", marketplace },
                { "error", message }
            });
        }

        private static bool Send(string action, Dictionary<string, string> values)
        {
            try
            {
                // Only a non-null answer counts as sent.
                return VendorRequest.Send(action, values) != null;
            }
            catch (Exception e)
            {
                Log.Warning("Could not send {0}: {1}", action, e.Message);
                return false;
            }
        }
    }
}
