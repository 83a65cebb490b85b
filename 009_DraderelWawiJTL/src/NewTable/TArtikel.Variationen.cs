/*
 * Builds the shop-side variation data of an article from Wawi tables: cross-selling links,
 * variation properties with their values, and variant combinations (VakoArtikel) with prices and
 * stock. AddChildren and UpdateChild check whether the article has rows in TEigenschaft. If it
 * does, they either go through child or variant articles or generate variants from the property
 * values. If it does not, they treat it as a configurable article. The property collectors gather
 * one list of active values per active property and add that property to
 * artikel.EigenschaftenNamen, so the generator can pair names and value lists by position. Results
 * are written into the passed Artikel and VakoArtikel objects instead of being returned.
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
using TXSell = Draderel.Wawi.JTL.Table.TXSell;

namespace Draderel.Wawi.JTL.NewTable
{
    public partial class TArtikel : WawiTable
    {

        /// <summary>
        /// Appends one CrossSelling to artikel.ArtikelQuerverkaufe for each TXSell row whose
        /// Artikel column equals this row's Id. Only the target's WawiId is set. Entries already on
        /// the list are kept as they are.
        /// </summary>
        public void AddQuerverweise(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, Artikel artikel, Dictionary<long, Artikel> knownArtikel)
        {
            Log.Verbose("Add crosssellings to {0}", artikel);
            var xsell = wawi.Select<TXSell>()
                .Where(TXSell.Columns.Artikel, Id)
                .Execute();
            foreach (var x in xsell)
            {
                var querverkauf = artikel.ArtikelQuerverkaufe;
                querverkauf.Add(new CrossSelling { WawiId = x.XSellArtikel });
            }
        }

        /// <summary>
        /// Refreshes one variant of the article. If this row's Id has variation properties, there
        /// are two paths. When a Wawi article with ID vako.WawiId exists, vako.Eigenschaften is
        /// cleared so UpdateVako starts from an empty list. Otherwise vako is filled from the
        /// parent's property values and variant list. Without properties the article goes through
        /// AddKonfigartikel.
        /// </summary>
        public void UpdateChild(DatabaseConnector wawi, DatabaseConnector unicorn,
                                         UShop shop, List<Sprache> supportedLanguages,
                                         Dictionary<long, Artikel> knownArtikel,
                                         Artikel artikel,
                                         VakoArtikel vako,
                                         List<Features> supportedFeatures,
                                         ShopSettings shopSettings, int maxPictures)
        {

            // Only existence matters here: any TEigenschaft row returned by ExecuteFirst marks the
            // article as one with variations.
            if (wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.Artikel, Id).ExecuteFirst() != null)
            {
                var merkmalArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, vako.WawiId).ExecuteFirst();
                if (merkmalArtikel != null)
                {
                    vako.Eigenschaften.Clear();
                    UpdateVako(wawi, unicorn, shop, supportedLanguages, knownArtikel,
                        artikel, vako, merkmalArtikel, supportedFeatures, maxPictures);
                }
                else
                {
                    // There is no Wawi article for this variant, so its data comes from the parent
                    // artikel's property values and its VakoArtikel list.
                    AddVariationsEigenschaften(unicorn, wawi, shop,
                         artikel, vako);
                }
            }
            else
            {
                AddKonfigartikel(wawi, unicorn, shop, artikel, supportedFeatures, shopSettings);
                if (artikel.VakoArtikel != null)
                {
                    foreach (var currentVako in artikel.VakoArtikel)
                    {
                        if (vako.VakoHash.Equals(currentVako.VakoHash))
                            vako = currentVako;
                    }
                }
            }
        }

        /// <summary>
        /// Updates a variant that has no Wawi article of its own. Each property value in vako is
        /// re-read from TEigenschaft and TEigenschaftwert. Entries without a value, with a missing
        /// row, or whose property does not convert to a WertEigenschaft are skipped. Next, price,
        /// stock, category and naming fields are copied from the first matching entry of
        /// artikel.VakoArtikel. Finally every value in vako is marked active.
        /// </summary>
        private void AddVariationsEigenschaften(DatabaseConnector unicorn, DatabaseConnector wawi,
            UShop shop, Artikel artikel, VakoArtikel vako)
        {

            // Enumerates a copy, so changes to vako.Eigenschaften during the loop cannot
            // invalidate the enumerator.
            foreach (var eigenschaft in new List<WertEigenschaft>(vako.Eigenschaften))
            {
                if (eigenschaft.Wert == null)
                    continue;
                var eigenschaftEntity = wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.ID, eigenschaft.WawiId).ExecuteFirst();
                if (eigenschaftEntity == null)
                    continue;
                var p = eigenschaftEntity.Convert(wawi);
                WertEigenschaft r = p as WertEigenschaft;
                if (r == null)
                    continue;
                var w = wawi.Select<TEigenschaftwert>().Where(TEigenschaftwert.Columns.ID, eigenschaft.Wert.WawiId).ExecuteFirst();
                if (w == null)
                    continue;
                var xx = w.ConvertWithImage(unicorn, wawi, shop, p);
                // The value gets its own stock only when LagerVariation is set and
                // LagerKleinerNull is not; otherwise it gets the article's stock. Example: value
                // stock 3, article stock 10, LagerVariation true, LagerKleinerNull false → 3. With
                // LagerKleinerNull true → 10.
                xx.Lagerbestand = (LagerVariation && !LagerKleinerNull) ? w.Lagerbestand : artikel.Lagerbestand;
            }

            try
            {
                VakoArtikel vakoArtikel = null;
                // A candidate matches when each of its properties, by name and value text, also
                // appears in vako. Extra properties in vako do not prevent a match, and a
                // candidate with no properties matches at once. Example: vako with Farbe=Rot and
                // Größe=M matches a candidate Farbe=Rot but not Farbe=Blau. Only the first match
                // is used.
                foreach (var waehlbarInMerkmalliste in artikel.VakoArtikel)
                {
                    var match = true;
                    foreach (var wmm in waehlbarInMerkmalliste.Eigenschaften)
                    {
                        string vname = wmm.Name;
                        string wname = wmm.Wert.Wert;

                        if (vako.Eigenschaften.Any(we => we.Name == vname && we.Wert.Wert == wname)) continue;
                        match = false;
                        break;
                    }

                    if (match)
                    {
                        vakoArtikel = waehlbarInMerkmalliste;
                        break;
                    }
                }
                // On a match the variant takes over the candidate's prices, currency, stock and
                // buffer values, categories, names and nested VakoArtikel. With no match, vako
                // keeps its own values.
                if (vakoArtikel != null)
                {
                    vako.LagerbestandWawi = vakoArtikel.LagerbestandWawi;
                    vako.Kategorien = vakoArtikel.Kategorien;
                    vako.Preis = vakoArtikel.Preis;
                    vako.OriginalWaehrung = vakoArtikel.OriginalWaehrung;
                    vako.PreisReduziert = vakoArtikel.PreisReduziert;
                    vako.SonderpreisDatum = vakoArtikel.SonderpreisDatum;
                    vako.EigenschaftenNamen = vakoArtikel.EigenschaftenNamen;
                    vako.VakoArtikel = vakoArtikel.VakoArtikel;
                    vako.LagerAktiv = vakoArtikel.LagerAktiv;
                    vako.Name = vakoArtikel.Name;
                    vako.PreisUvp = vakoArtikel.PreisUvp;
                    vako.ArtikelPuffer = vakoArtikel.ArtikelPuffer;
                    vako.GlobalPuffer = vakoArtikel.GlobalPuffer;
                }
            }
            catch (Exception ex)
            {
                // Any exception during matching or copying is only logged, for example a null
                // artikel.VakoArtikel or a property whose Wert is null. The values are still
                // activated below.
                Log.Warning(ex);
            }

            // Runs whether or not a matching variant was found.
            foreach (var i in vako.Eigenschaften)
            {
                if (i.Wert != null)
                    i.Wert.Aktiv = true;
            }
        }

        /// <summary>
        /// Fills artikel's variants on first load. An article with properties and at least one
        /// child row (VaterArtikel equal to this Id) gets its variants from AddVakos. One with
        /// properties but no children gets variants generated from its property values. One without
        /// properties goes through AddKonfigartikel.
        /// </summary>
        public void AddChildren(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages,
            Dictionary<long, Artikel> knownArtikel, Artikel artikel, List<Features> supportedFeatures,
            ShopSettings shopSettings, int maxPictures)
        {
            if (wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.Artikel, Id).
                    ExecuteFirst() != null)
            {
                if (wawi.Select<TArtikel>().Where(TArtikel.Columns.VaterArtikel, Id).
                        ExecuteFirst() != null)
                {
                    AddVakos(wawi, unicorn, shop, supportedLanguages,
                        knownArtikel, artikel, supportedFeatures, maxPictures, shopSettings);
                }
                else
                {
                    AddVariationsEigenschaften(unicorn, wawi, shop, artikel,
                        supportedFeatures);
                }
            }
            else
            {
                AddKonfigartikel(wawi, unicorn, shop, artikel, supportedFeatures, shopSettings);
            }
        }

        /// <summary>
        /// Reads the Wawi article by artikel.WawiId, not by this row, so the stock flags come from
        /// that article; if it does not exist, nothing happens. For each active property, a
        /// WertEigenschaft with at least one active value adds its converted values as one list to
        /// eigenschaftWerte. A FreitextEigenschaft goes to artikel.FreitextEigenschaften.
        /// Properties without active values add nothing.
        /// </summary>
        private static void AddVariationsEigenschaften(DatabaseConnector unicorn, DatabaseConnector wawi,
            UShop shop, Artikel artikel, List<Features> supportedFeatures)
        {
            var wawiArtikel =
                    wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, artikel.WawiId).ExecuteFirst();
            if (wawiArtikel != null)
            {
                var eigenschaftWerte = new List<List<Eigenschaftswert>>();
                var variationsEigenschaften =
                    wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.Artikel, wawiArtikel.Id).
                        Where(TEigenschaft.Columns.Aktiv, "Y").Execute();
                if (variationsEigenschaften.Count > 0)
                {
                    foreach (var eigenschaft in variationsEigenschaften)
                    {
                        var unicornEigenschaft = eigenschaft.Convert(wawi);
                        WertEigenschaft eigenschaftAsWert = unicornEigenschaft as WertEigenschaft;
                        FreitextEigenschaft eigenschaftAsFreitext = unicornEigenschaft as FreitextEigenschaft;

                        if (eigenschaftAsWert != null)
                        {
                            var eigenschaftWerteVariation = new List<Eigenschaftswert>();
                            var variationsEigenschaftsWerte =
                                wawi.Select<TEigenschaftwert>().Where(TEigenschaftwert.Columns.Eigenschaft, eigenschaftAsWert.WawiId).
                                    Where(TEigenschaftwert.Columns.Aktiv, "Y").Execute();
                            if (variationsEigenschaftsWerte.Count > 0)
                            {
                                foreach (var eigenschaftWert in variationsEigenschaftsWerte)
                                {
                                    var unicornWert = eigenschaftWert.ConvertWithImage(unicorn, wawi, shop,
                                                                       unicornEigenschaft);

                                    // Same stock rule as in the variant update, but with the flags
                                    // of the article loaded by WawiId.
                                    unicornWert.Lagerbestand = (wawiArtikel.LagerVariation && !wawiArtikel.LagerKleinerNull) ? eigenschaftWert.Lagerbestand : artikel.Lagerbestand;
                                    eigenschaftWerteVariation.Add(unicornWert);
                                }
                                eigenschaftWerte.Add(eigenschaftWerteVariation);

                                // The property is added to EigenschaftenNamen only when no entry
                                // with an equal name exists yet; the comparison is case-sensitive.
                                if (artikel.EigenschaftenNamen.Any(x => x.Name.Equals(unicornEigenschaft.Name)))
                                    continue;
                                artikel.EigenschaftenNamen.Add(unicornEigenschaft);
                            }
                        }
                        else if (eigenschaftAsFreitext != null)
                        {
                            artikel.FreitextEigenschaften.Add(eigenschaftAsFreitext);
                        }
                    }

                    // Generated variants are merged by VakoHash. An unknown hash is appended, and
                    // a known one replaces the existing entry at its position, so earlier variants
                    // keep their order.
                    var vakos = GenerateVakosFromVariation(unicorn, wawi, shop, artikel, eigenschaftWerte, supportedFeatures);

                    if (vakos != null)
                    {
                        foreach (var vakoArtikel in vakos)
                        {
                            if (!artikel.VakoArtikel.Any(vako => vako.VakoHash.Equals(vakoArtikel.VakoHash)))
                            {
                                artikel.VakoArtikel.Add(vakoArtikel);
                            }
                            else
                            {
                                var first = artikel.VakoArtikel.First(vako => vako.VakoHash.Equals(vakoArtikel.VakoHash));
                                var index = artikel.VakoArtikel.IndexOf(first);
                                if (index != -1)
                                {
                                    artikel.VakoArtikel[index] = vakoArtikel;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like the static collector but reads the properties of this row's Id and uses this
        /// row's stock flags. It ignores free-text properties and appends the generated variants
        /// with AddRange without comparing VakoHash. If the article has no active properties,
        /// nothing is added.
        /// </summary>
        private void AddMinimumVariationsEigenschaften(DatabaseConnector unicorn, DatabaseConnector wawi,
            UShop shop, Artikel artikel)
        {
            var eigenschaftWerte = new List<List<Eigenschaftswert>>();
            var variationsEigenschaften = wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.Artikel, Id)
                .Where(TEigenschaft.Columns.Aktiv, "Y").Execute();
            if (variationsEigenschaften.Count > 0)
            {
                foreach (var eigenschaft in variationsEigenschaften)
                {
                    var unicornEigenschaft = eigenschaft.Convert(wawi);
                    var eigenschaftAsWert = unicornEigenschaft as WertEigenschaft;
                    if (eigenschaftAsWert != null)
                    {
                        var eigenschaftWerteVariation = new List<Eigenschaftswert>();
                        var variationsEigenschaftsWerte =
                            wawi.Select<TEigenschaftwert>().Where(TEigenschaftwert.Columns.Eigenschaft, eigenschaftAsWert.WawiId).
                                Where(TEigenschaftwert.Columns.Aktiv, "Y").Execute();
                        if (variationsEigenschaftsWerte.Count > 0)
                        {
                            foreach (var eigenschaftWert in variationsEigenschaftsWerte)
                            {
                                var unicornWert = eigenschaftWert.ConvertWithImage(unicorn, wawi, shop,
                                                                   unicornEigenschaft);
                                unicornWert.Lagerbestand = (LagerVariation && !LagerKleinerNull) ? eigenschaftWert.Lagerbestand : artikel.Lagerbestand;
                                eigenschaftWerteVariation.Add(unicornWert);
                            }
                            eigenschaftWerte.Add(eigenschaftWerteVariation);

                            if (!artikel.EigenschaftenNamen.Any(x => x.Name.Equals(unicornEigenschaft.Name)))
                                artikel.EigenschaftenNamen.Add(unicornEigenschaft);
                        }
                    }
                }
                // The generator throws when EigenschaftenNamen and eigenschaftWerte differ in
                // count. A name already listed before this call without a value list collected
                // here therefore makes it fail.
                artikel.VakoArtikel.AddRange(GenerateMinimumVakosFromVariation(wawi, unicorn, shop, artikel, eigenschaftWerte));
            }
        }

        /// <summary>
        /// Turns the per-property value lists into priced VakoArtikel objects. It requires one
        /// value list per entry of artikel.EigenschaftenNamen, in the same order, and refuses when
        /// the count reported by Combinations exceeds 10000. With one property, each value yields
        /// one variant priced by its surcharge. With several, each combination yields one variant
        /// with a WertEigenschaft per property. An empty EigenschaftenNamen yields an empty list.
        /// </summary>
        private static List<VakoArtikel> GenerateMinimumVakosFromVariation(
    DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel,
    List<List<Eigenschaftswert>> eigenschaftWerte)
        {
            if (artikel.EigenschaftenNamen.Count != eigenschaftWerte.Count)
                throw new ArgumentException("Eigenschaften count must be equals to EigenschaftWerte count");

            var presize = eigenschaftWerte.Combinations();
            if (presize > 10000)
                throw new NotSupportedException("Artikel has to many variations(" + presize + ")");

            var result = new List<VakoArtikel>();

            TArtikel wawiArtikel = null;
            ExceptionUtils.DoCatched(() =>
            {
                wawiArtikel =
                    wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, artikel.WawiId).
                        ExecuteFirst();
            }, false);

            // settings provides InheritAttributeToParent for every VakoArtikel and the NoUvp
            // switch used in the single-property branch.
            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);

            if (artikel.EigenschaftenNamen.Count > 0)
            {
                if (artikel.EigenschaftenNamen.Count == 1)
                {
                    foreach (var currentEigenschaftWerte in eigenschaftWerte[0])
                    {
                        // These originals are written onto the parent artikel itself. Once set,
                        // later values and later calls use them as the base instead of Preis and
                        // PreisReduziert.
                        if (!artikel.OriginalPreis.HasValue)
                            artikel.OriginalPreis = artikel.Preis;
                        if (!artikel.OriginalPreisReduziert.HasValue)
                            artikel.OriginalPreisReduziert = artikel.PreisReduziert;

                        // Each price is the base plus the value's Aufpreis, but it becomes 0 when
                        // the base or the sum is not positive. Example: base 20, Aufpreis 5 → 25.
                        // Aufpreis -25 → -5 → 0. Base 0 with Aufpreis 5 → 0. The Original fields
                        // use the same formula.
                        var vakoArtikel = new VakoArtikel(artikel, settings.InheritAttributeToParent)
                        {
                            Preis = ((artikel.OriginalPreis ?? artikel.Preis) > 0 &&
                                     (artikel.OriginalPreis ?? artikel.Preis) +
                                     currentEigenschaftWerte.Aufpreis > 0)
                                        ? ((artikel.OriginalPreis ?? artikel.Preis) +
                                           currentEigenschaftWerte.Aufpreis)
                                        : 0,
                            PreisReduziert = ((artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) > 0 &&
                                              (artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) +
                                              currentEigenschaftWerte.Aufpreis > 0)
                                                    ? ((artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) +
                                                        currentEigenschaftWerte.Aufpreis)
                                                    : 0,
                            OriginalPreis = ((artikel.OriginalPreis ?? artikel.Preis) > 0 &&
                                             (artikel.OriginalPreis ?? artikel.Preis) +
                                             currentEigenschaftWerte.Aufpreis > 0)
                                                ? ((artikel.OriginalPreis ?? artikel.Preis) +
                                                   currentEigenschaftWerte.Aufpreis)
                                                : 0,
                            OriginalPreisReduziert = ((artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) > 0 &&
                                                      (artikel.OriginalPreisReduziert ?? artikel.PreisReduziert) +
                                                      currentEigenschaftWerte.Aufpreis > 0)
                                                            ? ((artikel.OriginalPreisReduziert ??
                                                                artikel.PreisReduziert) +
                                                                currentEigenschaftWerte.Aufpreis)
                                                            : 0,
                            OriginalStaffelPreise = artikel.OriginalStaffelPreise,
                            MwSt = artikel.MwSt,
                            PreisUvp = artikel.PreisUvp,
                            OriginalWaehrung = artikel.OriginalWaehrung
                        };

                        // When NoUvp is set, every variant built in this branch gets PreisUvp 0.
                        if (settings != null && settings.NoUvp)
                            vakoArtikel.PreisUvp = 0;

                        result.Add(vakoArtikel);
                    }
                }
                else
                {
                    // Each element of lists is one combination. j[index] is paired with
                    // EigenschaftenNamen[index], so each combination must keep the order of
                    // eigenschaftWerte.
                    var lists = eigenschaftWerte.CartesianProduct();

                    foreach (var j in lists)
                    {
                        var attributes = new List<WertEigenschaft>();
                        // Surcharges are added to the reduced price only when the parent has one.
                        // A parent with PreisReduziert 0 gives 0 to every variant.
                        bool reduced = artikel.PreisReduziert > 0;
                        decimal col = artikel.Preis;
                        decimal rcol = artikel.PreisReduziert;

                        for (var index = 0; index < j.Count; index++)
                        {
                            var currentEigenschaftWerte = j[index];

                            col += currentEigenschaftWerte.Aufpreis;
                            if (reduced)
                            {
                                rcol += currentEigenschaftWerte.Aufpreis;
                            }
                            attributes.Add(new WertEigenschaft(artikel.EigenschaftenNamen[index], currentEigenschaftWerte));
                        }

                        // Negative sums are clamped to 0, while a zero base stays as it is.
                        // Example: Preis 10, PreisReduziert 8, Aufpreise 2 and -3 → Preis 9,
                        // PreisReduziert 7. Aufpreis -12 on Preis 10 → 0.
                        var vako = new VakoArtikel(artikel, attributes, settings.InheritAttributeToParent)
                        {
                            Preis = (col >= 0) ? col : 0,
                            PreisReduziert = (rcol >= 0) ? rcol : 0,
                            OriginalWaehrung = artikel.OriginalWaehrung
                        };
                        result.Add(vako);
                    }
                }
            }
            return result;
        }
    }
}
