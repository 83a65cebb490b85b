/*
 * Builds the variation child articles (VakoArtikel) of a parent Artikel. With one property name,
 * each of its values becomes one child; with several, each combination from CartesianProduct
 * becomes one child. Before any child is built, the method checks that there is one value list per
 * name and that the Combinations result is at most 10000. It then reads the parent's Wawi row and
 * the shop settings. Each child copies parent fields, adds its values' surcharges to the prices,
 * and then goes through the same stock-policy, default-stock, fakebestand and deactivation steps
 * in both branches. When the parent has no property names, the list comes back empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
    public partial class TArtikel : WawiTable
    {
        /// <summary>
        /// unicorn is used only to load the shop settings, while wawi supplies the parent's
        /// TArtikel row and, when needed, the shop list. supportedFeatures decides whether
        /// out-of-stock children are switched off here. eigenschaftWerte[i] holds the values for
        /// artikel.EigenschaftenNamen[i].
        /// </summary>
        private static List<VakoArtikel> GenerateVakosFromVariation(DatabaseConnector unicorn, DatabaseConnector wawi,
            UShop shop, Artikel artikel, List<List<Eigenschaftswert>> eigenschaftWerte,
            List<Features> supportedFeatures)
        {
            // Both branches pair names and value lists by position, and the combination branch
            // indexes EigenschaftenNamen[i] for each value. A count mismatch would pair values
            // with the wrong names or run out of names, so it is rejected up front.
            if (artikel.EigenschaftenNamen.Count != eigenschaftWerte.Count)
            {
                throw new ArgumentException("Eigenschaften count must be equals to EigenschaftWerte count");
            }
            // The Combinations result is compared as a long against 10000 before any child is
            // created, so an oversized variation set fails with NotSupportedException without
            // doing any work.
            var checkCount = eigenschaftWerte.Combinations();
            if (checkCount > 10000L)
            {
                throw new NotSupportedException($"Artikel has to many variations({checkCount})");
            }
            var vakos = new List<VakoArtikel>();
            TArtikel wawiArtikel = null;
            // The lookup runs through ExceptionUtils.DoCatched at a silent log level. If no row
            // gets assigned, wawiArtikel stays null and both branches skip the StockPolicyWawi
            // step for every child.
            ExceptionUtils.DoCatched(() =>
            {
                wawiArtikel = wawi.Select<TArtikel>().Where(Columns.ID, artikel.WawiId).ExecuteFirst();
            }, logLevel: Log.LogLevel.Silent);
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            if(artikel.EigenschaftenNamen.Count > 0)
            {
                // With a single property there is nothing to combine: every value of
                // eigenschaftWerte[0] yields exactly one child.
                if (artikel.EigenschaftenNamen.Count == 1)
                {
                    foreach (Eigenschaftswert eigenschaftenWert in eigenschaftWerte[0])
                    {
                        List<WertEigenschaft> eigenschaftWerts = new List<WertEigenschaft>
                        {
                            new WertEigenschaft(artikel.EigenschaftenNamen[0], eigenschaftenWert),
                        };
                        // These writes go to the caller's parent object. From the first iteration
                        // on, OriginalPreis and OriginalPreisReduziert hold the parent's current
                        // prices, so every child adds its surcharge to the same base.
                        if (artikel.OriginalPreis == null)
                        {
                            artikel.OriginalPreis = artikel.Preis;
                        }
                        if (artikel.OriginalPreisReduziert == null)
                        {
                            artikel.OriginalPreisReduziert = artikel.PreisReduziert;
                        }
                        // The price rule: base plus the value's Aufpreis, but only if the base is
                        // above zero and the sum is above zero; otherwise zero. Base 20, Aufpreis
                        // 5 gives 25. Base 20, Aufpreis -25 gives 0. Base 0, Aufpreis 5 also gives
                        // 0. The same result is written to the child's OriginalPreis, and the
                        // reduced price follows the same rule. ArtNr and Ean come from the value,
                        // stock from the value's Lagerbestand, and NoHersteller swaps in an empty
                        // Hersteller.
                        VakoArtikel vakoArtikel = new VakoArtikel(artikel, eigenschaftWerts, settings.InheritAttributeToParent)
                                                      {
                                                          Name = artikel.Name,
                                                          LastCheck = artikel.LastCheck,
                                                          LastChange = artikel.LastChange,
                                                          ArtikelNummer = eigenschaftenWert.ArtNr ?? artikel.ArtikelNummer,
                                                          Preis = (artikel.OriginalPreis ?? artikel.Preis) > decimal.Zero &&
                                                                  (artikel.OriginalPreis ?? artikel.Preis) + eigenschaftenWert.Aufpreis > decimal.Zero ?
                                                                              (artikel.OriginalPreis ?? artikel.Preis) + eigenschaftenWert.Aufpreis : decimal.Zero,
                                                          OriginalWaehrung = artikel.OriginalWaehrung,
                                                          Isbn = (settings != null && !settings.NoIsbn ? artikel.Isbn : string.Empty),
                                                          Ean = (settings != null && !settings.NoEan ? eigenschaftenWert.Ean : string.Empty),
                                                          Mpn = (settings != null && !settings.NoHan ? artikel.Mpn : string.Empty),
                                                          Asin = artikel.Asin,
                                                          PreisReduziert = (artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) > decimal.Zero &&
                                                                  (artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) + eigenschaftenWert.Aufpreis > decimal.Zero ?
                                                              (artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) + eigenschaftenWert.Aufpreis : decimal.Zero,
                                                          Grundpreis = artikel.Grundpreis,
                                                          LagerbestandWawi = eigenschaftenWert.Lagerbestand,
                                                          Lieferzeit = artikel.Lieferzeit,
                                                          VersandKlasse = artikel.VersandKlasse,
                                                          Hersteller = (!settings.NoHersteller ? artikel.Hersteller : new Hersteller()),
                                                          Shops = artikel.Shops,
                                                          FunktionsAttribute = artikel.FunktionsAttribute,
                                                          OriginalPreis = (artikel.OriginalPreis ?? artikel.Preis) > decimal.Zero &&
                                                                  (artikel.OriginalPreis ?? artikel.Preis) + eigenschaftenWert.Aufpreis > decimal.Zero ?
                                                                              (artikel.OriginalPreis ?? artikel.Preis) + eigenschaftenWert.Aufpreis : decimal.Zero,
                                                          OriginalPreisReduziert = (artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) > decimal.Zero &&
                                                                  (artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) + eigenschaftenWert.Aufpreis > decimal.Zero ?
                                                              (artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) + eigenschaftenWert.Aufpreis : decimal.Zero,
                                                          OriginalStaffelPreise = artikel.OriginalStaffelPreise,
                                                          HatDropshippingLieferant = artikel.HatDropshippingLieferant,
                                                          EkNetto = artikel.EkNetto,
                                                          MwSt = artikel.MwSt,
                                                          Lieferstatus = artikel.Lieferstatus,
                                                          Lager = artikel.Lager,
                                                          Menge = artikel.Menge,
                                                          ArtikelPuffer = artikel.ArtikelPuffer,
                                                          LagerAktiv = artikel.LagerAktiv,
                                                          PreisUvp = artikel.PreisUvp,
                                                          GlobalPuffer = artikel.GlobalPuffer
                                                      };
                        // Runs after the initializer, which copied PreisUvp from the parent, so
                        // NoUvp overrides that copy.
                        if (settings != null && settings.NoUvp)
                        {
                            vakoArtikel.PreisUvp = decimal.Zero;
                        }
                        // The Wawi shop lookup happens only when the parent carried no shops, so a
                        // parent with shops passes its list through unchanged.
                        if (vakoArtikel.Shops == null || vakoArtikel.Shops.Count == 0)
                        {
                            vakoArtikel.Shops = TArtikelShop.GetShops(wawi, vakoArtikel);
                        }
                        // Appends to the lists the VakoArtikel already holds instead of replacing
                        // them.
                        vakoArtikel.KundenGruppen.AddRange(artikel.KundenGruppen);
                        vakoArtikel.Kategorien.AddRange(artikel.Kategorien);
                        vakoArtikel.EigenschaftenNamen.AddRange(artikel.EigenschaftenNamen);
                        if (wawiArtikel != null)
                        {
                            // The child's stock policy is on only if the parent tracks stock, the
                            // Wawi row has LagerKleinerNull off and has LagerVariation on. Without
                            // a Wawi row, this value is left as the constructor set it.
                            vakoArtikel.StockPolicyWawi = artikel.StockPolicy && !wawiArtikel.LagerKleinerNull &&
                                                          wawiArtikel.LagerVariation;
                        }
                        vakoArtikel.MultiAktiv.ValueWawi = artikel.Aktiv;
                        // Reads Lagerbestand, not the LagerbestandWawi just assigned. The floor
                        // means a stock of 0.7 counts as zero. Only parents without a stock policy
                        // get the settings' default stock here.
                        if (!artikel.StockPolicy && (long)Math.Floor(vakoArtikel.Lagerbestand) == 0L)
                        {
                            vakoArtikel.LagerbestandWawi = settings.NoStockPolicyDefaultStock;
                        }
                        // Runs after the default-stock step, so a fakebestand attribute wins over
                        // it. If the conversion throws, the exception is swallowed before
                        // StockPolicyWawi is set, leaving both stock and policy as they were.
                        if (artikel.FunktionsAttribute != null && 
                            artikel.FunktionsAttribute.ContainsKey("fakebestand"))
                        {
                            try
                            {
                                vakoArtikel.LagerbestandWawi = Convert.ToDecimal(artikel.FunktionsAttribute["fakebestand"]);
                                vakoArtikel.StockPolicyWawi = true;
                            }
                            catch { }
                        }
                        // A stock-tracked child with zero or negative stock is switched off in
                        // ValueFinal, while ValueWawi keeps the parent's Aktiv. This happens only
                        // when the shop does not list the feature that handles such articles
                        // itself.
                        if(artikel.StockPolicy
                            && vakoArtikel.Lagerbestand <= decimal.Zero 
                            && !supportedFeatures.Contains(Features.SetArticleWithZeroOrSmallerPositiveStockAsInactive))
                        {
                            vakoArtikel.MultiAktiv.ValueFinal = false;
                        }
                        vakos.Add(vakoArtikel);
                    }
                }
                else
                {
                    // Each combination holds one value per property, in the order of
                    // EigenschaftenNamen, which the index i below relies on.
                    foreach (List<Eigenschaftswert> kombination in eigenschaftWerte.CartesianProduct())
                    {
                        List<WertEigenschaft> wertEigenschaften = new List<WertEigenschaft>();
                        string aggregate = null;
                        bool eanAbweichend = false;
                        string artikelNummer = null;
                        // Starts at int.MaxValue so the loop keeps the smallest stock of all
                        // values in the combination. Stocks 5, 2 and 9 give 2. The int cast drops
                        // fractions, so 3.9 becomes 3.
                        int lagerbestand = int.MaxValue;
                        // Surcharges are added to the reduced price only if the parent has one
                        // above zero; otherwise the child keeps the parent's reduced price
                        // unchanged.
                        bool hatPreisReduziert = artikel.PreisReduziert > decimal.Zero;
                        decimal preis = artikel.Preis;
                        decimal preisReduziert = artikel.PreisReduziert;
                        for (int i = 0; i < kombination.Count; i++)
                        {
                            Eigenschaftswert wert = kombination[i];
                            lagerbestand = Math.Min(lagerbestand, (int)kombination[i].Lagerbestand);
                            // Surcharges simply accumulate on the parent's Preis. Preis 20 with
                            // Aufpreis 2 and 3 gives 25. Negative totals are clamped to zero in
                            // the initializer below, where zero itself is kept.
                            preis += wert.Aufpreis;
                            if (hatPreisReduziert)
                            {
                                preisReduziert += wert.Aufpreis;
                            }
                            // The EAN survives only while every value so far has the same one; two
                            // differing values reset it to null and it stays null, so with A, B, C
                            // there is no result.
                            if (aggregate == null && !eanAbweichend)
                            {
                                aggregate = wert.Ean;
                            }
                            else if (aggregate != null && !aggregate.Equals(wert.Ean))
                            {
                                aggregate = null;
                                eanAbweichend = true;
                            }
                            // The first non-null ArtNr starts the number, and each later ArtNr
                            // that differs from the string built so far is appended. A, A, B gives
                            // A, then A, then AB. A, B, B gives A, then AB, then ABB, because the
                            // comparison is against the accumulated string.
                            if (artikelNummer == null)
                            {
                                artikelNummer = wert.ArtNr;
                            }
                            else if (!artikelNummer.Equals(wert.ArtNr))
                            {
                                artikelNummer = artikelNummer + wert.ArtNr;
                            }
                            // Pairs the value with the property name at the same position, using
                            // the order checked at the method's start.
                            wertEigenschaften.Add(new WertEigenschaft(artikel.EigenschaftenNamen[i], wert));
                        }
                        // Unlike the single-property branch, this initializer copies no
                        // Hersteller, Shops, KundenGruppen, EkNetto, Lieferstatus, Lager or
                        // dropshipping flag; the try block below fills those from the parent. The
                        // Ean is the shared EAN of all values or null, blanked entirely when NoEan
                        // is set. The ArtikelNummer falls back to the parent's when no value has
                        // an ArtNr.
                        VakoArtikel vakoArtikel = new VakoArtikel(artikel, wertEigenschaften, settings.InheritAttributeToParent)
                                                      {
                                                          Name = artikel.Name,
                                                          LastCheck = artikel.LastCheck,
                                                          LastChange = artikel.LastChange,
                                                          Isbn = (settings != null && !settings.NoIsbn
                                                                      ? artikel.Isbn
                                                                      : string.Empty),
                                                          Mpn = (settings != null && !settings.NoHan
                                                                     ? artikel.Mpn
                                                                     : string.Empty),
                                                          Asin = artikel.Asin,
                                                          Grundpreis = artikel.Grundpreis,
                                                          Lieferzeit = artikel.Lieferzeit,
                                                          Preis = preis >= decimal.Zero ? preis : (decimal.Zero),
                                                          OriginalWaehrung = artikel.OriginalWaehrung,
                                                          PreisReduziert = preisReduziert >= decimal.Zero ? preisReduziert : (decimal.Zero),
                                                          ArtikelNummer = artikelNummer ?? artikel.ArtikelNummer,
                                                          Ean = settings.NoEan ? string.Empty : aggregate,
                                                          LagerbestandWawi = lagerbestand,
                                                          VersandKlasse = artikel.VersandKlasse,
                                                          Menge = artikel.Menge,
                                                          ArtikelPuffer = artikel.ArtikelPuffer,
                                                          LagerAktiv = artikel.LagerAktiv,
                                                          PreisUvp = artikel.PreisUvp,
                                                          GlobalPuffer = artikel.GlobalPuffer
                                                      };
                        // Same UVP override as in the single-property branch, applied after the
                        // initializer copied the parent's value.
                        if (settings != null && settings.NoUvp)
                        {
                            vakoArtikel.PreisUvp = decimal.Zero;
                        }
                        // Parent categories are appended here, so the later empty-list check on
                        // Kategorien in the try block finds them already present and does not add
                        // them twice.
                        vakoArtikel.Kategorien.AddRange(artikel.Kategorien);
                        vakoArtikel.EigenschaftenNamen.AddRange(artikel.EigenschaftenNamen);
                        // Same stock-policy and stock rules as the single-property branch, in the
                        // same order: Wawi policy, default stock, fakebestand override, then
                        // deactivation.
                        if(wawiArtikel != null)
                        {
                            vakoArtikel.StockPolicyWawi = artikel.StockPolicy && !wawiArtikel.LagerKleinerNull &&
                                                          wawiArtikel.LagerVariation;
                        }
                        vakoArtikel.MultiAktiv.ValueWawi = artikel.Aktiv;
                        if (!artikel.StockPolicy && (long)Math.Floor(vakoArtikel.Lagerbestand) == 0L)
                        {
                            vakoArtikel.LagerbestandWawi = settings.NoStockPolicyDefaultStock;
                        }
                        if (artikel.FunktionsAttribute != null && 
                            artikel.FunktionsAttribute.ContainsKey("fakebestand"))
                        {
                            try
                            {
                                vakoArtikel.LagerbestandWawi = Convert.ToDecimal(artikel.FunktionsAttribute["fakebestand"]);
                                vakoArtikel.StockPolicyWawi = true;
                            }
                            catch { }
                        }
                        if(artikel.StockPolicy
                            && vakoArtikel.Lagerbestand <= decimal.Zero 
                            && !supportedFeatures.Contains(Features.SetArticleWithZeroOrSmallerPositiveStockAsInactive))
                        {
                            vakoArtikel.MultiAktiv.ValueFinal = false;
                        }
                        // Fills the fields the initializer left out from the parent, each only
                        // where the child's value is missing, empty or not positive. Any exception
                        // is logged as a warning and the child is still added with whatever had
                        // been filled by then.
                        try
                        {
                            // The parent's manufacturer name, description and homepage are copied
                            // into the child's own Hersteller object instead of sharing the
                            // parent's instance. The NoHersteller check comes afterwards, so the
                            // setting always ends with an empty Hersteller.
                            if (vakoArtikel.Hersteller == null)
                            {
                                vakoArtikel.Hersteller = new Hersteller();
                            }
                            if (!TextUtils.HasContent(vakoArtikel.Hersteller.Name, false) && artikel.Hersteller != null)
                            {
                                vakoArtikel.Hersteller.Name = artikel.Hersteller.Name;
                                vakoArtikel.Hersteller.Beschreibung = artikel.Hersteller.Beschreibung;
                                vakoArtikel.Hersteller.Homepage = artikel.Hersteller.Homepage;
                            }
                            if (settings != null && settings.NoHersteller)
                            {
                                vakoArtikel.Hersteller = new Hersteller();
                            }
                            // Customer groups and shops are taken from the parent only when the
                            // child has none. If the parent had no shops either, they are looked
                            // up in Wawi for this child.
                            if(vakoArtikel.KundenGruppen == null)
                            {
                                vakoArtikel.KundenGruppen = new List<Kundengruppe>();
                            }
                            if(vakoArtikel.KundenGruppen.Count == 0 && artikel.KundenGruppen != null && 
                                artikel.KundenGruppen.Count > 0)
                            {
                                vakoArtikel.KundenGruppen.AddRange(artikel.KundenGruppen);
                            }
                            if (vakoArtikel.Shops == null)
                            {
                                vakoArtikel.Shops = new List<WawiShop>();
                            }
                            if (vakoArtikel.Shops.Count == 0 && artikel.Shops != null && artikel.Shops.Count > 0)
                            {
                                vakoArtikel.Shops.AddRange(artikel.Shops);
                            }
                            if (vakoArtikel.Shops == null || vakoArtikel.Shops.Count == 0)
                            {
                                vakoArtikel.Shops = TArtikelShop.GetShops(wawi, vakoArtikel);
                            }

                            // The dropshipping flag is only ever switched on here, never cleared.
                            if (artikel.HatDropshippingLieferant)
                            {
                                vakoArtikel.HatDropshippingLieferant = true;
                            }
                            // EkNetto and, further down, VersandKlasse are copied only when the
                            // child's value is not positive and the parent's is.
                            if (vakoArtikel.EkNetto <= decimal.Zero && artikel.EkNetto > decimal.Zero)
                            {
                                vakoArtikel.EkNetto = artikel.EkNetto;
                            }
                            if (vakoArtikel.Kategorien == null)
                            {
                                vakoArtikel.Kategorien = new List<Kategorie>();
                            }
                            if (vakoArtikel.Kategorien.Count == 0 && artikel.Kategorien != null &&
                                artikel.Kategorien.Count > 0)
                            {
                                vakoArtikel.Kategorien.AddRange(artikel.Kategorien);
                            }
                            if (!TextUtils.HasContent(vakoArtikel.Lieferstatus, false) && TextUtils.HasContent(artikel.Lieferstatus, false))
                            {
                                vakoArtikel.Lieferstatus = artikel.Lieferstatus;
                            }
                            // Stock locations follow the same pattern: create an empty list if
                            // missing, then copy the parent's entries only when it is still empty.
                            if (vakoArtikel.Lager == null)
                            {
                                vakoArtikel.Lager = new List<int>();
                            }
                            if (vakoArtikel.Lager.Count == 0 && artikel.Lager != null &&
                                artikel.Lager.Count > 0)
                            {
                                vakoArtikel.Lager.AddRange(artikel.Lager);
                            }
                            if (vakoArtikel.VersandKlasse <= 0 && artikel.VersandKlasse > 0)
                            {
                                vakoArtikel.VersandKlasse = artikel.VersandKlasse;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                        // Runs even after a logged warning, so each combination yields exactly one
                        // child.
                        vakos.Add(vakoArtikel);
                    }
                     
                }
                
            }
            // Holds one child per value or combination, or nothing when the parent had no property
            // names.
            return vakos;
        }
    }
}
