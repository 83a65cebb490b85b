/*
 * Reads articles and categories from the Wawi database and maps them to Artikel and Kategorie
 * objects for the current Shop. The Unicorn database supplies error records and shop settings.
 * Articles are loaded either as a keyset page over active parent articles, narrowed by release
 * date, modulo split, search text and shop membership, or, for the error-articles marker query,
 * over every article ID that Unicorn records as failed. Each selected TArtikel goes through the
 * per-article overload, which calls the supplied factory and callback. Categories are collected
 * into an ID map of active rows, and NewKategorie builds them, linking parents through
 * LoadOberkategorie when recursion is on.
 */
using System;
using System.Collections.Generic;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Views;

namespace Draderel.Wawi.JTL
{
    public partial class JtlConnector
    {
        /// <summary>
        /// Returns the next page of articles after paging.MaximumId, or fills onArtikel with error
        /// articles when query equals the marker string. Each built article is passed to onArtikel
        /// before it is collected.
        /// </summary>
        private Paging<Artikel> GetArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, List<Sprache> supportedLanguages, List<Features> supportedFeatures, bool filterUnreleased, ModuloSplit split, Paging<Artikel> paging, string query, Action<Artikel> onArtikel, int maxCount, Func<DatabaseConnector, DatabaseConnector, UShop, TArtikel, List<Sprache>, List<Features>, int, Artikel> createArtikel)
        {
            var artikelList = new List<Artikel>();
            // Holds distinct Wawi article IDs for the error-articles mode. Contains keeps each ID
            // once even when both the article and one of its variants are in error.
            var standardAriktelIds = new List<long>();

            var showErrorArticles = false;
            // The marker query switches to error mode. It never becomes a LIKE filter, because the
            // search branch below excludes it.
            if (TextUtils.HasContent(query, false) && query.Equals("$#_DRADEREL_PLACEHOLDER_4_ERROR_ARTICLES_#$"))
            {
                showErrorArticles = true;
                try
                {
                    // A failure reading article errors is only logged, so the variant errors below
                    // are still gathered.
                    foreach (var uArtikel in UArtikel.GetAllErrorFromWawiId(unicorn, Shop, null))
                    {
                        if (!standardAriktelIds.Contains(uArtikel.WawiArtId))
                            standardAriktelIds.Add(uArtikel.WawiArtId);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }

                try
                {
                    foreach (var uVariant in UVariant.GetAllErrorFromWawiId(unicorn, Shop, null))
                    {
                        if (!standardAriktelIds.Contains(uVariant.WawiArtId))
                            standardAriktelIds.Add(uVariant.WawiArtId);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
            }

            // -1 means no shop restriction. It stays -1 when settings are missing, negative or
            // fail to load.
            var shopInsteadOfTrigger = -1L;
            try
            {
                var settings = SettingsConnector.LoadSettings(unicorn, Shop, false);
                if (settings != null && settings.ShopInsteadOfTrigger >= 0)
                    shopInsteadOfTrigger = settings.ShopInsteadOfTrigger;
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }

            // Keyset paging: only IDs above the last page's maximum, active ('Y') and with
            // VaterArtikel 0, so variation children are not listed on their own.
            var std = wawi.Select<VStandardArtikel>().Select(maxCount).Where(VStandardArtikel.Columns.Artikel, ">", paging.MaximumId).Where(VStandardArtikel.Columns.Aktiv, 'Y').Where(VStandardArtikel.Columns.VaterArtikel, "=", 0);
            // The "AND (" prefix and the "is null)" suffix group the date test, giving
            // (Erscheinungsdatum <= now OR Erscheinungsdatum is null). Rows without a release date
            // therefore still pass.
            if (filterUnreleased)
                std.Where("AND (", VStandardArtikel.Columns.Erscheinungsdatum, "<=", DateTime.Now)
                    .WhereRaw("OR", VStandardArtikel.Columns.Erscheinungsdatum, "is null)");
            // Builds "Artikel % Modulo = Id". For example, Modulo 4 and Id 1 select IDs 1, 5, 9
            // and so on, so several workers can split the articles between them.
            if (split != null)
                std.Where(VStandardArtikel.Columns.Artikel,
                    string.Format("% {0} =", split.Modulo),
                    split.Id);
            // Matches the text anywhere in the name, or anywhere in a non-null ArtNr. The nested
            // parentheses close both groups in the last clause.
            if (TextUtils.HasContent(query, false) && !query.Equals("$#_DRADEREL_PLACEHOLDER_4_ERROR_ARTICLES_#$"))
            {
                var likePattern = "%" + query + "%";
                std.Where("AND (", VStandardArtikel.Columns.Name, "LIKE", likePattern)
                    .Where("OR (", VStandardArtikel.Columns.ArtNr, "LIKE", likePattern)
                    .WhereRaw("AND", VStandardArtikel.Columns.ArtNr, "is not null))");
            }
            if (shopInsteadOfTrigger >= 0)
                try
                {
                    // Restricts the result to articles assigned to that shop in tArtikelShop,
                    // using the ID from the settings.
                    std.WhereRaw("AND", VStandardArtikel.Columns.Artikel, string.Format("IN (SELECT kArtikel from tArtikelShop where kShop = {0})", shopInsteadOfTrigger));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }

            // The built query std runs only in the normal mode. In error mode it is never
            // executed.
            if (!showErrorArticles)
            {
                try
                {
                    // Any exception that is not handled per article stops the rest of this batch.
                    // After it is logged, the articles already collected are still handed to
                    // GetNext.
                    var vStandardArtikelList = std.Execute();
                    if (vStandardArtikelList != null && vStandardArtikelList.Count > 0)
                    {
                        var tArtikelList = new List<TArtikel>();
                        foreach (var vStandardArtikel in vStandardArtikelList)
                        {
                            // Each view row is reloaded as a full TArtikel by ID. Rows whose ID no
                            // longer resolves are dropped.
                            var tArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, vStandardArtikel.Artikel).ExecuteFirst();
                            if (tArtikel != null)
                                tArtikelList.Add(tArtikel);
                        }

                        foreach (var tArtikel in tArtikelList)
                        {
                            foreach (var artikel in GetArtikel(wawi, unicorn, tArtikel, supportedLanguages, supportedFeatures, onArtikel, createArtikel))
                                try
                                {
                                    artikelList.Add(artikel);
                                }
                                catch
                                {
                                    // ignore
                                }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
            }
            else
            {
                // Each ID has its own try, so one failing article does not stop the others.
                foreach (var artAktiveId in standardAriktelIds)
                {
                    try
                    {
                        var tArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, "=", artAktiveId).ExecuteFirst();
                        if (tArtikel != null)
                        {
                            foreach (var artikel in GetArtikel(wawi, unicorn, tArtikel, supportedLanguages, supportedFeatures, onArtikel, createArtikel))
                                try
                                {
                                    artikelList.Add(artikel);
                                }
                                catch
                                {
                                    //ignored
                                }
                        }
                    }
                    catch
                    {
                        //ignored
                    }
                }

                // In error mode the built articles reach the caller only through onArtikel. The
                // returned paging carries an empty Results list and is not advanced.
                paging.Results = new List<Artikel>();
                return paging;
            }

            return paging.GetNext(artikelList);
        }

        /// <summary>
        /// Builds at most one Artikel with createArtikel, and returns an empty list when the
        /// factory yields null or rejects the article.
        /// </summary>
        private List<Artikel> GetArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, TArtikel tArtikel, List<Sprache> supportedLanguages, List<Features> supportedFeatures, Action<Artikel> onArtikel, Func<DatabaseConnector, DatabaseConnector, UShop, TArtikel, List<Sprache>, List<Features>, int, Artikel> createArtikel)
        {
            var artikelList = new List<Artikel>();
            try
            {
                var artikel = createArtikel(wawi, unicorn, Shop, tArtikel, supportedLanguages, supportedFeatures, 99);
                if (artikel != null)
                {
                    // The callback runs before the article is added, so it sees each article
                    // exactly once, in load order.
                    onArtikel(artikel);
                    artikelList.Add(artikel);
                    Log.Info("Read artikel " + artikel.Name + " from wawi");
                }
            }
            catch (NotSupportedException ex)
            {
                // Only NotSupportedException and ArgumentException are logged and skipped here.
                // Any other exception propagates to the caller.
                Log.Warning("Artikel (" + tArtikel.ArtNr + ") not supported: " + ex.Message);
            }
            catch (ArgumentException ex)
            {
                Log.Warning("Artikel (" + tArtikel.ArtNr + ") not valid: " + ex.Message);
            }

            return artikelList;
        }

        public virtual void LoadVakos(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel,
            List<Features> supportedFeatures,
            Action<VakoArtikel> onVako, ShopSettings shopSettings)
        {
            // Delegates entirely to TArtikel.LoadVakos with the current Shop.
            TArtikel.LoadVakos(wawi, unicorn, Shop, artikel, onVako, supportedFeatures, shopSettings);
        }

        /// <summary>
        /// Returns the articles whose WawiId no longer has any TArtikel row. For example, with
        /// inputs 5 and 7 and only 5 still stored, the result is just 7. The Aktiv flag is not
        /// checked here.
        /// </summary>
        public virtual List<Artikel> FilterDeletedArtikel(DatabaseConnector wawi, List<Artikel> artikelList)
        {
            var list = new List<Artikel>();

            foreach (var artikel in artikelList)
            {
                var a = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, artikel.WawiId).ExecuteFirst();
                if (a == null)
                    list.Add(artikel);
            }

            return list;
        }

        public virtual long GetKategorieCount(DatabaseConnector wawi)
        {
            // Counts only active ('Y') category rows.
            return wawi.AggregateFunction<VKategorieStruktur>(0).
                Count(VKategorieStruktur.Columns.ID).
                Where(VKategorieStruktur.Columns.Aktiv, 'Y').
                ExecuteInt64();
        }

        public virtual long GetChildrenCount(DatabaseConnector wawi, Kategorie parentKategorie)
        {
            // Counts active direct children of parentKategorie, matched by its WawiId.
            return wawi.AggregateFunction<VKategorieStruktur>(0).
                Count(VKategorieStruktur.Columns.ID).
                Where(VKategorieStruktur.Columns.Aktiv, 'Y').
                Where(VKategorieStruktur.Columns.OberKategorie, parentKategorie.WawiId).
                ExecuteInt64();
        }

        /// <summary>
        /// Builds only the direct active children of parentKategorie, ordered by UnicornSort.
        /// Recursion is off, so no OberKategorie link is set on them.
        /// </summary>
        public virtual List<Kategorie> GetChildrenKategorien(DatabaseConnector wawi, DatabaseConnector unicorn, Kategorie parentKategorie, Action<long> onProcessed, ShopSettings shopSettings)
        {
            var kategorieList = new List<Kategorie>();

            Log.Info("Start loading categories from wawi db for shop {0}", Shop.Name);

            var tKategorienList = new List<TKategorie>();
            try
            {
                wawi.Select<VKategorieStruktur>().Where(VKategorieStruktur.Columns.Aktiv, 'Y').Where(VKategorieStruktur.Columns.OberKategorie, parentKategorie.WawiId).OrderBy(VKategorieStruktur.Columns.UnicornSort).Execute().ForEach(vKategorieStruktur => tKategorienList.Add(vKategorieStruktur.ToTKategorie()));
            }
            catch
            {
                // A failure of the first attempt is retried once with the same query. A second
                // failure propagates to the caller.
                wawi.Select<VKategorieStruktur>().Where(VKategorieStruktur.Columns.Aktiv, 'Y').Where(VKategorieStruktur.Columns.OberKategorie, parentKategorie.WawiId).OrderBy(VKategorieStruktur.Columns.UnicornSort).Execute().ForEach(vKategorieStruktur => tKategorienList.Add(vKategorieStruktur.ToTKategorie()));
            }

            Log.Info("Got {0} categories from wawi db for shop {1}, start process categories", tKategorienList.Count, Shop.Name);

            // Lookup of every active row by Id. NewKategorie and LoadOberkategorie use it to find
            // parents without querying again.
            var tKategorien = new Dictionary<long, TKategorie>();
            foreach (var tKategorie in tKategorienList)
                tKategorien[tKategorie.Id] = tKategorie;
            var kategorien = new Dictionary<long, Kategorie>();
            long count = 0;
            foreach (var tKategorie in tKategorienList)
            {
                Log.Info("Processing Category {0} for shop {1}", tKategorie.Id, Shop.Name);
                try
                {
                    NewKategorie(wawi, unicorn, tKategorie, tKategorien, kategorien, kategorieList, Shop, false, shopSettings);
                    // The counter advances only for categories that did not throw, so onProcessed
                    // reports successes, not rows seen.
                    onProcessed(++count);
                }
                catch (ArgumentException)
                {
                    // ignored
                }
            }
            return kategorieList;
        }

        /// <summary>
        /// Loads all active categories and builds each with its full parent chain. The list order
        /// puts a parent before its children, because the parent is added during the child's
        /// recursion.
        /// </summary>
        public virtual List<Kategorie> GetKategorien(DatabaseConnector wawi, DatabaseConnector unicorn, Action<long> onProcessed, ShopSettings shopSettings)
        {
            var kategorieList = new List<Kategorie>();

            Log.Info("Start loading categories from wawi db for shop {0}", Shop.Name);

            var tKategorienList = new List<TKategorie>();
            wawi.Select<VKategorieStruktur>().Where(VKategorieStruktur.Columns.Aktiv, 'Y').
                Execute().ForEach(vKategorieStruktur => tKategorienList.Add(vKategorieStruktur.ToTKategorie()));

            Log.Info("Got {0} categories from wawi db for shop {1}, start process categories", tKategorienList.Count, Shop.Name);

            var tKategorien = new Dictionary<long, TKategorie>();
            foreach (var tKategorie in tKategorienList)
                tKategorien[tKategorie.Id] = tKategorie;
            var kategorien = new Dictionary<long, Kategorie>();
            long count = 0;
            foreach (var tKategorie in tKategorienList)
            {
                Log.Info("Processing Category {0} for shop {1}", tKategorie.Id, Shop.Name);
                try
                {
                    // A category whose chain reaches an inactive parent throws ArgumentException
                    // and is skipped, along with the ancestors built in that same chain.
                    NewKategorie(wawi, unicorn, tKategorie, tKategorien, kategorien, kategorieList, Shop, true, shopSettings);
                    onProcessed(++count);
                }
                catch (ArgumentException)
                {
                   // ignored
                }
            }
            return kategorieList;
        }

        public virtual bool Exists(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel)
        {
            return wawi.Select<TArtikel>().
                                Where(TArtikel.Columns.Aktiv, 'Y').
                                Where(TArtikel.Columns.ID, artikel.WawiId).
                                ExecuteFirst() != null;
        }

        public virtual bool Exists(DatabaseConnector wawi, DatabaseConnector unicorn, Kategorie kategorie)
        {
            return wawi.Select<TKategorie>().
                                Where(TKategorie.Columns.Aktiv, 'Y').
                                Where(TKategorie.Columns.ID, kategorie.WawiId).
                                ExecuteFirst() != null;
        }

        public virtual bool Exists(DatabaseConnector wawi, DatabaseConnector unicorn, ArtikelAttribut attribut)
        {
            return wawi.Select<TAttribut>().
                                Where(TAttribut.Columns.Id, attribut.WawiId).
                                ExecuteFirst() != null;
        }

        /// <summary>
        /// Returns at once for an Id already in kategorien, so each category is built once per run.
        /// </summary>
        private void NewKategorie(DatabaseConnector wawi, DatabaseConnector unicorn, TKategorie tKategorie, Dictionary<long, TKategorie> tKategorien, Dictionary<long, Kategorie> kategorien, List<Kategorie> kategorieList, UShop shop, bool recursive, ShopSettings shopSettings)
        {
            if (kategorien.ContainsKey(tKategorie.Id))
                return;
            var kategorie = tKategorie.CreateKategorie(wawi, unicorn, shop, shopSettings);
            // Uses UnicornSort when positive, otherwise the Id. For example, UnicornSort 0 and Id
            // 57 give position 57. An Id above int.MaxValue makes Convert.ToInt32 throw
            // OverflowException, which the callers' ArgumentException handlers do not catch.
            kategorie.KategoriePosition = tKategorie.UnicornSort > 0 ? tKategorie.UnicornSort : Convert.ToInt32(tKategorie.Id);
            // Registered before the parent lookup, so a parent chain that loops back finds this
            // entry and stops instead of recursing forever.
            kategorien[tKategorie.Id] = kategorie;
            if (recursive)
                try
                {
                    LoadOberkategorie(wawi, unicorn, tKategorie, tKategorien, kategorien, kategorieList, shop, kategorie, shopSettings);
                }
                catch (ArgumentException)
                {
                    // Removes the half-built entry before rethrowing, so a later attempt can
                    // rebuild it. The same unwinding removes every category in the failed chain.
                    kategorien.Remove(tKategorie.Id);
                    throw;
                }
            // Added only after its parents succeed, which keeps parents ahead of children in
            // kategorieList.
            kategorieList.Add(kategorie);
        }

        /// <summary>
        /// A category with OberKategorie 0 or less is treated as a root and left unlinked.
        /// </summary>
        private void LoadOberkategorie(DatabaseConnector wawi, DatabaseConnector unicorn, TKategorie tKategorie, Dictionary<long, TKategorie> tKategorien, Dictionary<long, Kategorie> kategorien, List<Kategorie> kategorieList, UShop shop, Kategorie kategorie, ShopSettings shopSettings)
        {
            var oberkategorie = tKategorie.OberKategorie;
            if (oberkategorie > 0)
            {
                // A parent missing from the active-row map is treated as inactive and rejects the
                // whole chain.
                if (!tKategorien.ContainsKey(oberkategorie))
                    throw new ArgumentException("Inactive Oberkategorie");
                if (!kategorien.ContainsKey(oberkategorie))
                    NewKategorie(wawi, unicorn, tKategorien[oberkategorie], tKategorien, kategorien, kategorieList, shop, true, shopSettings);
                // Links to the shared Kategorie instance from the map, so siblings reference the
                // same parent object.
                kategorie.OberKategorie = kategorien[oberkategorie];
            }
        }
    }
}
