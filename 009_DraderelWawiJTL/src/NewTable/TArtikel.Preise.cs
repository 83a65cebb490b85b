using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// The price, tax, barcode and configuration rules of TArtikel that its other pieces call.
    /// </summary>
    public partial class TArtikel : WawiTable
    {
        /// <summary>
        /// The gross price of a net price at the given tax, as JtlConnector.CalcBrutto computes it.
        /// </summary>
        public static decimal CalcBrutto(decimal netto, Steuer steuer)
        {
            return JtlConnector.CalcBrutto(netto, steuer);
        }

        /// <summary>
        /// The net special price of the item for the shop's customer group (TKundenGruppe.Get):
        /// the one for shopId, else the one for all shops (0). Only an active special price
        /// counts, and only while it holds: from its start date on, up to its end date when it
        /// has one (IstDatum), and while the stock is at least its quantity when it has one
        /// (IstAnzahl). 0 when there is none.
        /// </summary>
        public static decimal GetNettoSonderpreis(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel, int shopId)
        {
            var sonderpreis = GetGueltigenSonderpreis(wawi, artikel);
            var kundenGruppe = sonderpreis == null ? null : TKundenGruppe.Get(wawi, unicorn, shop, artikel);
            if (kundenGruppe == null)
            {
                return 0;
            }
            var preise = wawi.Select<TSonderpreise>()
                .Where(TSonderpreise.Columns.ID, sonderpreis.Id)
                .Where(TSonderpreise.Columns.KundenGruppe, kundenGruppe.Id)
                .Execute();
            var preis = preise.FirstOrDefault(p => p.Shop == shopId) ?? preise.FirstOrDefault(p => p.Shop == 0);
            return preis == null ? 0 : preis.NettoPreis;
        }

        /// <summary>
        /// The last day of the item's special price, null when it holds without end or there is
        /// none.
        /// </summary>
        public static DateTime? GetSonderpreisDatum(DatabaseConnector wawi, UShop shop, Artikel artikel)
        {
            var sonderpreis = GetGueltigenSonderpreis(wawi, artikel);
            return sonderpreis != null && sonderpreis.IstDatum ? sonderpreis.Ende : null;
        }

        private static TArtikelSonderpreis GetGueltigenSonderpreis(DatabaseConnector wawi, Artikel artikel)
        {
            var sonderpreis = wawi.Select<TArtikelSonderpreis>()
                .Where(TArtikelSonderpreis.Columns.Artikel, artikel.WawiId)
                .Where(TArtikelSonderpreis.Columns.Aktiv, 1)
                .ExecuteFirst();
            if (sonderpreis == null)
            {
                return null;
            }
            var heute = DateTime.Today;
            if (sonderpreis.Start.HasValue && sonderpreis.Start.Value.Date > heute)
            {
                return null;
            }
            if (sonderpreis.IstDatum && (!sonderpreis.Ende.HasValue || sonderpreis.Ende.Value.Date < heute))
            {
                return null;
            }
            if (sonderpreis.IstAnzahl && VLagerbestandEx.GetLagerbestand(wawi, artikel) < sonderpreis.Anzahl)
            {
                return null;
            }
            return sonderpreis;
        }

        /// <summary>
        /// True for a GTIN: 8, 12 (UPC), 13 (EAN) or 14 digits whose last digit is the check digit
        /// (digits weighted 3 and 1 from the right, the check digit making the sum a multiple of
        /// 10). Null, blanks, letters or a wrong check digit give false.
        /// </summary>
        public static bool CheckEan(string ean)
        {
            if (ean == null)
            {
                return false;
            }
            ean = ean.Trim();
            if (!(ean.Length == 8 || ean.Length == 12 || ean.Length == 13 || ean.Length == 14) || !ean.All(c => c >= '0' && c <= '9'))
            {
                return false;
            }
            var sum = 0;
            for (var i = ean.Length - 2; i >= 0; i--)
            {
                var digit = ean[i] - '0';
                sum += (ean.Length - 2 - i) % 2 == 0 ? digit * 3 : digit;
            }
            return (10 - sum % 10) % 10 == ean[ean.Length - 1] - '0';
        }

        /// <summary>
        /// A marketplace item mapped to a parent item that names its variation in its note
        /// (Hinweis, e.g. "Rot - XL") is mapped to the child item whose variation values all occur
        /// in the note (case ignored). Without a note, children, or a single match nothing changes.
        /// </summary>
        public static void CheckHinweis(DatabaseConnector wawi, UShop shop, Artikel artikel, ShopSettings shopSettings)
        {
            if (artikel.WawiId <= 0 || !artikel.Hinweis.HasContent())
            {
                return;
            }
            var hinweis = artikel.Hinweis.ToLower();
            var treffer = new List<TArtikel>();
            foreach (var kind in wawi.Select<TArtikel>().Where(Columns.VaterArtikel, artikel.WawiId).Execute())
            {
                var werte = wawi.Select<TEigenschaftKombiWert>().Where(TEigenschaftKombiWert.Columns.EigenschaftKombi, kind.EigenschaftKombi).Execute();
                var namen = werte.Select(w => wawi.Select<TEigenschaftWertSprache>().Where(TEigenschaftWertSprache.Columns.EigenschaftWert, w.EigenschaftWert).ExecuteFirst())
                    .Where(s => s != null && s.Name.HasContent()).Select(s => s.Name.ToLower()).ToList();
                if (namen.Count > 0 && namen.Count == werte.Count && namen.All(hinweis.Contains))
                {
                    treffer.Add(kind);
                }
            }
            if (treffer.Count == 1)
            {
                artikel.WawiId = treffer[0].Id;
            }
        }

        /// <summary>
        /// The tax of the item in the tax zone of the Wawi's (first) company (its country, else DE,
        /// else zone 1): the rate of the item's tax class, of the standard class for an unknown item;
        /// 19 percent when that zone has no rate.
        /// </summary>
        public static Steuer GetDefaultSteuer(DatabaseConnector wawi, UShop shop, Artikel artikel)
        {
            long steuerzone = 1;
            Common.Utils.ExceptionUtils.DoCatched(() =>
            {
                var firma = wawi.First<TFirma>();
                var land = (firma == null ? null : wawi.Select<TSteuerzoneLand>().Where(TSteuerzoneLand.Columns.Iso, firma.LandISO).ExecuteFirst())
                           ?? wawi.Select<TSteuerzoneLand>().Where(TSteuerzoneLand.Columns.Iso, "DE").ExecuteFirst();
                if (land != null)
                {
                    steuerzone = land.Steuerzone;
                }
            });
            var tArtikel = wawi.Select<TArtikel>().Where(Columns.ID, artikel.WawiId).ExecuteFirst();
            long steuerklasse = 1;
            if (tArtikel != null)
            {
                steuerklasse = tArtikel.Steuerklasse;
            }
            else
            {
                var standard = wawi.Select<TSteuerklasse>().Where(TSteuerklasse.Columns.Standard, true).ExecuteFirst();
                if (standard != null)
                {
                    steuerklasse = standard.Id;
                }
            }
            var steuersatz = wawi.Select<TSteuersatz>().Where(TSteuersatz.Columns.Steuerzone, steuerzone).Where(TSteuersatz.Columns.Steuerklasse, steuerklasse).ExecuteFirst();
            return steuersatz == null ? Steuer.MwSt19 : Steuer.GetSteuer(steuersatz.Steuersatz);
        }

        /// <summary>
        /// Turns configuration groups of the article into variants with all their details,
        /// as AddMinimumKonfigartikel does with minimal ones, from the groups its Wawi row
        /// collects (CollectKonfigVariant).
        /// </summary>
        private static void AddKonfigartikel(DatabaseConnector wawi, DatabaseConnector unicorn, 
            UShop shop, Artikel artikel, List<Features> supportedFeatures, ShopSettings shopSettings)
        {
            var tArtikel = wawi.Select<TArtikel>().Where(Columns.ID, artikel.WawiId).ExecuteFirst();
            var konfigVariant = tArtikel?.CollectKonfigVariant(wawi, unicorn, shop, artikel, shopSettings);
            if (konfigVariant == null)
            {
                return;
            }

            // Expands the collected value lists into variants with all their details, as
            // the variations of an item are (GenerateVakosFromVariation).
            var vakoArtikels = GenerateVakosFromVariation(unicorn, wawi, shop, artikel, konfigVariant, supportedFeatures);

            if (vakoArtikels != null)
            {
                foreach (var vakoArtikel in vakoArtikels)
                {
                    foreach (var wertEigenschaft in vakoArtikel.Eigenschaften)
                    {
                        wertEigenschaft.Wert.Aktiv = true;
                    }
                    // As with variations, a variant with a known VakoHash replaces the
                    // existing one in place; a new one is appended.
                    var index = artikel.VakoArtikel.FindIndex(vako => vako.VakoHash.Equals(vakoArtikel.VakoHash));
                    if (index == -1)
                    {
                        artikel.VakoArtikel.Add(vakoArtikel);
                    }
                    else
                    {
                        artikel.VakoArtikel[index] = vakoArtikel;
                    }
                }
            }
        }
    }
}
