/*
 * Turns a JTL product row into a unicorn Artikel and fills in its parent, its children (vakos),
 * its categories and its prices. The public CreateArtikel and UpdateArtikel overloads funnel into
 * the private UpdateArtikel. A dictionary keyed by wawi id is threaded through those calls so that
 * recursion through parents and cross-references can reuse articles it has already built. Children
 * are first loaded in a minimal form, with VakoDetailsLoaded set to false, and LoadVakoDetails
 * later completes them. When the shop's JTL version is below JtlConnector.MinVersion,
 * InheritCategories and LoadVakos hand the work to TArtikel2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.Table;
using Draderel.Common.Settings;
using Draderel.Common.Logging;
using Draderel.Common.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// represents the wawi table tArtikel in its current format
    /// </summary>
    public partial class TArtikel : WawiTable
    {
        /// <summary>
        /// Copies the article's categories into each vako that lacks them, matching by WawiId.
        /// </summary>
        public static void InheritCategories(DatabaseConnector wawi, UShop shop, Artikel artikel)
        {
            // if shop JTL version is not supported, we load categories with the old version
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                TArtikel2.InheritCategories(artikel);
            }
            else
            {
                // Returns with nothing changed when there are no vakos or the article has no
                // categories to pass on.
                if (artikel.VakoArtikel == null || artikel.Kategorien == null || artikel.Kategorien.Count <= 0)
                {
                    return;
                }
                foreach (var vako in artikel.VakoArtikel)
                {
                    if (vako.Kategorien == null)
                    {
                        vako.Kategorien = new List<Kategorie>();
                    }
                    // The query is lazy, so the All check for each category sees categories added
                    // earlier in this loop. If the article lists WawiId 7 twice, the vako receives
                    // it only once.
                    foreach (var category in from category in artikel.Kategorien let categoryExists = vako.Kategorien.All(k => k.WawiId != category.WawiId) where categoryExists select category)
                    {
                        vako.Kategorien.Add(category);
                    }
                }
            }
        }

        /// <summary>
        /// creates a new unicorn artikel from this JTL artikel
        /// </summary>
        public static Artikel CreateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TArtikel artikel, List<Sprache> supportedLanguages, List<Features> supportedFeatures, int maxPictures)
        {
            // Starts with an empty cache, so this call shares nothing with any other build.
            return artikel.CreateArtikel(wawi, unicorn, shop, supportedLanguages, new Dictionary<long, Artikel>(), supportedFeatures, maxPictures);
        }

        /// <summary>
        /// creates a new unicorn artikel from this JTL artikel
        /// </summary>
        public Artikel CreateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, List<Features> supportedFeatures, int maxPictures)
        {
            // Same as the static overload but called on the row itself; it also starts with a
            // fresh cache.
            return CreateArtikel(wawi, unicorn, shop, supportedLanguages, new Dictionary<long, Artikel>(), supportedFeatures, maxPictures);
        }

        /// <summary>
        /// creates a new unicorn artikel from this JTL artikel
        /// </summary>
        private Artikel CreateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages,
            Dictionary<long, Artikel> knownArtikel, List<Features> supportedFeatures, int maxPictures)
        {
            // if the artikel already exists return it to prevent cyclic reffering issues
            if (knownArtikel.ContainsKey(Id))
            {
                // Hands back the instance still being filled. A parent or cross-reference cycle
                // then ends here instead of recursing without end.
                Log.Verbose("Returning artikel for {0}", this);
                return knownArtikel[Id];
            }
            Log.Verbose("Creating artikel for {0}", this);

            var artikel = new Artikel();
            // Registered before UpdateArtikel runs, so any nested call that reaches this Id during
            // the update already finds it in the cache.
            knownArtikel[Id] = artikel;
            UpdateArtikel(wawi, unicorn, shop, supportedLanguages, knownArtikel, artikel, supportedFeatures, maxPictures, false, false);

            return artikel;
        }

        /// <summary>
        /// updates an existing unicorn artikel from this JTL artikel
        /// </summary>
        public void UpdateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages, Artikel artikel, List<Features> supportedFeatures, int maxPictures)
        {
            // Rebuilds every part of the article with a fresh cache, as a normal, non-parent
            // article.
            UpdateArtikel(wawi, unicorn, shop, supportedLanguages, new Dictionary<long, Artikel>(), artikel, supportedFeatures, maxPictures, false, false);
            // The second pass only runs when the OnlyBaseArtikel feature is requested. A null
            // feature list skips it.
            if (supportedFeatures == null || !supportedFeatures.Contains(Features.OnlyBaseArtikel) || artikel.VakoArtikel == null)
            {
                return;
            }
            // for artikel.FifferenceVars with no VKDetails we use the Data of the first Vako...
            // so we delete the VKDetails of the Artikel and cacal them again
            var knownArtikel = new Dictionary<long, Artikel>();
            // Each vako is looked up again by its own wawi id. Ids that no longer have a row are
            // skipped and left as they were.
            foreach (var vako in artikel.VakoArtikel)
            {
                var detailsArtikel = wawi.Select<TArtikel>().Where(Columns.ID, vako.WawiId).ExecuteFirst();
                if (detailsArtikel == null)
                {
                    continue;
                }
                // Property values are cleared before UpdateVako, so that the values it adds do not
                // pile up on top of the old ones.
                vako.Eigenschaften.Clear();
                UpdateVako(wawi, unicorn, shop, supportedLanguages, knownArtikel, artikel, vako, detailsArtikel, supportedFeatures, maxPictures);
            }
        }

        /// <summary>
        /// Shared worker for create and update. isParent skips images, cross-references, the
        /// parent's own parent, its children and the minimum-price step, so building a parent does
        /// not descend into its family again. isVako only reaches AddBasicProperties.
        /// </summary>
        private void UpdateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, List<Sprache> supportedLanguages,
            Dictionary<long, Artikel> knownArtikel, Artikel artikel, List<Features> supportedFeatures, int maxPictures, bool isVako, bool isParent)
        {
            // The shop-wide settings loaded here drive categories, UVP, images, links and
            // attributes. Article-specific settings are applied at the very end.
            var settings = SettingsConnector.LoadSettings(unicorn, shop, false);

            // load filter (for updates we want always all filters)
            var filter = UFilterArtikel.Get(unicorn, shop);

            // adding
            AddBasicProperties(wawi, unicorn, shop, artikel, supportedLanguages, supportedFeatures, maxPictures, filter, isVako);

            // A null filter list skips only the customer-group check below.
            if (filter != null)
            {
                // Customer groups are only loaded when at least one customer group filter is
                // configured.
                if (filter.Any(f => f.Type == Draderel.Common.Exchange.FilterArtikel.Customer))
                {
                    // Customer groups are loaded only when at least one filter of type Customer
                    // exists.
                    TKundenGruppe.AddKundenGruppen(wawi, artikel);
                }
            }

            TMedienDatei.AddMedienDateien(wawi, unicorn, shop, artikel);

            TKategorie.AddKategorien(wawi, unicorn, artikel, shop, settings);

            // JTL uses strings which is really bad in my opinion, so we have to check for what := the strings can have (YES and NO in all-lowercases)
            if (artikel.FunktionsAttribute != null && artikel.FunktionsAttribute.ContainsKey("keinuvp") && artikel.FunktionsAttribute["keinuvp"].ToLower().Equals("ja"))
            {
                // keinuvp = YES so we set the UVP of the Article to 0
                artikel.PreisUvp = 0;
            }
            // The NoUvp setting overrides whatever the keinuvp attribute gave.
            if (settings != null && settings.NoUvp)
            {
                artikel.PreisUvp = 0;
            }

            if (!isParent)
            {
                // ArticleDetailsFromShop is converted to an int and passed on as the detail
                // source.
                TArtikelbildPlattform.AddImages(unicorn, wawi, shop, artikel, Convert.ToInt32(settings.ArticleDetailsFromShop));
            }

            AddLinks(wawi, artikel, settings);
            if (!isParent)
            {
                // The cache goes along, so cross-references that point back to an article already
                // being built reuse that article.
                AddQuerverweise(wawi, unicorn, shop, supportedLanguages, artikel, knownArtikel);
            }

            TArtikelAttribut.AddAttribute(wawi, unicorn, artikel, supportedLanguages, settings);

            TArtikelMerkmal.AddMerkmale(wawi, unicorn, shop, artikel);

            if (!isParent)
            {
                // Must run before the block below, which needs artikel.Parent to be set.
                AddMinimumParent(wawi, unicorn, shop, supportedLanguages, knownArtikel, artikel, supportedFeatures, maxPictures);
            }

            // preferably the crossdata of artikel should be used 
            if (artikel.Parent != null)
            {
                // A second category pass that also takes the parent into account, once a parent is
                // known.
                TKategorie.AddKategorien(wawi, unicorn, artikel, shop, artikel.Parent, settings);
            }

            if (!isParent)
            {
                // Children are loaded only in minimal form here, and InheritCategories runs inside
                // this step.
                AddMinimumChildren(wawi, unicorn, shop, supportedLanguages, knownArtikel, artikel, supportedFeatures, settings);
            }

            if (!isParent)
            {
                // no multi-dimensional Variations for this types, id est the minimum and maximium Price is calculated of all vako
                UVariant.AssumeMinPriceFromVariant(artikel);
            }

            artikel.ApplyArtikelBildAttributes();

            // Filters run after all data is loaded, so they see the complete article.
            foreach (var f in filter)
            {
                f.Apply(artikel);
            }

            // Runs last so that settings specific to this article win over everything set above.
            SettingsConnector.LoadSettings(unicorn, shop, artikel).Apply(artikel);
        }

        private void AddMinimumParent(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop,
            List<Sprache> supportedLanguages, Dictionary<long, Artikel> knownArtikel,
            Artikel artikel, List<Features> supportedFeatures, int maxPictures)
        {
            // && binds tighter than ||. The method returns when a parent with a positive WawiId is
            // already set, or when this row has no father (VaterArtikel of 0 or below).
            if (artikel.Parent != null && artikel.Parent.WawiId > 0 || VaterArtikel <= 0)
            {
                return;
            }

            // The father was already built during this run, so it is reused without querying
            // again.
            if (knownArtikel.ContainsKey(VaterArtikel))
            {
                artikel.Parent = knownArtikel[VaterArtikel];
                return;
            }
            // Any failure while loading the father is logged as a warning with its message only.
            // The article is then left without a parent.
            try
            {
                // load parent (aka the vater artikel)
                var parentArtikel = wawi.Select<TArtikel>().Where(Columns.ID, VaterArtikel).ExecuteFirst();
                if (parentArtikel == null)
                {
                    return;
                }

                // recursive call to load the vater artikel, may we have to also load his base-overlying VaterArtikel
                var parent = CreateArtikel(wawi, unicorn, shop, parentArtikel, supportedLanguages, supportedFeatures, maxPictures);
                // The parent is updated a second time with isParent set, this time sharing this
                // call's cache.
                UpdateArtikel(wawi, unicorn, shop, supportedLanguages, knownArtikel, parent, supportedFeatures, maxPictures, false, true);
                artikel.Parent = parent;

                // Guards against a duplicate-key exception from Add when the parent's id is
                // already cached.
                if (!knownArtikel.ContainsKey(parent.WawiId))
                {
                    knownArtikel.Add(parent.WawiId, parent);
                }
            }
            catch (Exception e)
            {
                Log.Warning(e.Message);
            }
        }

        private void AddMinimumChildren(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop,
            List<Sprache> supportedLanguages, Dictionary<long, Artikel> knownArtikel,
            Artikel artikel, List<Features> supportedFeatures, ShopSettings shopSettings)
        {
            // The structure is chosen from the database. No TEigenschaft row means a configurator
            // article. Properties together with child rows mean a normal vako parent. Properties
            // without children mean only variation values are loaded.
            if (wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.Artikel, artikel.WawiId).ExecuteFirst() == null)
            {
                // This is not a base
                AddMinimumKonfigartikel(wawi, unicorn, shop, artikel, supportedFeatures, shopSettings);
            }
            else
            {
                // check if any artikel have this artikel as vater
                if (wawi.Select<TArtikel>().Where(Columns.VaterArtikel, artikel.WawiId).ExecuteFirst() != null)
                {
                    // this is a normal vako, so get the articles
                    AddMinimumVakos(wawi, unicorn, shop, supportedLanguages, knownArtikel, artikel, supportedFeatures, shopSettings);
                }
                else
                {
                    // only get the Variationsvalues...
                    AddMinimumVariationsEigenschaften(unicorn, wawi, shop, artikel);
                }
            }

            // inherit categories of parent and children
            // for vako, we have to inherit the data later after the vako-data was loaded
            InheritCategories(wawi, shop, artikel);
            // Marks the children as loaded only in minimal form, so a later LoadVakoDetails does
            // the full load.
            artikel.VakoDetailsLoaded = false;
        }

        /// <summary>
        /// Completes what AddMinimumChildren left minimal. It uses the same three-way branch but
        /// with the full loaders.
        /// </summary>
        public static void LoadVakoDetails(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop,
            List<Sprache> supportedLanguages, Dictionary<long, Artikel> knownArtikel,
            Artikel artikel, List<Features> supportedFeatures, ShopSettings shopSettings, int maxPictures)
        {
            // only load details if they were not loaded all ready
            if (artikel.VakoDetailsLoaded)
            {
                // Returns right away on repeated calls once the full load has been done.
                return;
            }

            if (wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.Artikel, artikel.WawiId).ExecuteFirst() == null)
            {
                // This is not a base
                AddKonfigartikel(wawi, unicorn, shop, artikel, supportedFeatures, shopSettings);
            }
            else
            {
                // check if any artikel have this artikel as vater
                if (wawi.Select<TArtikel>().Where(Columns.VaterArtikel, artikel.WawiId).ExecuteFirst() != null)
                {
                    // this is a normal vako, so get the articles
                    AddVakos(wawi, unicorn, shop, supportedLanguages, knownArtikel, artikel, supportedFeatures, maxPictures, shopSettings);
                }
                else
                {
                    // strange edge case where a artikel has a WawiEigenschaft connection, but no vako connection
                    AddVariationsEigenschaften(unicorn, wawi, shop, artikel, supportedFeatures);
                }
            }
            // Settings are loaded for the base article and applied to every vako, after the vakos
            // have been added.
            var settings = SettingsConnector.LoadSettings(unicorn, shop, artikel);
            artikel.VakoArtikel.ForEach(settings.Apply);

            // inherit categories of parent and children
            InheritCategories(wawi, shop, artikel);
            // Set only after the categories are inherited. An exception earlier leaves the flag
            // false, so the next call tries again.
            artikel.VakoDetailsLoaded = true;
        }

        /// <summary>
        /// Builds one VakoArtikel for each active child row and hands each one to onVako. Nothing
        /// is collected or returned here.
        /// </summary>
        public static void LoadVakos(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Artikel artikel, Action<VakoArtikel> onVako,
            List<Features> supportedFeatures, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                TArtikel2.LoadVakos(wawi, unicorn, shop, artikel, onVako, supportedFeatures, shopSettings);
                return;
            }
            // Only children with Aktiv equal to "Y" are taken, in the order of their Sort column.
            var vakos = wawi.Select<TArtikel>().Where(Columns.VaterArtikel, artikel.WawiId).Where(Columns.Aktiv, "Y").OrderBy(Columns.Sort).Execute();
            if (vakos.Count == 0)
            {
                return;
            }

            foreach (var vakoArtikel in vakos)
            {
                // A temporary Artikel carries only the child's id for the description lookup.
                var description = TArtikelBeschreibung.GetComplete(wawi, new Artikel { WawiId = vakoArtikel.Id }, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
                // The child's combination values, keyed by property id, so each property of the
                // parent can be matched below.
                var variations = wawi.Select<TEigenschaftKombiWert>()
                    .Where(TEigenschaftKombiWert.Columns.EigenschaftKombi, vakoArtikel.EigenschaftKombi).Execute().Assoc(w => w.Eigenschaft);
                var vako = new VakoArtikel(artikel, shopSettings.InheritAttributeToParent);
                // The parent's property list decides which properties a vako gets. A combination
                // value whose property the parent does not list is ignored.
                foreach (var eigenschaft in artikel.EigenschaftenNamen)
                {
                    var wertEigenschaft = eigenschaft as WertEigenschaft;
                    var freitextEigenschaft = eigenschaft as FreitextEigenschaft;
                    if (wertEigenschaft != null)
                    {
                        if (variations.ContainsKey(eigenschaft.WawiId))
                        {
                            var kombiwert = variations[eigenschaft.WawiId];
                            var wert = wawi.Select<TEigenschaftwert>().Where(TEigenschaftwert.Columns.ID, kombiwert.EigenschaftWert).ExecuteFirst();
                            if (wert != null)
                            {
                                var wertEigenschaftWert = wert.ConvertWithImage(unicorn, wawi, shop, eigenschaft);
                                // A value that converts to a null Wert is dropped.
                                if (wertEigenschaftWert.Wert != null)
                                {
                                    var wertEigenschaftAdd = new WertEigenschaft(eigenschaft, wertEigenschaftWert);
                                    // At most one value is kept for each property WawiId.
                                    if (!vako.Eigenschaften.Any(e => e.WawiId == wertEigenschaftAdd.WawiId))
                                    {
                                        vako.Eigenschaften.Add(wertEigenschaftAdd);
                                    }
                                }
                            }
                        }
                    }

                    if (freitextEigenschaft != null)
                    {
                        // Free-text properties are taken over from the parent unchanged, not read
                        // from the combination.
                        vako.FreitextEigenschaften.Add(freitextEigenschaft);
                    }
                }
                // The long id is narrowed to int.
                vako.WawiId = (int)vakoArtikel.Id;
                vako.Name = description.Name;

                TMedienDatei.AddMedienDateien(wawi, unicorn, shop, vako);
                TArtikelbildPlattform.AddImages(unicorn, wawi, shop, vako, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
                vako.LagerbestandWawi = VLagerbestandEx.GetLagerbestand(wawi, vako);

                // The tax zone defaults to 1. It is first looked up by the country of the first
                // company row. Failing that, the land flagged as DefaultLand is used. If neither
                // yields a zone, 1 is kept.
                var zoneId = 1L;
                try
                {
                    TFirma tFirma = null;
                    TSteuerzoneLand tSteuerzoneLand = null;
                    ExceptionUtils.DoCatched(() => tFirma = wawi.First<TFirma>(), false, Log.LogLevel.Verbose);
                    if (tFirma != null)
                    {
                        ExceptionUtils.DoCatched(() => tSteuerzoneLand = wawi.Select<TSteuerzoneLand>()
                            .Where(TSteuerzoneLand.Columns.Iso, tFirma.Land)
                            .ExecuteFirst(), false, Log.LogLevel.Verbose);
                    }

                    if (tSteuerzoneLand == null)
                    {
                        ExceptionUtils.DoCatched(() => tSteuerzoneLand = wawi.Select<TSteuerzoneLand>()
                            .Where(TSteuerzoneLand.Columns.DefaultLand, 1)
                            .ExecuteFirst(), false, Log.LogLevel.Verbose);
                    }

                    if (tSteuerzoneLand != null)
                    {
                        zoneId = tSteuerzoneLand.Steuerzone;
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }

                TSteuersatz tSteuersatz = null;
                try
                {
                    // The tax rate depends on both the child's tax class and the zone found above.
                    tSteuersatz = wawi.Select<TSteuersatz>().Where(TSteuersatz.Columns.Steuerklasse, vakoArtikel.Steuerklasse)
                        .Where(TSteuersatz.Columns.Steuerzone, zoneId).ExecuteFirst();
                }
                catch (Exception e)
                {
                    Log.Warning("Problem on getting tSteuersatz");
                    Log.Warning(e);
                }

                if (tSteuersatz == null)
                {
                    Log.Warning("tSteuersatz was null, creating fallback");
                    // With no matching rate, 19 is assumed so that the gross price can still be
                    // computed.
                    tSteuersatz = new TSteuersatz { Steuersatz = 19 };
                }

                var nettoSonderpreis = GetNettoSonderpreis(wawi, unicorn, shop, vako, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));
                // A special-price date is only looked up when a positive net special price exists.
                vako.SonderpreisDatum = nettoSonderpreis <= 0 ? null : GetSonderpreisDatum(wawi, shop, vako);

                if (!shopSettings.NoTaric)
                {
                    vako.Taric = vakoArtikel.Taric;
                }

                if (!shopSettings.NoHerkunftsland)
                {
                    vako.Herkunftsland = vakoArtikel.Herkunftsland;
                }

                vako.MultiAktiv.ValueWawi = vakoArtikel.Aktiv;
                vako.MwSt = Steuer.GetSteuer(tSteuersatz.Steuersatz);
                // The gross price is computed from the child's own net price and the VAT derived
                // from the rate.
                vako.Preis = JtlConnector.CalcBrutto(vakoArtikel.VKNetto, vako.MwSt);
                TWaehrung tWaehrung = null;

                try
                {
                    tWaehrung = TWaehrung.GetDefault(wawi);
                    if (tWaehrung != null)
                    {
                        // The original currency is only set when a default currency row exists. A
                        // failing lookup is logged and the price stays without one.
                        vako.OriginalWaehrung = WaehrungsUtil.MapFromIso(tWaehrung.EAMapping);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }

                // Zero means there is no reduced price. Otherwise the net special price is
                // converted to gross with the vako's VAT rate.
                vako.PreisReduziert = nettoSonderpreis <= 0 ? 0 : CalcBrutto(nettoSonderpreis, Steuer.GetSteuer(vako.MwSt.Satz));
                // JTL uses strings which is really bad in my opinion, so we have to check for what := the strings can have (YES and NO in all-lowercases)
                if (artikel.FunktionsAttribute == null || !artikel.FunktionsAttribute.ContainsKey("keinuvp") || artikel.FunktionsAttribute["keinuvp"].ToLower().Equals("nein"))
                {
                    vako.PreisUvp = vakoArtikel.UVP;
                }

                if (shopSettings != null && shopSettings.NoUvp)
                {
                    vako.PreisUvp = 0;
                }

                vako.StaffelPreise = TPreise.GetStaffelpreise(wawi, unicorn, shop, new Artikel { WawiId = vakoArtikel.Id }, Convert.ToInt32(shopSettings.ArticleDetailsFromShop));

                if (!shopSettings.NoIsbn)
                {
                    // ISBN, EAN and MPN are taken from the parent, not from the child row, unless
                    // the settings exclude them.
                    vako.Isbn = artikel.Isbn;
                }
                if (!shopSettings.NoEan)
                {
                    vako.Ean = artikel.Ean;
                }
                if (!shopSettings.NoHan)
                {
                    vako.Mpn = artikel.Mpn;
                }
                vako.Asin = artikel.Asin; // no NoAsin-setting

                if (vakoArtikel != null)
                {
                    vako.Bearbeitungszeit = vakoArtikel.Bearbeitungszeit;
                }

                var massEinheit = wawi.Select<TMassEinheit>().Where(TMassEinheit.Columns.Id, vakoArtikel.MassEinheit).ExecuteFirst();    // (KG, G) (VPEWert)
                // A base price is only created when VPE is set and the child's unit has a display
                // code. It is built from that unit and VPEWert.
                vako.Grundpreis = vakoArtikel.VPE && massEinheit != null && massEinheit.DisplayCode != null ? Grundpreis.Create(massEinheit.DisplayCode, (float)vakoArtikel.VPEWert) : null;

                // The block below can replace that base price with one expressed in a separate
                // price unit.
                if (vako.Grundpreis != null && vakoArtikel.GrundPreisEinheit > 0)
                {
                    var preisMassEinheit = wawi.Select<TMassEinheit>().Where(TMassEinheit.Columns.Id, vakoArtikel.GrundPreisEinheit).ExecuteFirst();
                    if (preisMassEinheit != null && vakoArtikel.MassEinheit != vakoArtikel.GrundPreisEinheit && TextUtils.HasContent(preisMassEinheit.DisplayCode))
                    {
                        // only supported if base-einheiten are identical...
                        // e.g. G and KG
                        var mass = (double)vakoArtikel.MassMenge;
                        // A unit without a reference unit counts as its own base. Conversion only
                        // happens when both units reduce to the same base.
                        var massBasis = massEinheit.BezugsMassEinheit > 0 ? massEinheit.BezugsMassEinheit : massEinheit.Id;
                        var preisBasis = preisMassEinheit.BezugsMassEinheit > 0 ? preisMassEinheit.BezugsMassEinheit : preisMassEinheit.Id;
                        if (massBasis == preisBasis)
                        {
                            if (massEinheit.BezugsMassEinheit > 0)
                            {
                                // For example, with MassMenge 500 and a mass-unit factor of 0.001
                                // referring to the price unit, the mass becomes 0.5. Because the
                                // price unit has no reference of its own, no division follows.
                                mass = (double)vakoArtikel.MassMenge * (double)massEinheit.BezugsMassEinheitFaktor;
                            }
                            if (preisMassEinheit.BezugsMassEinheit > 0)
                            {
                                mass /= (double)preisMassEinheit.BezugsMassEinheitFaktor;
                            }
                            var grundpreis = Grundpreis.Create(preisMassEinheit.DisplayCode, mass);
                            // The VPE-based base price is kept when Create returns null.
                            if (grundpreis != null)
                            {
                                vako.Grundpreis = grundpreis;
                            }
                        }
                    }
                }
                vako.LastCheck = vakoArtikel.TimeStamp;
                vako.LastChange = vakoArtikel.Mod;
                // Stock is tracked for the vako only when stock is active and negative stock is
                // not allowed.
                vako.StockPolicyWawi = vakoArtikel.LagerAktiv && !vakoArtikel.LagerKleinerNull;
                if (!supportedFeatures.Contains(Features.StockPolicy))
                {
                    // When the caller does not support StockPolicy, a stock-tracked vako with no
                    // positive stock is reported as inactive.
                    vako.MultiAktiv.ValueWawi = vakoArtikel.Aktiv && (!vako.StockPolicy || vako.Lagerbestand > 0);
                }
                // The caller receives each finished vako and decides where to store it.
                onVako(vako);
            }
        }
    }
}
