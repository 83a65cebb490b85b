using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Draderel.Interface;

namespace Draderel.Utils {
    public static class HashUtils {
        public static string CalculateMd5Hash(this string input) {
            return CalculateUnicornHash(Encoding.UTF8.GetBytes(input));
        }

        /// <summary>
        /// MD5 of the parts written one after the other, e.g. a query, a secret and a timestamp.
        /// </summary>
        public static string CalculateMd5Hash(params string[] parts) {
            return string.Concat(parts).CalculateMd5Hash();
        }

        /// <summary>
        /// MD5 of the bytes, e.g. of an image, as lower-case hex.
        /// </summary>
        public static string CalculateUnicornHash(byte[] data) {
            using (var md5 = MD5.Create()) {
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Hash of what is synced to a marketplace: texts, prices, stock, tax, flags, the
        /// manufacturer, base price, categories, attributes, features, images (with their shop
        /// ids) and the variants. It changes when one of these changes and stays the same
        /// otherwise; sync state (status, message, action), check and change times and the
        /// Anmerkung (which holds the load time) are left out.
        /// </summary>
        public static string CalculateUnicornHash(this Artikel artikel) {
            var text = new StringBuilder();
            AppendArtikel(text, artikel);
            foreach (var vako in artikel.VakoArtikel ?? new List<VakoArtikel>()) {
                text.Append("|vako:");
                AppendArtikel(text, vako);
                Append(text, vako.Eigenschaften.ToString(Info.Both));
            }
            return text.ToString().CalculateMd5Hash();
        }

        private static void AppendArtikel(StringBuilder text, Artikel artikel) {
            Append(text, artikel.WawiId, artikel.ShopId, artikel.ArtikelNummer, artikel.Name, artikel.Beschreibung,
                artikel.KurzBeschreibung, artikel.Ean, artikel.Mpn, artikel.Isbn, artikel.Asin, artikel.Taric,
                artikel.Herkunftsland, artikel.Suchbegriffe, artikel.Hinweis, artikel.Preis, artikel.PreisReduziert,
                artikel.PreisUvp, artikel.FinalPreis, artikel.OriginalWaehrung, artikel.MwSt?.Satz, artikel.Lagerbestand,
                artikel.StockPolicy, artikel.LagerAktiv, artikel.Aktiv, artikel.Lieferzeit, artikel.Lieferstatus,
                artikel.Bearbeitungszeit, artikel.VersandKlasse, artikel.ArtikelGewicht, artikel.VersandGewicht,
                artikel.Condition, artikel.ConditionText, artikel.Homepage, artikel.Fsk, artikel.Usk,
                artikel.MindestBestellMenge, artikel.Staffelung, artikel.SonderpreisDatum, artikel.ErscheinungsDatum,
                artikel.Hersteller?.Name, artikel.Hersteller?.Homepage, artikel.Grundpreis?.Unit, artikel.Grundpreis?.Volume);
            foreach (var pair in (artikel.StaffelPreise ?? new Dictionary<int, decimal>()).OrderBy(pair => pair.Key)) {
                Append(text, pair.Key, pair.Value);
            }
            foreach (var pair in (artikel.Beschreibungen ?? new Dictionary<Sprache, string>()).OrderBy(pair => pair.Key.Iso)) {
                Append(text, pair.Key.Iso, pair.Value);
            }
            foreach (var kategorie in artikel.Kategorien ?? new List<Kategorie>()) {
                Append(text, "kat", kategorie.WawiId, kategorie.ShopId);
            }
            foreach (var attribut in (artikel.ArtikelAttribute ?? new List<ArtikelAttribut>()).Concat(artikel.ArtikelMerkmale ?? new List<ArtikelAttribut>())) {
                Append(text, "attr", attribut.WawiId, attribut.ShopId, attribut.Titel, attribut.Wert);
            }
            foreach (var bild in artikel.ArtikelBilder ?? new List<ArtikelBild>()) {
                Append(text, "bild", bild.WawiId, bild.ShopId, bild.Url, bild.Hash, bild.Sort, bild.DefaultImage,
                    bild.Image == null ? null : CalculateUnicornHash(bild.Image));
            }
        }

        private static void Append(StringBuilder text, params object[] values) {
            foreach (var value in values) {
                text.Append(value is System.IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString());
                text.Append('\u001f');
            }
        }
    }
}
