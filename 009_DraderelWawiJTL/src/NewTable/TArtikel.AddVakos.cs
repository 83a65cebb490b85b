/*
 * Builds the variant children (vakos) of a parent article from wawi rows. AddMinimumVakos gives
 * each active child row a lightweight VakoArtikel with tax, prices and currency, and never sets
 * its WawiId itself. AddVakos first collects the parent's active property names, then drops those
 * minimal entries and builds full variants through UpdateVako, replacing any variant with an equal
 * VakoHash. When the wawi version is below JtlConnector.MinVersion, both methods hand over to
 * TArtikel2.AddVakos, and both throw above 10000 active children. For configuration articles,
 * CollectKonfigVariant turns configuration groups into value lists, which AddMinimumKonfigartikel
 * passes to GenerateMinimumVakosFromVariation.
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
using Draderel.Wawi.JTL.Table;

namespace Draderel.Wawi.JTL.NewTable
{
    public partial class TArtikel : WawiTable
    {
        /// <summary>
        /// Adds one priced VakoArtikel per active child of artikel, in Sort order, without reading
        /// the child's properties or values. It also merges the parent's active property names into
        /// artikel.EigenschaftenNamen. AddVakos later removes these entries by their zero WawiId.
        /// </summary>
        public static void AddMinimumVakos(
            DatabaseConnector wawi,
            DatabaseConnector unicorn,
            UShop shop,
            List<Sprache> supportedLanguages,
            Dictionary<long, Artikel> knownArtikel,
            Artikel artikel,
            List<Features> supportedFeatures,
            ShopSettings shopSettings)
        {
            // Older wawi schemas are served entirely by TArtikel2.AddVakos, so nothing below runs
            // for them.
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                TArtikel2.AddVakos(
                    wawi,
                    unicorn,
                    shop,
                    supportedLanguages,
                    knownArtikel,
                    artikel,
                    supportedFeatures,
                    shopSettings);
                return;
            }
            // Counts the active children before loading them, so an oversized article fails before
            // any rows are read.
            var count = wawi.AggregateFunction<TArtikel>(0)
                .Count(Columns.ID)
                .Where(Columns.VaterArtikel, artikel.WawiId)
                .Where(Columns.Aktiv, "Y")
                .ExecuteInt64();

            // The limit is strict: exactly 10000 children still pass, and 10001 throws.
            if (count > 10000)
            {
                throw new NotSupportedException("Artikel has to many vakos(" + count + ")");
            }

            // Children come back ordered by Sort, so artikel.VakoArtikel receives them in that
            // order after any entries already in the list.
            var tArtikel = wawi
                .Select<TArtikel>()
                .Where(Columns.VaterArtikel, artikel.WawiId)
                .Where(Columns.Aktiv, "Y")
                .OrderBy(Columns.Sort)
                .Execute();
            foreach (var tArtikelKind in tArtikel)
            {
                var vakoArtikel = new VakoArtikel(artikel, shopSettings.InheritAttributeToParent);
                // Tax zone 1 is used when neither the company's country nor "DE" yields a zone
                // row. These lookups depend only on shopSettings, so every child gets the same
                // zone.
                long defShipping = 1;
                try
                {
                    TFirma tFirma = null;
                    TSteuerzoneLand tSteuerzoneLand = null;
                    // The company row comes from shopSettings.JtlAccess.Company. If the query
                    // finds nothing, tFirma stays null and the country lookup is skipped.
                    ExceptionUtils.DoCatched(() =>
                    {
                        tFirma = wawi
                            .Select<TFirma>()
                            .Where(TFirma.Columns.ID, shopSettings.JtlAccess.Company)
                            .ExecuteFirst();
                    });

                    if (tFirma != null)
                    {
                        ExceptionUtils.DoCatched(() =>
                        {
                            tSteuerzoneLand = wawi
                                .Select<TSteuerzoneLand>()
                                .Where(TSteuerzoneLand.Columns.Iso, tFirma.LandISO)
                                .ExecuteFirst();
                        });
                    }

                    // Reached when there is no company, or the company's LandISO has no zone row.
                    // The "DE" row is then tried as a second source.
                    if (tSteuerzoneLand == null)
                    {
                        ExceptionUtils.DoCatched(() =>
                        {
                            tSteuerzoneLand = wawi
                                .Select<TSteuerzoneLand>()
                                .Where(TSteuerzoneLand.Columns.Iso, "DE")
                                .ExecuteFirst();
                        });
                    }

                    if (tSteuerzoneLand != null)
                    {
                        defShipping = tSteuerzoneLand.Steuerzone;
                    }
                }
                catch (Exception err)
                {
                    Log.Warning(err);
                }

                TSteuersatz tSteuersatz = null;

                try
                {
                    // The rate is keyed by the child's own Steuerklasse and the zone found above,
                    // so children of one parent can differ in rate.
                    tSteuersatz = wawi.Select<TSteuersatz>()
                        .Where(TSteuersatz.Columns.Steuerklasse, tArtikelKind.Steuerklasse)
                        .Where(TSteuersatz.Columns.Steuerzone, defShipping)
                        .ExecuteFirst();
                }
                catch (Exception err)
                {
                    Log.Warning("Problem on getting tSteuersatz");
                    Log.Warning(err);
                }

                // A missing rate row becomes 19.0 instead of leaving tSteuersatz null, so
                // GetSteuer always gets a value.
                if (tSteuersatz == null)
                {
                    Log.Warning("tSteuersatz was null, creating fallback");
                    tSteuersatz = new TSteuersatz
                    {
                        Steuersatz = 19.0m
                    };
                }

                try
                {
                    // If GetSteuer throws, MwSt keeps whatever the VakoArtikel constructor left
                    // there. The gross price below is then computed from that.
                    vakoArtikel.MwSt = Steuer.GetSteuer(tSteuersatz.Steuersatz);
                }
                catch (Exception err)
                {
                    Log.Warning("Problem on adding mwst");
                    Log.Warning(err);
                }

                try
                {
                    // Must follow the MwSt step: the gross price is derived from the child's
                    // VKNetto and the MwSt just set.
                    vakoArtikel.Preis = JtlConnector.CalcBrutto(tArtikelKind.VKNetto, vakoArtikel.MwSt);
                }
                catch (Exception err)
                {
                    Log.Warning("Problem on adding preis");
                    Log.Warning(err);
                }

                TWaehrung tWaehrung = null;
                try
                {
                    // Only the original currency is taken from the default currency, mapped from
                    // its EAMapping. A null default leaves OriginalWaehrung unset.
                    tWaehrung = TWaehrung.GetDefault(wawi);
                    if (tWaehrung != null)
                    {
                        vakoArtikel.OriginalWaehrung = WaehrungsUtil.MapFromIso(tWaehrung.EAMapping);
                    }
                }
                catch (Exception err)
                {
                    Log.Warning(err);
                }

                try
                {
                    // ArticleDetailsFromShop is passed as an int to this call and to the two price
                    // calls after it.
                    var nettoSonderpreis = GetNettoSonderpreis(wawi, unicorn, shop, vakoArtikel, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
                    // A special price of zero or below counts as none. The date then becomes null
                    // and PreisReduziert becomes 0.0, so the two fields never disagree.
                    vakoArtikel.SonderpreisDatum = nettoSonderpreis > 0
                        ? GetSonderpreisDatum(wawi, shop, vakoArtikel)
                        : null;
                    vakoArtikel.PreisReduziert = nettoSonderpreis > 0 ? CalcBrutto(nettoSonderpreis, vakoArtikel.MwSt) : 0.0m;
                }
                catch (Exception err)
                {
                    Log.Warning("Problem on adding reduced");
                    Log.Warning(err);
                }

                try
                {
                    // Each price step has its own try block, so a failing scale price still lets
                    // SetPreis and the property merge run.
                    vakoArtikel.StaffelPreise = TPreise.GetStaffelpreise(wawi, unicorn, shop, vakoArtikel, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
                }
                catch (Exception err)
                {
                    Log.Warning("Problem on adding staffelpreis");
                    Log.Warning(err);
                }

                try
                {
                    TPreise.SetPreis(wawi, unicorn, shop, vakoArtikel, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
                }
                catch (Exception err)
                {
                    Log.Warning("Problem on set preise");
                    Log.Warning(err);
                }


                // The query uses only the parent's WawiId, so every loop pass reads the same rows.
                // The name check below keeps repeat passes from adding duplicates.
                var children = wawi
                    .Select<TEigenschaft>()
                    .Where(TEigenschaft.Columns.Artikel, artikel.WawiId)
                    .Where(TEigenschaft.Columns.Aktiv, "Y")
                    .OrderBy(TEigenschaft.Columns.Sort)
                    .Execute();
                if (children != null && children.Count > 0)
                {
                    foreach (var tEigenschaft in children)
                    {
                        EigenschaftBase baseEigenschaft = null;
                        try
                        {
                            // A property that fails to convert is treated like one that converts
                            // to null and is skipped.
                            baseEigenschaft = tEigenschaft.Convert(wawi);
                        }
                        catch
                        {

                        }
                        if (baseEigenschaft == null)
                        {
                            continue;
                        }

                        // Names are matched with Equals on Name, so a second property with the
                        // same name is dropped even if its WawiId differs.
                        if (artikel.EigenschaftenNamen.Any(x => x.Name.Equals(baseEigenschaft.Name)))
                        {
                            continue;
                        }

                        artikel.EigenschaftenNamen.Add(baseEigenschaft);
                    }
                }

                // Appended without a hash check, unlike AddVakos.
                artikel.VakoArtikel.Add(vakoArtikel);
            }

        }

        /// <summary>
        /// Builds full variants from every active child. maxPictures reaches UpdateVako, but the
        /// TArtikel2 path below does not receive it.
        /// </summary>
        public static void AddVakos(
            DatabaseConnector wawi,
            DatabaseConnector unicorn,
            UShop shop,
            List<Sprache> supportedLanguages,
            Dictionary<long, Artikel> knownArtikel,
            Artikel artikel,
            List<Features> supportedFeatures,
            int maxPictures,
            ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                TArtikel2.AddVakos(
                    wawi,
                    unicorn,
                    shop,
                    supportedLanguages,
                    knownArtikel,
                    artikel,
                    supportedFeatures,
                    shopSettings);
                return;
            }
            var count = wawi.AggregateFunction<TArtikel>(0)
                .Count(Columns.ID)
                .Where(Columns.VaterArtikel, artikel.WawiId)
                .Where(Columns.Aktiv, "Y")
                .ExecuteInt64();

            if (count > 10000)
            {
                throw new NotSupportedException("Artikel has to many vakos(" + count + ")");
            }

            // The names must be complete before the variant loop: UpdateVako copies
            // artikel.EigenschaftenNamen into each variant and matches combination values against
            // them.
            var children = wawi
                .Select<TEigenschaft>()
                .Where(TEigenschaft.Columns.Artikel, artikel.WawiId)
                .Where(TEigenschaft.Columns.Aktiv, "Y")
                .OrderBy(TEigenschaft.Columns.Sort)
                .Execute();
            if (children != null && children.Count > 0)
            {
                foreach (var tEigenschaft in children)
                {
                    EigenschaftBase baseEigenschaft = null;
                    try
                    {
                        baseEigenschaft = tEigenschaft.Convert(wawi);
                    }
                    catch
                    {

                    }

                    if (baseEigenschaft == null)
                    {
                        continue;
                    }

                    if (artikel.EigenschaftenNamen.Any(x => x.Name.Equals(baseEigenschaft.Name)))
                    {
                        continue;
                    }

                    artikel.EigenschaftenNamen.Add(baseEigenschaft);
                }
            }

            // The minimal variants of AddMinimumVakos (no WawiId, no values) give way to the full ones.
            artikel.VakoArtikel.RemoveAll(vako => vako.WawiId == 0);

            // Same Sort-ordered query as in AddMinimumVakos. A new variant is appended only when
            // no existing one has its hash.
            var tArtikel = wawi
                .Select<TArtikel>()
                .Where(Columns.VaterArtikel, artikel.WawiId)
                .Where(Columns.Aktiv, "Y")
                .OrderBy(Columns.Sort)
                .Execute();
            foreach (var tArtikelKind in tArtikel)
            {
                // A fresh VakoArtikel per child. Its data is filled entirely by UpdateVako from
                // tArtikelKind.
                var vakoArtikel = new VakoArtikel(artikel, shopSettings.InheritAttributeToParent);
                
                UpdateVako(
                    wawi, 
                    unicorn, 
                    shop,
                    supportedLanguages,
                    knownArtikel,
                    artikel, 
                    vakoArtikel, 
                    tArtikelKind,
                    supportedFeatures,
                    maxPictures);

                // The hash is compared only after UpdateVako has filled the variant. A match is
                // replaced in place, keeping its position in the list. Any other equal-hash
                // entries after the first stay untouched.
                if (artikel.VakoArtikel.Any(vako => vako.VakoHash.Equals(vakoArtikel.VakoHash)))
                {
                    var vako = artikel.VakoArtikel.First(vako => vako.VakoHash.Equals(vakoArtikel.VakoHash));
                    var index = artikel.VakoArtikel.IndexOf(vako);
                    // IndexOf on the element just found by First should always succeed. The check
                    // guards the assignment anyway.
                    if (index != -1)
                    {
                        artikel.VakoArtikel[index] = vakoArtikel;
                    }
                }
                else
                {
                    artikel.VakoArtikel.Add(vakoArtikel);
                }
            }
        }
        
        /// <summary>
        /// Fills vakoArtikel from one child row. Categories and property names are inherited from
        /// the parent, then UpdateArtikel loads the child's own data. Finally, each value property
        /// gets the value selected by the child's property combination.
        /// </summary>
        private static void UpdateVako(DatabaseConnector wawi,
            DatabaseConnector unicorn,
            UShop shop,
            List<Sprache> supportedLanguages,
            Dictionary<long, Artikel> knownArtikel,
            Artikel artikel,
            VakoArtikel vakoArtikel,
            TArtikel tArtikelKind,
            List<Features> supportedFeatures,
            int maxPictures)
        {
            // AddRange appends to whatever the constructor placed there. It does not replace.
            vakoArtikel.Kategorien.AddRange(artikel.Kategorien);
            vakoArtikel.EigenschaftenNamen.AddRange(artikel.EigenschaftenNamen);

            tArtikelKind.UpdateArtikel(
                wawi,
                unicorn,
                shop,
                supportedLanguages,
                knownArtikel,
                vakoArtikel,
                supportedFeatures,
                maxPictures,
                true,
                false);


            // Maps the child's combination values by their Eigenschaft id, so each lookup below
            // finds at most one value per property.
            var twerte = wawi
                .Select<TEigenschaftKombiWert>()
                .Where(TEigenschaftKombiWert.Columns.EigenschaftKombi, tArtikelKind.EigenschaftKombi)
                .Execute()
                .Assoc(x => x.Eigenschaft);

            // Only the parent's names are walked. A combination value whose property is not among
            // them is ignored.
            foreach (var eigenschaft in artikel.EigenschaftenNamen)
            {
                var we = eigenschaft as WertEigenschaft;
                var fr = eigenschaft as FreitextEigenschaft;
                if (we != null)
                {
                    // A value property with no value in this child's combination adds nothing to
                    // the variant.
                    if (twerte.ContainsKey(eigenschaft.WawiId))
                    {
                        var tEigenschaftKombiWert = twerte[eigenschaft.WawiId];

                        var tEigenschaftWert = wawi
                            .Select<TEigenschaftwert>()
                            .Where(TEigenschaftwert.Columns.ID, tEigenschaftKombiWert.EigenschaftWert)
                            .ExecuteFirst();

                        if (tEigenschaftWert != null)
                        {
                            // The converted value may come back with a null Wert. Such values are
                            // dropped instead of being added empty.
                            var eigenschaftsWert = tEigenschaftWert.ConvertWithImage(unicorn, wawi, shop, eigenschaft);
                            if (eigenschaftsWert.Wert != null)
                            {
                                var wertEigenschaftAdd = new WertEigenschaft(eigenschaft, eigenschaftsWert);
                                // Equality uses WertEigenschaft.Equals, so a repeated
                                // property/value pair is added once.
                                if (!vakoArtikel.Eigenschaften.Any(x => x.Equals(wertEigenschaftAdd)))
                                {
                                    vakoArtikel.Eigenschaften.Add(wertEigenschaftAdd);
                                }
                            }
                        }
                    }
                }

                // Free-text properties are copied as they are, without any per-child value.
                if (fr != null)
                {
                    vakoArtikel.FreitextEigenschaften.Add(fr);
                }
            }
        }
        
        /// <summary>
        /// Turns this row's configuration groups into minimal variants. It does nothing when
        /// CollectKonfigVariant returns null (no groups, or FallbackArticle mode).
        /// </summary>
        private void AddMinimumKonfigartikel(DatabaseConnector wawi, DatabaseConnector unicorn, 
            UShop shop, Artikel artikel, List<Features> supportedFeatures, ShopSettings shopSettings)
        {
            var konfigVariant = CollectKonfigVariant(wawi, unicorn, shop, artikel, shopSettings);
            if (konfigVariant == null)
            {
                return;
            }

            // The value lists are combined by GenerateMinimumVakosFromVariation. A null result
            // adds nothing.
            var vakoArtikels = GenerateMinimumVakosFromVariation(wawi, unicorn, shop, artikel, konfigVariant);

            if (vakoArtikels != null)
            {
                foreach (var vakoArtikel in vakoArtikels)
                {
                    // Every value is forced active here, even when its item article reported Aktiv
                    // as false.
                    foreach (var wertEigenschaft in vakoArtikel.Eigenschaften)
                    {
                        wertEigenschaft.Wert.Aktiv = true;
                    }
                    // An existing variant with an equal hash wins, and the new one is skipped.
                    // This is the opposite of AddVakos, which replaces it.
                    if (artikel.VakoArtikel.Any(vako => vako.VakoHash.Equals(vakoArtikel.VakoHash)))
                    {
                        continue;
                    }
                    artikel.VakoArtikel.Add(vakoArtikel);
                }
            }
        }

        /// <summary>
        /// The configuration groups of this article (Id) as value lists, one per group with active
        /// items; null when it has no groups or the mode keeps it a plain article.
        /// </summary>
        private List<List<Eigenschaftswert>> CollectKonfigVariant(DatabaseConnector wawi, DatabaseConnector unicorn,
            UShop shop, Artikel artikel, ShopSettings shopSettings)
        {
            // One inner list per group that yields at least one value. The order follows the group
            // query.
            var konfigVariant = new List<List<Eigenschaftswert>>();

            // Groups are looked up by this row's Id, not by artikel.WawiId.
            var artikelKonfigGruppen = wawi.Select<TArtikelkonfiggruppe>()
                .Where(TArtikelkonfiggruppe.Columns.Artikel, Id)
                .Execute();
            
            if (artikelKonfigGruppen != null && artikelKonfigGruppen.Count > 0)
            {
                // The mode checks apply only when artikel is non-null. Unsupported throws
                // ArgumentException, and FallbackArticle returns null so the article stays plain.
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
                    return null;
                }

                artikel.IsKonfiguratorartikel = true;

                
                foreach (var konfigGruppe in artikelKonfigGruppen)
                {
                    // A group without a language row is skipped entirely: it contributes no values
                    // and no name.
                    var tKonfiggruppesprache = TKonfiggruppesprache.GetLanguage(wawi, unicorn, shop, konfigGruppe);
                    if (tKonfiggruppesprache != null)
                    {
                        var eigenschaftsWerte = new List<Eigenschaftswert>();

                        var tKonfigitems =
                            wawi.Select<TKonfigitem>().Where(TKonfigitem.Columns.Konfiggruppe, konfigGruppe.Konfiggruppe)
                                .OrderBy(TKonfigitem.Columns.Sort).Execute();
                        // Items are read in Sort order, which becomes the order of values in the
                        // group's list.
                        foreach (var tKonfigitem in tKonfigitems)
                        {
                            // The item's article must exist and be active. Otherwise the item is
                            // left out of the list.
                            var tArtikel = wawi.Select<TArtikel>().Where(Columns.ID, tKonfigitem.Artikel)
                                .Where(Columns.Aktiv, "Y").ExecuteFirst();

                            if (tArtikel != null)
                            {
                                var tArtikelBeschreibung =
                                    TArtikelBeschreibung.GetComplete(
                                        wawi, new Artikel() {WawiId = tArtikel.Id}, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));

                                // The rate is taken from the item article's Steuerklasse in tax
                                // zone 1. A missing row falls back to 19%, as in AddMinimumVakos.
                                var tSteuersatz = wawi.Select<TSteuersatz>()
                                    .Where(TSteuersatz.Columns.Steuerklasse, tArtikel.Steuerklasse)
                                    .Where(TSteuersatz.Columns.Steuerzone, 1)
                                    .ExecuteFirst();
                                if (tSteuersatz == null)
                                {
                                    Log.Warning("tSteuersatz was null, creating fallback");
                                    tSteuersatz = new TSteuersatz
                                    {
                                        Steuersatz = 19.0m
                                    };
                                }

                                // Base surcharge: the item article's net price made gross with the
                                // zone-1 rate found just above.
                                var preisBrutto = JtlConnector.CalcBrutto(tArtikel.VKNetto, Steuer.GetSteuer(tSteuersatz.Steuersatz));

                                // take language from articleofinterest
                                var tKonfigitemsprache = TKonfigitemsprache.GetLanguage(wawi, unicorn, shop, tKonfigitem);
                                // The language name replaces the description's name only when the
                                // item's Name flag is false and the language row has content.
                                if (!tKonfigitem.Name &&
                                    tKonfigitemsprache != null
                                    && tKonfigitemsprache.Name.HasContent())
                                {
                                    tArtikelBeschreibung.Name = tKonfigitemsprache.Name;
                                }

                                // With the Preis flag set, the customer group's item price is
                                // added on top of the base surcharge.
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
                                                // Gross from net by the percentage, for example
                                                // 10.00 at 19 gives 10.00 × 1.19 = 11.90. If no
                                                // zone-1 rate row exists for the price's
                                                // Steuerklasse, this part is dropped.
                                                var konfPreis =
                                                    tKonfigItemPrice.Preis*
                                                    (1.0m + tSteuersatz2.Steuersatz/100.0m);
                                                preisBrutto += konfPreis;
                                            }
                                        }
                                    }
                                        
                                }
                                // ArtNr joins the parent's number and the item article's number,
                                // so "A100" and "-R" give "A100-R".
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

                        // A group with no usable items creates neither a value list nor a property
                        // name.
                        if (eigenschaftsWerte.Count > 0)
                        {
                            konfigVariant.Add(eigenschaftsWerte);

                            if (artikel.EigenschaftenNamen == null)
                            {
                                artikel.EigenschaftenNamen = new List<EigenschaftBase>();
                            }

                            // A stand-alone TEigenschaft with Id -1 is converted only to get an
                            // EigenschaftBase. Its name is then overwritten with the group's
                            // language name.
                            var tEigenschaft = new TEigenschaft()
                            {
                                Artikel = Convert.ToInt32(artikel.WawiId),
                                Id = -1
                            };
                            var eigenschaftBase = tEigenschaft.Convert(wawi);
                            eigenschaftBase.Name = tKonfiggruppesprache.Name;

                            // The continue skips only the name. The group's value list was already
                            // added, so a repeated group name leaves more value lists than names.
                            if (artikel.EigenschaftenNamen.Any(x => x.Name.Equals(eigenschaftBase.Name)))
                            {
                                continue;
                            }

                            artikel.EigenschaftenNamen.Add(eigenschaftBase);
                        }
                    }
                }

                // May be an empty list when every group was skipped. Only an article with no
                // groups at all returns null here.
                return konfigVariant;
            }
            return null;
        }
    }
}
