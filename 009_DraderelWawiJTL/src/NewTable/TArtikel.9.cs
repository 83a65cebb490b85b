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
        /// as AddMinimumKonfigartikel does with minimal ones: each group becomes an attribute and
        /// each active item in it a value; the mode setting rejects (exception), skips or expands.
        /// </summary>
        private static void AddKonfigartikel(DatabaseConnector wawi, DatabaseConnector unicorn, 
            UShop shop, Artikel artikel, List<Features> supportedFeatures, ShopSettings shopSettings)
        {
            var konfigVariant = new List<List<Eigenschaftswert>>();

            var artikelKonfigGruppen = wawi.Select<TArtikelkonfiggruppe>()
                .Where(TArtikelkonfiggruppe.Columns.Artikel, artikel.WawiId)
                .Execute();
            
            if (artikelKonfigGruppen != null && artikelKonfigGruppen.Count > 0)
            {
                // These mode checks run only when the article has config groups. An article
                // without groups is never rejected, whatever the mode.
                if (artikel != null &&
                    shopSettings.KonfigartikelMode ==
                    ShopSettings.KonfigartikelModeEnum.Unsupported)
                {
                    throw new ArgumentException("Konfigartikel not supported");
                }

                if (artikel != null &&
                    shopSettings.KonfigartikelMode ==
                    ShopSettings.KonfigartikelModeEnum.FallbackArticle)
                {
                    return;
                }

                artikel.IsKonfiguratorartikel = true;

                
                foreach (var konfigGruppe in artikelKonfigGruppen)
                {
                    var tKonfiggruppesprache = TKonfiggruppesprache.GetLanguage(wawi, unicorn, shop, konfigGruppe);
                    if (tKonfiggruppesprache != null)
                    {
                        var eigenschaftsWerte = new List<Eigenschaftswert>();

                        var tKonfigitems =
                            wawi.Select<TKonfigitem>().Where(TKonfigitem.Columns.Konfiggruppe, konfigGruppe.Konfiggruppe)
                                .OrderBy(TKonfigitem.Columns.Sort).Execute();
                        foreach (var tKonfigitem in tKonfigitems)
                        {
                            var tArtikel = wawi.Select<TArtikel>().Where(Columns.ID, tKonfigitem.Artikel)
                                .Where(Columns.Aktiv, "Y").ExecuteFirst();

                            if (tArtikel != null)
                            {
                                var tArtikelBeschreibung =
                                    TArtikelBeschreibung.GetComplete(
                                        wawi, new Artikel() {WawiId = tArtikel.Id}, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));

                                // The rate is taken from the first row of the configurable
                                // article's Steuerklasse with no zone filter. A missing row throws
                                // a NullReferenceException that is not caught here.
                                var tSteuersatz = wawi.Select<TSteuersatz>()
                                    .Where(TSteuersatz.Columns.Steuerklasse, wawi.Select<TArtikel>().Where(Columns.ID, artikel.WawiId).ExecuteFirst().Steuerklasse)
                                    .ExecuteFirst();

                                // Surcharge starts as the item article's gross price. Example:
                                // VKNetto 10.00 at 19% gives 11.90 when CalcBrutto simply applies
                                // the rate.
                                var preisBrutto = JtlConnector.CalcBrutto(tArtikel.VKNetto, Steuer.GetSteuer(tSteuersatz.Steuersatz));

                                // take language from articleofinterest
                                if (!tKonfigitem.Name &&
                                    TKonfigitemsprache.GetLanguage(wawi, unicorn, shop, tKonfigitem) != null
                                    && tKonfiggruppesprache.Name.HasContent())
                                {
                                    tArtikelBeschreibung.Name = tKonfiggruppesprache.Name;
                                }

                                // Item-specific prices are added on top of the article's gross
                                // price, not instead of it. They use tax zone 1 and the customer
                                // group from TKundenGruppe.Get.
                                if (tKonfigitem.Preis)
                                {
                                    var defLocaleKundenGruppe = TKundenGruppe.Get(wawi, unicorn, shop, artikel);
                                    if (defLocaleKundenGruppe != null)
                                    {
                                        var tKonfigItemPrice = wawi
                                            .Select<TKonfigitempreis>()
                                            .Where(TKonfigitempreis.Columns.Konfigitem, tKonfigitem.Id)
                                            .Where(TKonfigitempreis.Columns.Kundengruppe,
                                                defLocaleKundenGruppe.Id)
                                            .ExecuteFirst();

                                        if (tKonfigItemPrice != null)
                                        {
                                            var tSteuersatz2 = wawi
                                                .Select<TSteuersatz>()
                                                .Where(TSteuersatz.Columns.Steuerzone, 1)
                                                .Where(TSteuersatz.Columns.Steuerklasse,
                                                    tKonfigItemPrice.Steuerklasse)
                                                .ExecuteFirst();

                                            if (tSteuersatz2 != null)
                                            {
                                                // Example: item price 5.00 with a 19% rate gives
                                                // 5.00 * 1.19 = 5.95, added to preisBrutto.
                                                var konfPreis =
                                                    tKonfigItemPrice.Preis*
                                                    (1.0m + tSteuersatz2.Steuersatz/100.0m);
                                                preisBrutto += konfPreis;
                                            }
                                        }
                                    }
                                        
                                }
                                eigenschaftsWerte.Add(new Eigenschaftswert()
                                {
                                    WawiId = tKonfigitem.Id,
                                    Wert = tArtikelBeschreibung.Name,
                                    Aktiv = tArtikel.Aktiv,
                                    Aufpreis = preisBrutto,
                                    ArtNr = artikel.ArtikelNummer + tArtikel.ArtNr
                                });
                            }
                        }

                        // Groups with no active items add neither a variant dimension nor an
                        // attribute name. The cross product therefore never contains an empty
                        // group.
                        if (eigenschaftsWerte.Count > 0)
                        {
                            konfigVariant.Add(eigenschaftsWerte);

                            if (artikel.EigenschaftenNamen == null)
                            {
                                artikel.EigenschaftenNamen = new List<EigenschaftBase>();
                            }

                            // Id -1 marks a synthetic attribute that has no TEigenschaft row. Only
                            // its converted base is used, and it is renamed to the group's
                            // language name.
                            var tEigenschaft = new TEigenschaft()
                            {
                                Artikel = Convert.ToInt32(artikel.WawiId),
                                Id = -1
                            };
                            var eigenschaftBase = tEigenschaft.Convert(wawi);
                            eigenschaftBase.Name = tKonfiggruppesprache.Name;

                            // A name already present skips only the attribute name. The group's
                            // values were already added to konfigVariant above.
                            if (artikel.EigenschaftenNamen.Any(x => x.Name.Equals(eigenschaftBase.Name)))
                            {
                                continue;
                            }

                            artikel.EigenschaftenNamen.Add(eigenschaftBase);
                        }
                    }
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
}
