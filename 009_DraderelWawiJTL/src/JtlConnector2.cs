/*
 * Moves data in both directions between the shop's Wawi database and unicorn, the database that
 * tracks sync state. Reading methods turn active Wawi articles, variants and categories into
 * interface objects, and hand them to callbacks or return them as lists or pages. AddBestellung
 * brings in a marketplace order: it settles the payment method, then either syncs flags on an
 * order unicorn already knows (CheckFlags) or writes a new order (CreateBestellung).
 * CreateBestellung records the id of every row it inserts, so that RollUp can delete them all when
 * a later step fails and the next sync can try again. Export methods read paid, shipped and
 * cancelled orders back out of the Wawi, and SetStorno applies a marketplace cancellation to the
 * Wawi order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Logging;

using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Wawi.JTL.Table;
using Draderel.Common.Settings;
using Draderel.Utils;
using Draderel.Common.Utils;
using Draderel.Interface.Exceptions;
using Draderel.Common.Database.Sex;
using TWaehrung = Draderel.Wawi.JTL.NewTable.TWaehrung;
using TAdresse = Draderel.Wawi.JTL.NewTable.TAdresse;
using TInetzahlungsinfo = Draderel.Wawi.JTL.NewTable.TInetzahlungsinfo;
using TKonfigitem = Draderel.Wawi.JTL.NewTable.TKonfigitem;
using TKundenGruppe = Draderel.Wawi.JTL.NewTable.TKundenGruppe;
using TLaufendeNummern = Draderel.Wawi.JTL.NewTable.TLaufendeNummern;
using TLieferStatus = Draderel.Wawi.JTL.NewTable.TLieferStatus;
using TReserviert = Draderel.Wawi.JTL.NewTable.TReserviert;

namespace Draderel.Wawi.JTL
{
    /// <summary>
    /// The instance methods work for the one shop given to the constructor, read through Shop. The
    /// static helpers take their connector and shop as arguments instead.
    /// </summary>
    public class JtlConnector2 : JtlConnector
    {
        /// <summary>
        /// A search query equal to this exact text is not used as a name filter. It switches
        /// GetArtikel to a list of ids taken from unicorn's article and variant error records. Any
        /// other non-empty query becomes a LIKE filter on name and article number.
        /// </summary>
        private const string ErrorArticlesPlaceholder = "$#_DRADEREL_PLACEHOLDER_4_ERROR_ARTICLES_#$";

        /// <summary>
        /// The shop is passed on to the base class, and every instance method below reads it back
        /// as Shop.
        /// </summary>
        public JtlConnector2(UShop shop)
            : base(shop)
        {
        }

        /// <summary>
        /// Checks whether the category's WawiKatId has a row in the new category table, whether or
        /// not that row is active.
        /// </summary>
        public static bool CategoryExists(DatabaseConnector wawi, UKategorie kategorie)
        {
            // rtn is set only inside the lambda passed to ExceptionUtils.DoCatched, so it stays
            // false unless the lookup completes and finds a row.
            var rtn = false;
            ExceptionUtils.DoCatched(() =>
            {
                rtn = wawi.Select<NewTable.TKategorie>().Where(NewTable.TKategorie.Columns.ID, kategorie.WawiKatId).ExecuteFirst() !=
                       null;
            }, false, Log.LogLevel.Warning);
            return rtn;
        }

        /// <summary>
        /// Decides whether an image still belongs to an article. It checks four places in order and
        /// returns at the first hit: an image row with this id under the article, an image row of
        /// the article whose main-image column points to this id, a property-value picture of the
        /// article itself when it is a variant, and the same for each child variant. Properties
        /// without a Wert are skipped.
        /// </summary>
        public static bool HasImage(DatabaseConnector wawi, UShop shop, Artikel artikel, ArtikelBild artikelBild)
        {
            // Counting rows instead of loading them keeps each check to one scalar query. Any
            // count above zero is a hit.
            if (wawi.AggregateFunction<TArtikelBild>().Where(TArtikelBild.Columns.Artikel, artikel.WawiId).Where(TArtikelBild.Columns.ID, artikelBild.WawiId).Count(TArtikelBild.Columns.ID).ExecuteInt64() > 0) {
                return true;
            }
            // Catches images stored under the article as references to another image id, matched
            // through the MainArtikelBild column rather than the row id.
            if (wawi.AggregateFunction<TArtikelBild>().Where(TArtikelBild.Columns.Artikel, artikel.WawiId).Where(TArtikelBild.Columns.MainArtikelBild, artikelBild.WawiId).Count(TArtikelBild.Columns.ID).ExecuteInt64() > 0) {
                return true;
            }

            // Only a VakoArtikel has its own Eigenschaften. For a plain Artikel the cast gives
            // null and this block is skipped.
            var vako = artikel as VakoArtikel;
            if (vako != null)
            {
                foreach (var eigenschaft in vako.Eigenschaften)
                {
                    if (eigenschaft.Wert != null && wawi.AggregateFunction<TEigenschaftWertPict>().Where(TEigenschaftWertPict.Columns.EigenschaftWert, eigenschaft.Wert.WawiId).Where(TEigenschaftWertPict.Columns.ID, artikelBild.WawiId).Count(TEigenschaftWertPict.Columns.ID).ExecuteInt64() > 0)
                        return true;
                }
            }

            // A parent article's pictures may hang only on its variants' property values, so every
            // child variant is searched as well. artikel.VakoArtikel is enumerated without a null
            // check, so the list must exist even when it is empty.
            foreach (var childVako in artikel.VakoArtikel)
            {
                foreach (var eigenschaft in childVako.Eigenschaften)
                {
                    if (eigenschaft.Wert != null && wawi.AggregateFunction<TEigenschaftWertPict>().Where(TEigenschaftWertPict.Columns.EigenschaftWert, eigenschaft.Wert.WawiId).Where(TEigenschaftWertPict.Columns.ID, artikelBild.WawiId).Count(TEigenschaftWertPict.Columns.ID).ExecuteInt64() > 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts top-level rows only (VaterArtikel 0), active or not. Variant child rows are not
        /// included.
        /// </summary>
        public override long GetArtikelCount(DatabaseConnector wawi)
        {
            return wawi.AggregateFunction<TArtikel2>().Count(TArtikel2.Columns.ID).Where(TArtikel2.Columns.VaterArtikel, 0).ExecuteInt64();
        }

        /// <summary>
        /// Reads every row of table D and converts it with Convert. A row whose conversion throws
        /// ArgumentException is left out silently, so the list can be shorter than the table. Any
        /// other exception ends the whole call.
        /// </summary>
        public override List<I> Get<D, I>(DatabaseConnector wawi)
        {
            // The list is filled in the order the query returns rows. Nothing here deduplicates.
            var ret = new List<I>();
            foreach (var ds in wawi.Select<D>().Execute())
            {
                try
                {
                    ret.Add(ds.Convert());
                }
                catch (ArgumentException)
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the delivery status names in one language. That is the language set in the shop
        /// settings when it has a Wawi id above zero, otherwise the Wawi standard language. If
        /// neither can be found, the list is empty.
        /// </summary>
        public override List<string> GetLieferzeit(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            var settings = SettingsConnector.LoadSettings(unicorn, Shop);
            // A configured language with WawiId 0 counts as not set. This is the same rule
            // CreateBestellung applies to the order language.
            var lang =  settings.Language != null && settings.Language.WawiId > 0 ? settings.Language : TSpracheUsed.GetStandard(wawi);
            var rtn = new List<string>();
            if (lang != null)
            {
                foreach (var ds in wawi.Select<TLieferStatus>().Where(TLieferStatus.Columns.Sprache, lang.WawiId).Execute())
                {
                    try
                    {
                        rtn.Add(ds.Name);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            return rtn;
        }

        /// <summary>
        /// Passes each active top-level article to onArtikel as soon as it is built, instead of
        /// collecting them. When building one article throws NotSupportedException or
        /// ArgumentException, the error is logged with the article number and passed to onError,
        /// and the loop goes on. Any other exception ends the run. A null result gets no callback.
        /// </summary>
        public override void GetAllActiveArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, List<Sprache> supportedLanguages, List<Features> supportedFeatures, Action<Artikel> onArtikel, Action<Exception> onError, int maxPictures)
        {
            // Active means Aktiv 'Y'. Variant children are excluded because only rows with
            // VaterArtikel 0 are read.
            foreach (var tArtikel in wawi.Select<TArtikel2>().Where(TArtikel2.Columns.Aktiv, 'Y').Where(TArtikel2.Columns.VaterArtikel, "=", 0).Execute())
            {
                try
                {
                    // Artikel mit einlesen
                    var artikel = tArtikel.CreateArtikel(wawi, unicorn, Shop, supportedLanguages, supportedFeatures);
                    if (artikel != null)
                        onArtikel(artikel);
                }
                catch (NotSupportedException e)
                {
                    Log.Warning("Artikel (" + tArtikel.ArtNr + ") not supported: " + e.Message);
                    onError(e);
                }
                catch (ArgumentException e)
                {
                    Log.Warning("Artikel (" + tArtikel.ArtNr + ") not valid: " + e.Message);
                    onError(e);
                }
            }
        }

        /// <summary>
        /// Refreshes the articles unicorn already tracks for this shop and sends each one to
        /// onArtikel, onInactiveArtikel or onError. The list is all records pending for
        /// objectAction within the split, or only customArtikel when it is given.
        /// ThreadInterruptedException is always rethrown, so a stopped worker ends the loop. Other
        /// callback failures are logged and passed to onError, and the next article follows.
        /// </summary>
        public override void GetArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, List<Sprache> supportedLanguages, List<Features> supportedFeatures, bool filterUnreleased, ModuloSplit split, ActionValue objectAction, Artikel customArtikel, Action<Artikel> onArtikel, Action<Artikel> onInactiveArtikel, Action<Exception> onError, int maxPictures)
        {
            Log.Verbose("GetArtikel()");
            List<Artikel> unicornArtikelList = null;
            if (customArtikel == null)
            {
                // The unicorn side decides which articles are handled. An article that exists only
                // in the Wawi is never seen by this method.
                unicornArtikelList = UArtikel.GetAll(unicorn, Shop, false, split, new [] { objectAction });
            }
            else
            {
                unicornArtikelList = UArtikel.GetSpecific(unicorn, Shop, false, customArtikel);
            }

            if(unicornArtikelList != null)
            {
                foreach (var artikel in unicornArtikelList)
                {
                    // Assign needs no Wawi data. The unicorn record goes straight to onArtikel and
                    // no Wawi query is made.
                    if (objectAction == ActionValue.Assign)
                    {
                        try
                        {
                            onArtikel(artikel);
                            continue;
                        }
                        catch (ThreadInterruptedException)
                        {
                            // Rethrowing lets thread interruption reach the worker, where it would
                            // otherwise be swallowed by the general handler below like any other
                            // callback failure.
                            throw;
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                            onError(e);
                            continue;
                        }
                    }
                    // For Update, Create and Change the row is looked up whatever its active flag
                    // is. A deactivated article is still found and reported through
                    // onInactiveArtikel below. For all other actions an inactive row counts as
                    // missing.
                    var queryBase = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, artikel.WawiId);
                    if (objectAction != ActionValue.Update && objectAction != ActionValue.Create && objectAction != ActionValue.Change)                    
                        queryBase = queryBase.Where(TArtikel2.Columns.Aktiv, 'Y');
                    var tArtikel = queryBase.ExecuteFirst();
                    if (tArtikel != null)
                    {
                        try
                        {
                            // Artikel mit einlesen
                            tArtikel.UpdateArtikel(wawi, unicorn, Shop, supportedLanguages, artikel, supportedFeatures);

                            // Reached only when the row was found without the active filter. An
                            // inactive row goes to onInactiveArtikel instead of onArtikel, and
                            // continue skips the normal callback.
                            if (objectAction == ActionValue.Update || objectAction == ActionValue.Create || objectAction == ActionValue.Change)
                            {

                                if (tArtikel.Aktiv == false) //"Incativating" article
                                {
                                    // This call sits inside the outer try. An exception from it is
                                    // caught only if it is NotSupportedException or
                                    // ArgumentException, and then it is recorded as an article
                                    // error.
                                    onInactiveArtikel(artikel);
                                    continue;
                                }
                            }
                            try
                            {
                                onArtikel(artikel);
                            }
                            catch (ThreadInterruptedException)
                            {
                                throw;
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                                onError(e);
                            }

                            // Every successful path ends the iteration here, so the fall-through
                            // below only handles articles with no matching Wawi row.
                            continue;
                        }
                        catch (NotSupportedException e)
                        {
                            Log.Warning("Artikel (" + tArtikel.ArtNr + ") not supported: " + e.Message);
                            // Records the failure in unicorn against the Wawi id with
                            // ErrorValue.Inactive, wrapped in a new Artikel that carries only that
                            // id. No callback runs for such an article.
                            UArtikel.Error(unicorn, Shop, new Artikel { WawiId = tArtikel.Id }, ErrorValue.Inactive, e.Message, new List<long> { -1 });
                            continue;
                        }
                        catch (ArgumentException e)
                        {
                            Log.Warning("Artikel (" + tArtikel.ArtNr + ") not valid: " + e.Message);
                            // ArgumentException is recorded as NotValid instead. Both error
                            // branches skip onError, so the caller learns of the failure only
                            // through the unicorn error record.
                            UArtikel.Error(unicorn, Shop, new Artikel { WawiId = tArtikel.Id }, ErrorValue.NotValid, e.Message, new List<long> { -1 });
                            continue;
                        }
                    }
                    try
                    {
                        // Reached when no row matched: either the Wawi id no longer exists, or the
                        // row is inactive and the action applies the active filter. Unicorn is
                        // told the article is inactive.
                        onInactiveArtikel(artikel);
                    }
                    catch (ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                        onError(e);
                    }
                }
            }
        }

        /// <summary>
        /// Works like GetArtikel, but for variant records. The Wawi row looked up is the variant's
        /// parent; the parent is refreshed first and the child is then filled in from it. Settings
        /// are loaded once per call because UpdateChild needs them for every variant.
        /// </summary>
        public override void GetVakoArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, List<Sprache> supportedLanguages, List<Features> supportedFeatures, bool filterUnreleased, ModuloSplit split, ActionValue objectAction, Artikel customArtikel, Action<VakoArtikel> onArtikel, Action<VakoArtikel> onInactiveArtikel, Action<Exception> onError, int maxPictures, bool checkAddActionNeedet)
        {
            Log.Verbose("GetVakoArtikel()");
            
            var settings = SettingsConnector.LoadSettings(unicorn, Shop);
            List<VakoArtikel> unicornArtikelList = null;
            if (customArtikel == null)
            {
                unicornArtikelList = UVariant.GetAll(unicorn, Shop, split, new [] { objectAction });
            }
            else
            {
                unicornArtikelList = UVariant.GetSpecific(unicorn, Shop, customArtikel);
            }

            if (unicornArtikelList != null)
            {
                foreach (var vako in unicornArtikelList)
                {
                    // As for articles, Assign passes the unicorn variant through without reading
                    // the Wawi.
                    if (objectAction == ActionValue.Assign)
                    {
                        try
                        {
                            onArtikel(vako);
                            continue;
                        }
                        catch (ThreadInterruptedException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                            onError(e);
                            continue;
                        }
                    }
                    // vako.Parent must be set, because the lookup uses the parent's Wawi id rather
                    // than the variant's own. An inactive parent therefore hides all of its
                    // variants.
                    var queryBase = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, vako.Parent.WawiId);
                    if (objectAction != ActionValue.Update && objectAction != ActionValue.Create && objectAction != ActionValue.Change)
                        queryBase = queryBase.Where(TArtikel2.Columns.Aktiv, 'Y');
                    var tArtikel = queryBase.ExecuteFirst();
                    if (tArtikel != null)
                    {
                        try
                        {
                            // VaterArtikel mit einlesen - Vako beziehen sich immer auf den VaterArtikel
                            tArtikel.UpdateArtikel(wawi, unicorn, Shop, supportedLanguages, vako.Parent, supportedFeatures);

                            // The order matters: the parent is refreshed before UpdateChild reads
                            // it. A new empty dictionary is passed for each variant, so no entries
                            // are shared between variants through it.
                            tArtikel.UpdateChild(wawi, unicorn, Shop, supportedLanguages, new Dictionary<long, Artikel>(), vako.Parent, vako, supportedFeatures, settings);

                            if (objectAction == ActionValue.Update || objectAction == ActionValue.Create || objectAction == ActionValue.Change)
                            {

                                // The active flag checked is the parent's. Deactivating a parent
                                // reports each of its variants as inactive.
                                if (tArtikel.Aktiv == false) //"Incativating" article
                                {
                                    onInactiveArtikel(vako);
                                    continue;
                                }
                            }
                            try
                            {
                                onArtikel(vako);
                            }
                            catch (ThreadInterruptedException)
                            {
                                throw;
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                                onError(e);
                            }
                            continue;
                        }
                        catch (NotSupportedException e)
                        {
                            Log.Warning("Artikel (" + tArtikel.ArtNr + ") not supported: " + e.Message);
                            // Errors are recorded against the parent's Wawi id, not against the
                            // variant, so one broken parent marks the parent record for each of
                            // its variants in turn.
                            UArtikel.Error(unicorn, Shop, new Artikel { WawiId = tArtikel.Id }, ErrorValue.Inactive, e.Message, new List<long> { -1 });
                            continue;
                        }
                        catch (ArgumentException e)
                        {
                            Log.Warning("Artikel (" + tArtikel.ArtNr + ") not valid: " + e.Message);
                            UArtikel.Error(unicorn, Shop, new Artikel { WawiId = tArtikel.Id }, ErrorValue.NotValid, e.Message, new List<long> { -1 });
                            continue;
                        }
                    }
                    try
                    {
                        // A variant whose parent row was not found, or was filtered out as
                        // inactive, is reported as inactive.
                        onInactiveArtikel(vako);
                    }catch(ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch(Exception e)
                    {
                        Log.Warning(e);
                        onError(e);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the paged search with four fixed languages, no release-date filter and no split,
        /// and builds each hit with TArtikel2.CreateMinimumArtikel.
        /// </summary>
        public override Paging<Artikel> GetMinimumArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, Paging<Artikel> paging, string query, Action<Artikel> onArtikel, int maxCount, List<Features> supportedFeatures)
        {
            var supportedLanguages = new List<Sprache> { Sprache.Deutsch, Sprache.Englisch, Sprache.Franzoesisch, Sprache.Spanisch };
            return GetArtikel(wawi, unicorn, supportedLanguages, supportedFeatures, false, null, paging, query, onArtikel, maxCount, TArtikel2.CreateMinimumArtikel);
        }

        /// <summary>
        /// Doubles every backslash and every single quote before the text goes inside a quoted LIKE
        /// pattern. For example O'Neil becomes O''Neil, and a single backslash becomes two. The
        /// characters % and _ are not changed, so they still act as LIKE wildcards.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Returns the next page of active top-level articles using keyset paging: only ids above
        /// paging.MaximumId are read, and at most maxCount rows. When the query is the error
        /// placeholder, the page is replaced by the ids collected from unicorn's error records, and
        /// the hits reach the caller only through onArtikel.
        /// </summary>
        private Paging<Artikel> GetArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, List<Sprache> supportedLanguages, List<Features> supportedFeatures, bool filterUnreleased, ModuloSplit split, Paging<Artikel> paging, string query, Action<Artikel> onArtikel, int maxCount, Func<DatabaseConnector, DatabaseConnector, UShop, TArtikel2, List<Sprache>, List<Features>, int, Artikel> createArtikel)
        {
            var results = new List<Artikel>();

            var ids = new List<long>();
            bool errorIsSet = false;
            // Article and variant error records are both collected. ids keeps each Wawi id once,
            // in the order first seen. A failure reading either source is only logged, so the
            // other source still adds its ids.
            if (query.HasContent() && query.Equals(ErrorArticlesPlaceholder))
            {
                errorIsSet = true;
                try
                {
                    foreach (var ub in UArtikel.GetAllErrorFromWawiId(unicorn, Shop))
                    {
                        if (!ids.Contains(ub.WawiArtId))
                            ids.Add(ub.WawiArtId);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }

                try
                {
                    foreach (var ub in UVariant.GetAllErrorFromWawiId(unicorn, Shop))
                    {
                        if (!ids.Contains(ub.WawiArtId))
                            ids.Add(ub.WawiArtId);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e);
                }
            }

            // Select(maxCount) sets the row limit. The filters below are chained onto queryBase
            // without reassigning it, so the query builder must keep them.
            var queryBase = wawi.Select<TArtikel2>().Select(maxCount);

            // Keyset paging: with MaximumId 500 this page starts at the first active parent id
            // above 500 and reads up to maxCount rows in a row.
            queryBase
                .Where(TArtikel2.Columns.ID, ">", paging.MaximumId)
                .Where(TArtikel2.Columns.Aktiv, 'Y')
                .Where(TArtikel2.Columns.VaterArtikel, "=", 0);

            // Drops articles whose release date lies in the future; a null date counts as
            // released. The fragments "AND (" and "is null)" open and close the parentheses around
            // the OR.
            if (filterUnreleased)
            {
                queryBase
                    .Where("AND (", TArtikel2.Columns.Erscheinungsdatum, "<=", DateTime.Now)
                    .WhereRaw("OR", TArtikel2.Columns.Erscheinungsdatum, "is null)");
            }

            // Splits the article set between workers by id. With Modulo 4 and Id 1 this keeps ids
            // 1, 5, 9 and so on, and Id 0 would take 4, 8, 12.
            if (split != null)
            {
                queryBase
                    .Where(TArtikel2.Columns.ID, $"% {split.Modulo} =", split.Id);
            }

            // Matches the escaped text anywhere in the name or in the article number. The
            // placeholder is excluded here, so it never becomes a LIKE pattern.
            if (query.HasContent() && !query.Equals(ErrorArticlesPlaceholder))
            {
                var escapedQuery = EscapeSqlText(query);
                queryBase
                    .WhereRaw("AND (", TArtikel2.Columns.Name, $"LIKE '%{escapedQuery}%'")
                    .WhereRaw("OR", TArtikel2.Columns.ArtNr, $"LIKE '%{escapedQuery}%')");
            }

            if (!errorIsSet)
            {
                // Normal path: each row is built by the inner GetArtikel, which also calls
                // onArtikel. A row that fails to build adds nothing to results.
                foreach (var tArtikel in queryBase.Execute())
                {
                    foreach (var artikel in GetArtikel(wawi, unicorn, tArtikel, supportedLanguages, supportedFeatures, onArtikel, createArtikel))
                    {
                        try
                        {
                            results.Add(artikel);
                        }
                        catch
                        { }
                    }
                }
            }
            else
            {
                // Error path: each collected id is loaded on its own, without the active, paging,
                // split or text filters of queryBase, so an inactive article with an error is
                // still shown. A lookup or build failure for one id is ignored, and the next id
                // follows.
                foreach (var id in ids)
                {
                    try
                    {
                        var tArtikel = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, "=", id).ExecuteFirst();
                        if (tArtikel != null)
                        {
                            foreach (var artikel in GetArtikel(wawi, unicorn, tArtikel, supportedLanguages, supportedFeatures, onArtikel, createArtikel))
                            {
                                try
                                {
                                    results.Add(artikel);
                                }
                                catch
                                { }
                            }
                        }
                    }
                    catch
                    { }
                }
                // The page returned has an empty Results list and is not moved on by GetNext. The
                // articles built on this path reach the caller only through the onArtikel calls
                // made while building them.
                paging.Results = new List<Artikel>();
                return paging;
            }

            // GetNext receives only the articles that were built successfully, so a page can hold
            // fewer than maxCount entries even when more rows exist.
            return paging.GetNext(results);
        }

        /// <summary>
        /// Builds one article with the given factory. If the result is not null, it calls onArtikel
        /// and then returns the article as the only entry of the list. NotSupportedException and
        /// ArgumentException are logged with the article number and give an empty list. Exceptions
        /// of other types, from the factory or from onArtikel, reach the caller.
        /// </summary>
        private List<Artikel> GetArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, TArtikel2 tArtikel, List<Sprache> supportedLanguages, List<Features> supportedFeatures, Action<Artikel> onArtikel, Func<DatabaseConnector, DatabaseConnector, UShop, TArtikel2, List<Sprache>, List<Features>, int, Artikel> createArtikel)
        {
            var results = new List<Artikel>();
            try
            {
                // Artikel mit einlesen
                var artikel = createArtikel(wawi, unicorn, Shop, tArtikel, supportedLanguages, supportedFeatures, 99);
                if (artikel != null)
                {
                    // onArtikel runs before the article is added. An ArgumentException thrown by
                    // the callback is caught below, and the article is then left out of the
                    // result.
                    onArtikel(artikel);
                    results.Add(artikel);
                    Log.Info($"Read artikel {artikel.Name} from wawi");
                }
            }
            catch (NotSupportedException e)
            {
                Log.Warning("Artikel (" + tArtikel.ArtNr + ") not supported: " + e.Message);
            }
            catch (ArgumentException e)
            {
                Log.Warning("Artikel (" + tArtikel.ArtNr + ") not valid: " + e.Message);
            }
            return results;
        }

        public override void LoadVakos(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel, List<Features> supportedFeatures, Action<VakoArtikel> onVako, ShopSettings shopSettings)
        {
            // Hands the lookup to TArtikel2.LoadVakos, adding this connector's Shop.
            TArtikel2.LoadVakos(wawi, unicorn, Shop, artikel, onVako, supportedFeatures, shopSettings);
        }

        /// <summary>
        /// Returns the articles whose Wawi id has no row left in the article table, using one query
        /// per article. An inactive row still counts as present, so only deleted articles are
        /// returned.
        /// </summary>
        public override List<Artikel> FilterDeletedArtikel(DatabaseConnector wawi, List<Artikel> artikelList)
        {
            var rtn = new List<Artikel>();

            foreach (var artikel in artikelList)
            {
                if (wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, artikel.WawiId).ExecuteFirst() == null)
                    rtn.Add(artikel);
            }

            return rtn;
        }

        public override long GetKategorieCount(DatabaseConnector wawi)
        {
            // Counts the active categories of the whole tree, at every level.
            return wawi.AggregateFunction<TKategorie2>().Count(TKategorie2.Columns.ID).Where(TKategorie2.Columns.Aktiv, 'Y').ExecuteInt64();
        }
        public override long GetChildrenCount(DatabaseConnector wawi, Kategorie parentKategorie)
        {
            // Counts only the direct active children of parentKategorie.
            return wawi.AggregateFunction<TKategorie2>().Count(TKategorie2.Columns.ID).Where(TKategorie2.Columns.Aktiv, 'Y').Where(TKategorie2.Columns.OberKategorie, parentKategorie.WawiId).ExecuteInt64();
        }

        /// <summary>
        /// Builds the direct active children of one category. NewKategorie runs with recursive
        /// false, so OberKategorie is not linked and no parent lookup can fail. onProcessed
        /// receives the running count after each category is built.
        /// </summary>
        public override List<Kategorie> GetChildrenKategorien(DatabaseConnector wawi, DatabaseConnector unicorn, Kategorie parentKategorie, Action<long> onProcessed, ShopSettings shopSettings)
        {
            var kat = new List<Kategorie>();

            Log.Info("Start loading categories from wawi db for shop {0}", Shop.Name);
            // The filter on OberKategorie limits the rows to one level. Grandchildren need further
            // calls with each child as the parent.
            var tKategorien = wawi.Select<TKategorie2>().Where(TKategorie2.Columns.Aktiv, 'Y').Where(TKategorie2.Columns.OberKategorie, parentKategorie.WawiId).Execute();

            Log.Info("Got {0} categories from wawi db for shop {1}, start process categories", tKategorien.Count, Shop.Name);

            var tKategorienDic = new Dictionary<long, TKategorie2>();

            foreach (var ds in tKategorien)
            {
                tKategorienDic[ds.Id] = ds;
            }

            // kategorien maps each Wawi id to the category already built for it. NewKategorie uses
            // it to build each category only once.
            var kategorien = new Dictionary<long, Kategorie>();

            long countProcessed = 0;
            foreach (var tKategorie in tKategorien)
            {
                Log.Info("Processing Category {0} for shop {1}", tKategorie.Name, Shop.Name);
                try
                {
                    NewKategorie(wawi, unicorn, tKategorie, tKategorienDic, kategorien, kat, Shop, false);
                    onProcessed(++countProcessed);
                }
                catch (ArgumentException)
                {
                }
            }


            return kat;
        }

        /// <summary>
        /// Builds the full tree of active categories. Rows are handled in query order, but
        /// NewKategorie builds a missing parent first, so each parent is in the list before its
        /// children. A category whose parent chain reaches an inactive category throws
        /// ArgumentException, is left out, and does not advance the onProcessed count.
        /// </summary>
        public override List<Kategorie> GetKategorien(DatabaseConnector wawi, DatabaseConnector unicorn, Action<long> onProcessed, ShopSettings shopSettings)
        {
            var kat = new List<Kategorie>();

            Log.Info("Start loading categories from wawi db for shop {0}", Shop.Name);

            var tKategorien = wawi.Select<TKategorie2>().Where(TKategorie2.Columns.Aktiv, 'Y').Execute();

            Log.Info("Got {0} categories from wawi db for shop {1}, start process categories", tKategorien.Count, Shop.Name);
            
            // Only active rows are in this dictionary. A parent missing from it is treated as
            // inactive by LoadOberkategorie.
            var tKategorienDic = new Dictionary<long, TKategorie2>();

            foreach (var ds in tKategorien)
            {
                tKategorienDic[ds.Id] = ds;
            }

            var kategorien = new Dictionary<long, Kategorie>();

            long countProcessed = 0;
            // Es muss sichergestellt sein, dass die Oberkategorien vor den Unterkategorien verarbeitet werden, da sonst Kategoriebauminformationen fehlen
            foreach (var tKategorie in tKategorien)
            {
                Log.Info("Processing Category {0} for shop {1}", tKategorie.Name, Shop.Name);
                try
                {
                    NewKategorie(wawi, unicorn, tKategorie, tKategorienDic, kategorien, kat, Shop, true);
                    // A category already built as the parent of an earlier row returns at once
                    // inside NewKategorie, but it is still counted here. The count therefore
                    // follows rows handled, not categories newly created.
                    onProcessed(++countProcessed);
                }
                catch (ArgumentException)
                {
                }
            }

            return kat;
        }

        public override bool Exists(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel)
        {
            // An article counts as existing only when its row is active. An inactive row and a
            // deleted row both give false.
            return wawi.Select<TArtikel2>().Where(TArtikel2.Columns.Aktiv, 'Y').Where(TArtikel2.Columns.ID, artikel.WawiId).ExecuteFirst() != null;
        }

        public override bool Exists(DatabaseConnector wawi, DatabaseConnector unicorn, Kategorie kategorie)
        {
            // The same rule applies to categories: only an active row counts.
            return wawi.Select<TKategorie2>().Where(TKategorie2.Columns.Aktiv, 'Y').Where(TKategorie2.Columns.ID, kategorie.WawiId).ExecuteFirst() != null;
        }

        public override bool Exists(DatabaseConnector wawi, DatabaseConnector unicorn, ArtikelAttribut attribut)
        {
            // Attributes have no active flag to check, so any row with the id counts.
            return wawi.Select<TAttribut>().Where(TAttribut.Columns.ID, attribut.WawiId).ExecuteFirst() != null;
        }

        /// <summary>
        /// Creates one category once. It registers the category before linking its parent and
        /// appends it to kategorieList after the parent chain. Trace for child C under parent P,
        /// neither built yet: C is registered, LoadOberkategorie builds P, P is appended,
        /// C.OberKategorie is set to P, and C is appended. If P's own parent is inactive, P is
        /// removed, then C is removed, and the exception reaches the caller.
        /// </summary>
        private void NewKategorie(DatabaseConnector wawi, DatabaseConnector unicorn, TKategorie2 tKategorie, Dictionary<long, TKategorie2> tKategorien, Dictionary<long, Kategorie> kategorien, List<Kategorie> kategorieList, UShop shop, bool recursive)
        {
            // Covers categories reached twice, once as some earlier child's parent and once as
            // their own row.
            if (kategorien.ContainsKey(tKategorie.Id)) return;

            var kategorie = tKategorie.CreateKategorie(wawi, unicorn, shop);
            // Falls back to the Wawi id as position when no sort value is set: Sort 0 and Id 42
            // give position 42. Convert.ToInt32 throws OverflowException for an id outside the int
            // range.
            kategorie.KategoriePosition = tKategorie.Sort > 0 ? tKategorie.Sort : Convert.ToInt32(tKategorie.Id);

            // Registering before the parent is loaded means that a second request for the same id
            // during the recursion returns at the ContainsKey check above.
            kategorien[tKategorie.Id] = kategorie;

            if (recursive)
                try
                {
                    LoadOberkategorie(wawi, unicorn, tKategorie, tKategorien, kategorien, kategorieList, shop, kategorie);
                }
                catch (ArgumentException)
                {
                    // Removes the failed category so that it is not later taken as an existing
                    // parent. Rethrowing makes every descendant on the current chain fail the same
                    // way.
                    kategorien.Remove(tKategorie.Id);
                    throw;
                }

            // Appending after the parent chain is what puts parents ahead of children in the list.
            kategorieList.Add(kategorie);
        }
        
        /// <summary>
        /// Links kategorie to its parent, building the parent first when needed. A parent id of 0
        /// or below marks a root category, and nothing is linked.
        /// </summary>
        private void LoadOberkategorie(DatabaseConnector wawi, DatabaseConnector unicorn, TKategorie2 tKategorie, Dictionary<long, TKategorie2> tKategorien, Dictionary<long, Kategorie> kategorien, List<Kategorie> kategorieList, UShop shop, Kategorie kategorie)
        {
            var oberkategorie = tKategorie.OberKategorie;
            if (oberkategorie > 0)
            {
                // The parent exists in the Wawi but was not loaded as active, so this category is
                // rejected together with everything built on top of it.
                if(!tKategorien.ContainsKey(oberkategorie))
                    throw new ArgumentException("Inactive Oberkategorie");
                if (!kategorien.ContainsKey(oberkategorie))
                    NewKategorie(wawi, unicorn, tKategorien[oberkategorie], tKategorien, kategorien, kategorieList, shop, true);
                // After the recursive call the parent is certain to be in kategorien, because
                // NewKategorie registers it and removes it only when it throws.
                kategorie.OberKategorie = kategorien[oberkategorie];
            }
        }

        /// <summary>
        /// Brings in one marketplace order. It works out the Wawi payment method name from the shop
        /// settings and finds or creates the matching TZahlungsart. Then it branches: an order
        /// unicorn knows goes to CheckFlags; an order unknown to unicorn and to the Wawi is
        /// created; a Wawi order with no positions is deleted and created again; a Wawi order with
        /// positions is only registered in unicorn. It returns true in every case, and creation
        /// failures are reported through onError.
        /// </summary>
        public override bool AddBestellung(DatabaseConnector wawi, DatabaseConnector unicorn, Bestellung bestellung, string licence, string haendlerPlz, Land haendlerLand, Action<Bestellung> checkAddress, Action<Bestellung> onSuccess, Action<List<ItemError>> onError)
        {
            // The shop row is reloaded from unicorn by the order's shop id instead of being taken
            // from Shop, and its settings drive the payment naming below.
            var uShop = unicorn.Select<UShop>().Where(UShop.Columns.ID, bestellung.Shop.Id).ExecuteFirst();
            var settings = SettingsConnector.LoadSettings(unicorn, uShop);
            if (uShop != null)
            {
                // instanceName becomes the Wawi payment method name. zahlungsartOriginal is the
                // key CreateBestellung uses to find a debitor collective account per payment
                // method. Both start as the marketplace name.
                var zahlungsartOriginal = uShop.Marketplace.ToString();
                var instanceName = uShop.Marketplace.ToString();
                // If the setting is off, or the payment equals the marketplace, the marketplace
                // name is used. Zahlungsart 0 uses the payment name. 1 uses "Marketplace:
                // Payment", for example a marketplace M with Vorkasse gives "M: Vorkasse" while
                // zahlungsartOriginal keeps "Vorkasse". Any other value uses the marketplace name.
                if (!settings.UseZahlungsartFromMarketplace)
                {
                    instanceName = $"{uShop.Marketplace}";
                    zahlungsartOriginal = $"{uShop.Marketplace}";
                }
                else if (bestellung.Zahlungsart.Equals(uShop.Marketplace))
                {
                    instanceName = $"{uShop.Marketplace}";
                    zahlungsartOriginal = $"{uShop.Marketplace}";
                }
                else if (settings.Zahlungsart == 0)
                {
                    instanceName = $"{bestellung.Zahlungsart}";
                    zahlungsartOriginal = $"{bestellung.Zahlungsart}";
                }
                else if (settings.Zahlungsart == 1)
                {
                    instanceName = $"{uShop.Marketplace}: {bestellung.Zahlungsart}";
                    if (uShop.Marketplace.Equals(bestellung.Zahlungsart))
                        instanceName = $"{bestellung.Zahlungsart}";
                    zahlungsartOriginal = $"{bestellung.Zahlungsart}";
                }
                else
                {
                    instanceName = $"{uShop.Marketplace}";
                    zahlungsartOriginal = $"{uShop.Marketplace}";
                }

                // Three marketplace names are written to the Wawi under other names.
                // CreateBestellung makes the same replacements for customer and order data, so the
                // two places agree.
                if (instanceName.Equals("MeinPaket"))
                    instanceName = "Allyouneed";
                if (instanceName.Equals("Tradoria"))
                    instanceName = "Rakuten";
                if (instanceName.Equals("Hitmeister"))
                    instanceName = "Real";

                TZahlungsart tZahlungsart;

                // Direct debit and other payments are kept as separate Wawi rows under the same
                // name: Lastschrift 1 for direct debit, and 0 or NULL for everything else.
                if (bestellung.ZahlungsartIstLastschrift)
                {
                    tZahlungsart = wawi.Select<TZahlungsart>()
                    .Where(TZahlungsart.Columns.Name, instanceName)
                    .Where(TZahlungsart.Columns.Lastschrift, "1")
                    .ExecuteFirst();
                }
                else
                {
                    tZahlungsart = wawi.Select<TZahlungsart>()
                    .Where(TZahlungsart.Columns.Name, instanceName)
                    .Where("AND (", TZahlungsart.Columns.Lastschrift, "0")
                        .Where("OR", TZahlungsart.Columns.Lastschrift, "IS NULL", string.Empty, ")")
                    .ExecuteFirst();
                }

                //Need to create new zahlungsart
                if(tZahlungsart == null)
                {
                    // A missing method is inserted with only its name and its debit flag, stored
                    // as 1 or 0 from the bool, and the new row's Id is then used for the order.
                    tZahlungsart = new TZahlungsart
                    {
                        Name = instanceName,
                        Lastschrift = Convert.ToByte(bestellung.ZahlungsartIstLastschrift)
                    };
                    wawi.Insert(tZahlungsart);
                }

                // A method named like the Vorkasse value is marked for delivery before payment.
                // This update runs on every import, whether the row was found or just inserted.
                if(instanceName.Equals(Zahlungsart.Vorkasse.ToString()))
                {
                    tZahlungsart.AusliefernVorZahlung = 1;
                    wawi.Update(tZahlungsart).Execute();
                }

                // Unicorn is checked first. An order it knows only has its statistic, payment and
                // payment method synced; it is never created again.
                var uBestellung = UBestellung.GetByShopId(unicorn, uShop, bestellung);
                if(uBestellung != null)
                {
                    Log.ReleaseVerbose($"Bestellung already exists, {bestellung.ShopId}");
                    // CheckFlags receives the same resolved payment method, so a changed setting
                    // can move an existing order to the new method.
                    CheckFlags(wawi, unicorn, bestellung, uBestellung, tZahlungsart, licence, haendlerPlz, haendlerLand, uShop, settings);
                }
                else
                {
                    // Not in unicorn, so the Wawi is searched for an order for this shop order
                    // that unicorn has no record of.
                    var tBestellung = TBestellung.GetByShopId(wawi, unicorn, uShop, bestellung);
                    // Handle Kunde
                    if (tBestellung == null)
                    { 
                        // Missing salutations come from gender. An unknown gender is first guessed
                        // from the first name through Sex.GetSex; then male gives Herr, female
                        // Frau, and anything else an empty salutation. The delivery address gets
                        // the same treatment below.
                        if (bestellung.Kunde != null && !bestellung.Kunde.Anrede.HasContent())
                        {
                            if (bestellung.Kunde.Geschlecht == Geschlecht.Unknown)
                                bestellung.Kunde.Geschlecht = Sex.GetSex(unicorn, bestellung.Kunde.Vorname ?? string.Empty);

                            bestellung.Kunde.Anrede = bestellung.Kunde.Geschlecht == Geschlecht.Männlich ? "Herr" : bestellung.Kunde.Geschlecht == Geschlecht.Weiblich ? "Frau" : string.Empty;
                        }

                        if (bestellung.Lieferanschrift != null && !bestellung.Lieferanschrift.Anrede.HasContent())
                        {
                            if (bestellung.Lieferanschrift.Geschlecht == Geschlecht.Unknown)
                                bestellung.Lieferanschrift.Geschlecht = Sex.GetSex(unicorn, bestellung.Lieferanschrift.Vorname ?? string.Empty);

                            bestellung.Lieferanschrift.Anrede = bestellung.Lieferanschrift.Geschlecht == Geschlecht.Männlich ? "Herr" : bestellung.Lieferanschrift.Geschlecht == Geschlecht.Weiblich ? "Frau" : string.Empty;
                        }

                        // checkAddress runs after the salutations are set and before the order is
                        // created, so whatever it changes is what gets written. Its exceptions are
                        // handed to DoCatched and do not stop the import.
                        ExceptionUtils.DoCatched(() => checkAddress(bestellung), false, Log.LogLevel.Warning);

                        Log.ReleaseVerbose($"Bestellung is new, {bestellung.ShopId}");

                        CreateBestellung(wawi, unicorn, bestellung, tZahlungsart, licence, haendlerPlz, haendlerLand, zahlungsartOriginal, settings, onSuccess, onError);
                    }
                    else
                    {
                        // The found Wawi id is set on the order before either branch, so both the
                        // recreate path and the register path start from it.
                        bestellung.WawiId = tBestellung.Id;

                        var tPositions = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, tBestellung.Id).Execute();

                        // The positions decide what a found order means. Without any, the order is
                        // treated as unfinished and replaced by a full new import.
                        if (tPositions == null || tPositions.Count == 0)
                        {
                            // Only the order row is deleted before CreateBestellung runs again.
                            // The customer is not deleted, and the lookup by e-mail finds and
                            // reuses it.
                            wawi.Delete(tBestellung).Execute();
                            Log.ReleaseVerbose($"Bestellung is new, {bestellung.ShopId}");
                            CreateBestellung(wawi, unicorn, bestellung, tZahlungsart, licence, haendlerPlz, haendlerLand, zahlungsartOriginal, settings, onSuccess, onError);
                        }
                        else
                        {
                            try
                            {
                                Log.ReleaseVerbose($"Bestellung exists, but was corrupt, {bestellung.ShopId}");
                                // With positions present the Wawi order stays as it is. Unicorn
                                // gets the order, the paid flag when payments are taken over, and
                                // the statistic, like the end of CreateBestellung.
                                UBestellung.Save(unicorn, Shop, bestellung);

                                if (settings.ZahlungUebernehmen && bestellung.Bezahlt)
                                {
                                    UBestellung.SetPaid(unicorn, Shop, bestellung, true);
                                }

                                if (bestellung.Waehrung != Waehrung.Undefined)
                                {
                                    try
                                    {
                                        var uKurs = UKurs.GetUKurs(unicorn, bestellung.Waehrung);
                                        decimal kurs = 1;
                                        // The rate comes from unicorn when it holds one, otherwise
                                        // from the Wawi currency table. The version check only
                                        // picks which TWaehrung.GetKurs call is made.
                                        if (TVersion.GetVersion(wawi, uShop) < MinVersion)
                                            kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(TWaehrung.GetKurs(wawi, bestellung.Waehrung));
                                        else
                                            kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(Draderel.Wawi.JTL.NewTable.TWaehrung.GetKurs(wawi, bestellung.Waehrung));

                                        // A rate of 0 or below divides by 1. Example: a total of
                                        // 110 at rate 1.1 becomes 100. This changes
                                        // bestellung.Gesammtkosten before the statistic is sent.
                                        bestellung.Gesammtkosten = bestellung.Gesammtkosten / (kurs > Decimal.Zero ? kurs : Decimal.One);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Warning(e.Message);
                                    }
                                }

                                try
                                {
                                    foreach (var artikel in bestellung.Artikel)
                                    {
                                        // Mapping is loaded per article so the statistic carries
                                        // the Wawi article ids. A failure stops the loop, is only
                                        // logged, and the statistic is still sent.
                                        TArtikel2.LoadMapping(wawi, artikel);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Warning(e);
                                }

                                // SetStatistic is called only when Send reports success. A failed
                                // send is tried again the next time CheckFlags sees this order
                                // with Statistic still false.
                                if (Statistic.Send(bestellung, licence, haendlerLand, haendlerPlz, unicorn, uShop))
                                {
                                    UBestellung.SetStatistic(unicorn, Shop, bestellung, true);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Syncs an order unicorn already holds. It sends the statistic once, as a normal or a
        /// cancelled order. Then it either books a newly reported payment or, when there is no new
        /// payment, corrects the payment method on the Wawi order.
        /// </summary>
        private void CheckFlags(DatabaseConnector wawi, DatabaseConnector unicorn, Bestellung bestellung, UBestellung uBestellung, TZahlungsart tZahlungsart, string licence, string haendlerPlz, Land haendlerLand, UShop uShop, ShopSettings settings)
        {
            // The payment below books the order's own total, not the one converted for statistics.
            var gesammtkosten = bestellung.Gesammtkosten;
            // Statistic is set only once the send succeeds. After that, neither branch below runs
            // again for this order.
            if (!uBestellung.Statistic)
            {
                // A cancelled order sends only the cancellation, without currency conversion or
                // article mapping.
                if (uBestellung.Canceled == false)
                {
                    if (bestellung.Waehrung != Waehrung.Undefined)
                    {
                        try
                        {
                            var uKurs = UKurs.GetUKurs(unicorn, bestellung.Waehrung);
                            decimal kurs = 1;
                            // Same rate choice as in AddBestellung. The result changes
                            // bestellung.Gesammtkosten, while the payment below uses the value
                            // saved before.
                            if (TVersion.GetVersion(wawi, uShop) < MinVersion)
                                kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(TWaehrung.GetKurs(wawi, bestellung.Waehrung));
                            else
                                kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(Draderel.Wawi.JTL.NewTable.TWaehrung.GetKurs(wawi, bestellung.Waehrung));

                            // Example: a total of 50 at rate 2 becomes 25 for the statistic. A
                            // rate of 0 leaves the total as it is.
                            bestellung.Gesammtkosten = bestellung.Gesammtkosten / (kurs > Decimal.Zero ? kurs : Decimal.One);
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e.Message);
                        }
                    }

                    try
                    {
                        foreach (var artikel in bestellung.Artikel)
                        {
                            TArtikel2.LoadMapping(wawi, artikel);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                    }

                    if (Statistic.Send(bestellung, licence, haendlerLand, haendlerPlz, unicorn, uShop))
                    {
                        UBestellung.SetStatistic(unicorn, Shop, bestellung, true);
                    }
                }
                else
                {
                    // A cancellation sent successfully also sets the flag, so it is sent at most
                    // once.
                    if (Statistic.SendCancelled(bestellung, licence))
                    {
                        UBestellung.SetStatistic(unicorn, Shop, bestellung, true);
                    }
                }
            }

            var hasUBestellungHasBeenPaid = uBestellung.Paid;
            // The marketplace counts as paid when any of three signals holds: status Bezahlt, the
            // Bezahlt flag, or the Paid flag.
            var hasBestellungBeenPaid = bestellung.BestellStatus == Status.Bezahlt || bestellung.Bezahlt || bestellung.Paid;


            // A payment is booked only on the change from unpaid in unicorn to paid on the
            // marketplace. Once unicorn is paid, later calls take the else branch.
            if (!hasUBestellungHasBeenPaid && hasBestellungBeenPaid)
            {
                // The order is found through the Wawi order id that unicorn stores, not through
                // the marketplace id.
                var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, uBestellung.WawiOrderId).ExecuteFirst();
                // A missing Wawi order leaves the flag unset, so the payment is tried again.
                if (tBestellung != null)
                    UBestellung.SetPaid(unicorn, Shop, bestellung, true);
                // Fakt ist Zahlung nach Wunsch einlesen
                if (settings.ZahlungUebernehmen && tBestellung != null)
                {
                    // A NULL status becomes an empty string so that Replace below gets a string to
                    // work on.
                    if (tBestellung.Status == null)
                        tBestellung.Status = string.Empty;
                    string status = tBestellung.Status;
                    // Only open or in-progress orders lose the not-released marker and get the
                    // payment method. Other statuses keep both and only receive the paid date.
                    if (bestellung.BestellStatus == Status.InBearbeitung || bestellung.BestellStatus == Status.Offen)
                    {
                        tBestellung.Status = status.Replace(NichtFreigegeben, string.Empty);
                        // ZahlungsartNichtAendern keeps the method already on the order. The
                        // TZahlung below still uses the resolved method.
                        if (!settings.ZahlungsartNichtAendern)
                            tBestellung.ZahlungsArt = (int)tZahlungsart.Id;
                    }
                    // The paid date is set in memory here. It is written by the Update further
                    // down unless the duplicate check returns first.
                    tBestellung.Bezahlt = DateTime.Now;

                    // TZahlung
                    var tZahlung = new TZahlung
                    {
                        Datum = DateTime.Now,
                        Betrag = gesammtkosten,
                        Bestellung = (int)tBestellung.Id,
                        Anzahlung = 0,
                        Hinweis = null,
                        KeinExport = 0,
                        SKRManuell = null,
                        Name = tZahlungsart.Name,
                        Zahlungsart = (int)tZahlungsart.Id,
                        Benutzer = (int)TBenutzer.GetOrCreateUnicornBenutzer(wawi).Id
                    };

                    // Names are compared after lowercasing, trimming and removing spaces and
                    // hyphens, so spelling variants of the same name match. For this method a row
                    // equal on five fields counts as already booked: unicorn is marked paid, and
                    // the method returns before the order update and the log entry.
                    if (bestellung.Zahlungsart.ToString().ToLower().Trim().Replace(" ", string.Empty).Replace("-", string.Empty).Equals("paypal"))
                    {
                        if (wawi.Select<TZahlung>().Where(TZahlung.Columns.Bestellung, tZahlung.Bestellung).Where(TZahlung.Columns.Name, tZahlung.Name).Where(TZahlung.Columns.Benutzer, tZahlung.Benutzer).Where(TZahlung.Columns.Betrag, tZahlung.Betrag).Where(TZahlung.Columns.Zahlungsart, tZahlung.Zahlungsart).ExecuteFirst() != null)
                        {
                            // Already exists
                            ExceptionUtils.DoCatched(() => UBestellung.SetPaid(unicorn, Shop, bestellung, true), false, Log.LogLevel.Warning);
                            return;
                        }
                    }

                    // General duplicate guard: no second payment is inserted for the same order,
                    // amount and method, for example when an earlier run inserted the payment but
                    // stopped before the paid flag was stored.
                    if (wawi.Select<TZahlung>().Where(TZahlung.Columns.Bestellung, tZahlung.Bestellung).Where(TZahlung.Columns.Betrag, tZahlung.Betrag).Where(TZahlung.Columns.Zahlungsart, tZahlung.Zahlungsart).ExecuteFirst() == null)
                        wawi.Insert(tZahlung);

                    // The log entry and the order update run even when the payment already existed
                    // and nothing was inserted.
                    TLog.OrderSetPaid(wawi, bestellung, "[2]");

                    // Save
                    wawi.Update(tBestellung).Execute();

                    // Bestellung Eckdaten
                    try
                    {
                        // The summary row shares its id with the order. When present, its value
                        // and paid amount are set to Gesammtkosten as it stands now. Failures here
                        // are only logged at verbose level.
                        var tBestellungEckdaten = wawi.Select<TBestellungEckDaten>().Where(TBestellungEckDaten.Columns.ID, tBestellung.Id).ExecuteFirst();
                        if (tBestellungEckdaten != null)
                        {
                            Log.Info("Update Bestellung Eckdaten");
                            tBestellungEckdaten.Wert = (float)bestellung.Gesammtkosten;
                            tBestellungEckdaten.Zahlung = (float)bestellung.Gesammtkosten;
                            wawi.Update(tBestellungEckdaten).Execute();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Verbose(e);
                    }
                }
            }
            else
            {
                //Update payment option if empty or wrong.
                try
                {
                    // Runs when there is no new payment to book: the payment method on the Wawi
                    // order is replaced by the resolved one, unless the settings forbid changes.
                    if (!settings.ZahlungsartNichtAendern)
                    {
                        var tBestellung = wawi.Select<TBestellung>()
                            .Where(TBestellung.Columns.ID, uBestellung.WawiOrderId)
                            .ExecuteFirst();
                        // The update happens only when the order's method id differs, so repeated
                        // syncs write nothing once the two agree.
                        if (tBestellung != null && tBestellung.ZahlungsArt != tZahlungsart.Id)
                        {
                            // The method is read again by id and, if that finds nothing, by name.
                            // A method named like the Unknown value is never written onto an
                            // order.
                            var zahlungsart = wawi.Select<TZahlungsart>()
                                .Where(TZahlungsart.Columns.ID, tZahlungsart.Id)
                                .ExecuteFirst() ?? wawi.Select<TZahlungsart>()
                                .Where(TZahlungsart.Columns.Name, tZahlungsart.Name)
                                .ExecuteFirst();
                            if (zahlungsart != null)
                            {
                                if (!zahlungsart.Name.Equals(Zahlungsart.Unknown.ToString()))
                                {
                                    tBestellung.ZahlungsArt = (int)zahlungsart.Id;
                                    wawi.Update(tBestellung).Execute();
                                    // Each change is written to the Wawi log with the name and id
                                    // of the new method.
                                    TLog.OrderChanged(wawi, bestellung, $"Zahlungsart gesetzt: {zahlungsart.Name}({zahlungsart.Id})");
                                }
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.Warning(e);
                }
            }
        }

        /// <summary>
        /// Draws the next customer number from the running number named Kunde, taking the user's
        /// company counter first and the company 0 counter otherwise. The number is Prefix + Nummer
        /// + Suffix, and the counter is increased and saved: prefix K, Nummer 1000 and no suffix
        /// give K1000 and leave 1001. Without any counter a new one is inserted for the user's
        /// company, which gives 1 and stores 2.
        /// </summary>
        private string getKundenummer(DatabaseConnector wawi, TBenutzer tBenutzer)
        {
            var lfKunde = wawi.Select<TLaufendeNummern>().Where(TLaufendeNummern.Columns.Firma, tBenutzer.Firma).Where(TLaufendeNummern.Columns.Name, "Kunde").ExecuteFirst() ?? wawi.Select<TLaufendeNummern>().Where(TLaufendeNummern.Columns.Firma, 0).Where(TLaufendeNummern.Columns.Name, "Kunde").ExecuteFirst();

            var kdNr = "FEHLER";

            if (lfKunde != null)
            {
                kdNr = lfKunde.Prefix + lfKunde.Nummer + lfKunde.Suffix;
                // The counter is increased before it is saved, so the number just returned is not
                // handed out again by this counter.
                ++lfKunde.Nummer;

                wawi.Update(lfKunde).Execute();
            }
            else
            {
                // A new counter has no prefix or suffix, and concatenation treats them as empty,
                // so the first number is just "1".
                lfKunde = new TLaufendeNummern
                {
                    Name = "Kunde",
                    Nummer = 1,
                    Firma = tBenutzer.Firma,
                    Table = "tkunde",
                    Column = "cKundenNr"
                };
                kdNr = lfKunde.Prefix + lfKunde.Nummer + lfKunde.Suffix;
                ++lfKunde.Nummer;
                wawi.Insert(lfKunde);
            }

            return kdNr;
        }

        /// <summary>
        /// Deletes the rows that CreateBestellung recorded in rollupDic, so a failed import leaves
        /// no half-written order and can be tried again on the next sync. Only inserted rows are
        /// recorded, so a customer, address, account or payment method that was found and reused is
        /// never deleted. Each delete is wrapped on its own, so one failure does not stop the rest.
        /// Order extras go first, then positions and the order, addresses, account data, customer
        /// attributes and finally the customer.
        /// </summary>
        private void RollUp(DatabaseConnector wawi, Dictionary<string, long> rollupDic)
        {
            // Nothing was inserted yet, for example when the first customer insert failed before
            // its id could be recorded.
            if (rollupDic == null || rollupDic.Count == 0) return;

            Log.Info("Start rollup process");
            // Keys are type names from nameof, or fixed strings for types stored under more than
            // one key. Each key holds at most one id.
            if (rollupDic.ContainsKey(nameof(TBestellungEckDaten)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TBestellungEckDaten
                {
                    Id = rollupDic[nameof(TBestellungEckDaten)]
                }).Execute(), false, Log.LogLevel.Warning);
            }
            if (rollupDic.ContainsKey(nameof(TInetzahlungsinfo)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TInetzahlungsinfo
                {
                    Id = rollupDic[nameof(TInetzahlungsinfo)]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey(nameof(TZahlung)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TZahlung
                {
                    Id = rollupDic[nameof(TZahlung)]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            // Shipping and coupon positions have keys of their own. Article positions are not
            // recorded and are removed together with the order below.
            if (rollupDic.ContainsKey("TBestellposVersand"))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TBestellpos
                {
                    Id = rollupDic["TBestellposVersand"]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey("TBestellposCoupon"))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TBestellpos
                {
                    Id = rollupDic["TBestellposCoupon"]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey(nameof(TBestellungAttribute)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new TBestellungAttribute
                {
                    Id = rollupDic[nameof(TBestellungAttribute)]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey("TBestellungAttributeOriginalReMail"))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new TBestellungAttribute
                {
                    Id = rollupDic["TBestellungAttributeOriginalReMail"]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey("TBestellungAttributeOriginalLiMail"))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new TBestellungAttribute
                {
                    Id = rollupDic["TBestellungAttributeOriginalLiMail"]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey("TBestellungAttributeOriginalAdresse"))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new TBestellungAttribute
                {
                    Id = rollupDic["TBestellungAttributeOriginalAdresse"]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey("TBestellungAttributAddressChanges"))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new TBestellungAttribute
                {
                    Id = rollupDic["TBestellungAttributAddressChanges"]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey(nameof(TBestellung)))
            {
                // The order's lines go first, each with its properties, bill of materials rows
                // and stock reservation.
                ExceptionUtils.DoCatched(() =>
                {
                    // Each position's properties, bill-of-materials rows and reservation go before
                    // the position itself, and all positions go before the order row.
                    foreach (var tBestellpos in wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, rollupDic[nameof(TBestellung)]).Execute())
                    {
                        wawi.Delete<TBestelleigenschaft>().Where(TBestelleigenschaft.Columns.BestellPos, tBestellpos.Id).Execute();
                        wawi.Delete<TBestellStueckliste>().Where(TBestellStueckliste.Columns.BestellPos, tBestellpos.Id).Execute();
                        // Only reservations carrying this connector's platform value are removed
                        // for the position.
                        wawi.Delete<TReserviert>().Where(TReserviert.Columns.Key, tBestellpos.Id).Where(TReserviert.Columns.Plattform, PlatformDraderel).Execute();
                        wawi.Delete(tBestellpos).Execute();
                    }
                }, false, Log.LogLevel.Warning);
                // Runs even when removing the positions failed, because each call is wrapped on
                // its own.
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TBestellung
                {
                    Id = rollupDic[nameof(TBestellung)]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey(nameof(TLieferadresse)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TLieferadresse
                {
                    Id = rollupDic[nameof(TLieferadresse)]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey(nameof(TAdresse)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TAdresse
                {
                    Id = rollupDic[nameof(TAdresse)]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey(nameof(TRechnungsadresse)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TRechnungsadresse
                {
                    Id = rollupDic[nameof(TRechnungsadresse)]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey(nameof(TKontodaten)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TKontodaten
                {
                    Id = rollupDic[nameof(TKontodaten)]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey("TKundenAttributMarktplatz"))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new TKundenAttribut
                {
                    Id = rollupDic["TKundenAttributMarktplatz"]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            if (rollupDic.ContainsKey(nameof(TKundenAttribut)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new TKundenAttribut
                {
                    Id = rollupDic[nameof(TKundenAttribut)]
                }).Execute(), false, Log.LogLevel.Warning);
            }

            // The customer goes last, after its attributes and account data. It appears here only
            // when this import created it.
            if (rollupDic.ContainsKey(nameof(TKunde)))
            {
                ExceptionUtils.DoCatched(() => wawi.Delete(new NewTable.TKunde
                {
                    Id = rollupDic[nameof(TKunde)]
                }).Execute(), false, Log.LogLevel.Warning);
            }
            Log.Info("Finished rollup process");
        }

        /// <summary>
        /// Writes a new order into the Wawi in steps: customer and its attributes, account data,
        /// billing and delivery address, the order row and its attributes, positions, coupons,
        /// shipping, payment, payment info and summary. After each insert the new id is recorded in
        /// rollupDic. On an insert failure RollUp removes what was written, onError gets an
        /// ItemError, and the method returns. On success unicorn records the order, its paid flag
        /// and statistic, and onSuccess is called.
        /// </summary>
        private void CreateBestellung(DatabaseConnector wawi, DatabaseConnector unicorn, Bestellung bestellung, TZahlungsart tZahlungsart, string licence, string haendlerPlz, Land haendlerLand, string zahlungsartOriginal, ShopSettings orderSettings, Action<Bestellung> onSuccess, Action<List<ItemError>> onError)
        {
            TLieferadresse tLieferadresse;
            // rollupDic collects, by key, the id of each row inserted so far. It exists only for
            // this call and is handed to RollUp on failure.
            var rollupDic = new Dictionary<string, long>();

            Log.ReleaseVerbose($"Create Bestellung {bestellung.ShopId}({bestellung.Shop.Marketplace})");
            // A payment is booked at creation only when payments are taken over in the settings
            // and the marketplace reports the order as paid by any of the three signals.
            var isPayed = orderSettings.ZahlungUebernehmen && (bestellung.BestellStatus == Status.Bezahlt || bestellung.Bezahlt || bestellung.Paid);

            // Handle Kunde
            var tKunde = wawi.Select<TKunde>().Where(TKunde.Columns.EMail, bestellung.Kunde.Email).ExecuteFirst();
            // Customers are matched by e-mail address alone, so any order with a known address
            // reuses that customer and leaves its stored data unchanged.
            var settings = SettingsConnector.LoadSettings(unicorn, Shop);
            var useMarketplaceOrderId = settings.UseMarketplaceOrderId;
            // With the AMPERSAND strategy the marketplace name is added to the order number built
            // further down.
            var useMarketplaceOrderIdStrategy = settings.UseMarketplaceOrderIdStrategy == ShopSettings.UseMarketplaceOrderIdStrategyEnum.AMPERSAND;

            // The same user row is used for the running numbers, the order's Benutzer_kBenutzer
            // and the payment.
            var tBenutzer = TBenutzer.GetOrCreateUnicornBenutzer(wawi);

            // The attribute keys are made to exist before any order attribute row is written.
            TBestellungAttributeKey.CreateBestellattributKey(wawi, MarktplatzAttribut);
            TBestellungAttributeKey.CreateBestellattributKey(wawi, LieferadresseOriginalAttribut);
            TBestellungAttributeKey.CreateBestellattributKey(wawi, LieferadresseChangesAttribut);
            TBestellungAttributeKey.CreateBestellattributKey(wawi, MailReOriginalAttribut);
            TBestellungAttributeKey.CreateBestellattributKey(wawi, MailLiOriginalAttribut);

            var marketplaceName = bestellung.Shop.Marketplace.ToString();
            if (marketplaceName.Equals("MeinPaket"))
                marketplaceName = "Allyouneed";
            if (marketplaceName.Equals("Tradoria"))
                marketplaceName = "Rakuten";
            if (marketplaceName.Equals("Hitmeister"))
                marketplaceName = "Real";

            if (tKunde == null)
            {
                Log.ReleaseVerbose("Create Kunde: {0}", bestellung.Kunde.Firma ?? bestellung.Kunde.Nachname ?? "anonym");
                // The standard customer group is the default. A configured group id above zero
                // replaces it with the row for that id, and a failed lookup only logs and keeps
                // the standard group.
                var tKundenGruppe = wawi.Select<TKundenGruppe>().Where(TKundenGruppe.Columns.Standard, 1).ExecuteFirst();

                var userGroup = settings.NeukundenKundengruppe;

                if (userGroup > 0)
                {
                    try
                    {
                        tKundenGruppe = wawi.Select<TKundenGruppe>().Where(TKundenGruppe.Columns.ID, userGroup).ExecuteFirst();
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                    }
                }

                // Customer language is the Wawi language whose ISO code equals the lowercased ISO3
                // code of the customer's country, otherwise the standard language.
                var lang = Convert.ToInt32((wawi.Select<TSpracheUsed>().Where(TSpracheUsed.Columns.ISO, bestellung.Kunde.Adresse.Land.Iso3.ToLower()).ExecuteFirst() ?? wawi.Select<TSpracheUsed>().Where(TSpracheUsed.Columns.Standard, 1).ExecuteFirst()).Id);

                // The marketplace's own customer number is used when present and enabled,
                // otherwise a running number is drawn. Either one is cut to 30 characters.
                var kdNr = bestellung.Kunde.Kundennummer != null && settings.UseMarketplaceCustomerId ? bestellung.Kunde.Kundennummer : getKundenummer(wawi, tBenutzer);
                kdNr = kdNr.Cut(30, Points.Never);

                int debitornr = 0;
                // Debitor numbers are assigned only when enabled; otherwise 0 is stored. Method 0
                // counts up, and any other value uses collective accounts.
                if (settings.DebitorActive)
                {
                    /*
                        <option value="0">Nummernkreis iterieren</option>
                        <option value="1">Sammelkonten verwenden</option>
                     */
                    if (settings.DebitorMethod == 0)
                    {
                        // Counting up gives one above the highest debitor number in use, so a
                        // highest number of 10045 gives 10046.
                        long dbnr = wawi.AggregateFunction<NewTable.TKunde>().Max(NewTable.TKunde.Columns.Debitorennr).ExecuteInt64() + 1;
                        if (dbnr == 0)
                            dbnr = 1;
                        // Capped at 999999999, so all customers beyond that share the cap value.
                        if (dbnr > 999999999)
                            dbnr = 999999999;
                        debitornr = Convert.ToInt32(dbnr);
                    }
                    else
                    {
                        // Collective accounts by sub-method: 0 uses one fixed account, 1 an
                        // account per payment method keyed by zahlungsartOriginal, and 2 an
                        // account chosen by the first letter of the last name. Text that cannot be
                        // parsed gives 0.
                        if (settings.DebitorSammelkontenMethod == 0 && settings.DebitorFestesSammelkonto.HasContent())
                        { // "Default Debitor",fest
                            debitornr = settings.DebitorFestesSammelkonto.CatchParseErrors(int.Parse, 0);
                        }
                        // The key is zahlungsartOriginal from AddBestellung, so with naming option
                        // 1 the lookup uses the bare payment name, not the "Marketplace: Payment"
                        // name.
                        if (settings.DebitorSammelkontenMethod == 1 && zahlungsartOriginal.HasContent() && settings.DebitorSammelkontenZahlungsarten.ContainsKey(zahlungsartOriginal) && settings.DebitorSammelkontenZahlungsarten[zahlungsartOriginal].HasContent())
                        { // "zahlungsart"

                            debitornr = settings.DebitorSammelkontenZahlungsarten[zahlungsartOriginal].CatchParseErrors(int.Parse, 0);
                        }

                        if (settings.DebitorSammelkontenMethod == 2 && bestellung.Kunde.Nachname.HasContent())
                        { //"Name"
                            // The first letter after trimming and upper-casing picks the account,
                            // so " müller" picks M. Letters outside A to Z, such as Ä, use the
                            // Other account. An empty setting falls back to a text of zeros, which
                            // parses to 0.
                            switch (bestellung.Kunde.Nachname.Trim().ToUpper()[0])
                            {
                                case 'A': // "Name beginnt mit A",
                                    debitornr = (settings.DebitorSammelkontenNachname_A.HasContent() ? settings.DebitorSammelkontenNachname_A : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'B': // "Name beginnt mit B",
                                    debitornr = (settings.DebitorSammelkontenNachname_B.HasContent() ? settings.DebitorSammelkontenNachname_B : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'C': // "Name beginnt mit C",
                                    debitornr = (settings.DebitorSammelkontenNachname_C.HasContent() ? settings.DebitorSammelkontenNachname_C : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'D': // "Name beginnt mit D",
                                    debitornr = (settings.DebitorSammelkontenNachname_D.HasContent() ? settings.DebitorSammelkontenNachname_D : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'E': // "Name beginnt mit E",
                                    debitornr = (settings.DebitorSammelkontenNachname_E.HasContent() ? settings.DebitorSammelkontenNachname_E : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'F': // "Name beginnt mit F",
                                    debitornr = (settings.DebitorSammelkontenNachname_F.HasContent() ? settings.DebitorSammelkontenNachname_F : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'G':// "Name beginnt mit G",
                                    debitornr = (settings.DebitorSammelkontenNachname_G.HasContent() ? settings.DebitorSammelkontenNachname_G : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'H':// "Name beginnt mit H",
                                    debitornr = (settings.DebitorSammelkontenNachname_H.HasContent() ? settings.DebitorSammelkontenNachname_H : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'I':// "Name beginnt mit I",
                                    debitornr = (settings.DebitorSammelkontenNachname_I.HasContent() ? settings.DebitorSammelkontenNachname_I : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'J':// "Name beginnt mit J",
                                    debitornr = (settings.DebitorSammelkontenNachname_J.HasContent() ? settings.DebitorSammelkontenNachname_J : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'K':// "Name beginnt mit K",
                                    debitornr = (settings.DebitorSammelkontenNachname_K.HasContent() ? settings.DebitorSammelkontenNachname_K : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'L':// "Name beginnt mit L",
                                    debitornr = (settings.DebitorSammelkontenNachname_L.HasContent() ? settings.DebitorSammelkontenNachname_L : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'M':// "Name beginnt mit M",
                                    debitornr = (settings.DebitorSammelkontenNachname_M.HasContent() ? settings.DebitorSammelkontenNachname_M : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'N':// "Name beginnt mit N",
                                    debitornr = (settings.DebitorSammelkontenNachname_N.HasContent() ? settings.DebitorSammelkontenNachname_N : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'O':// "Name beginnt mit O",
                                    debitornr = (settings.DebitorSammelkontenNachname_O.HasContent() ? settings.DebitorSammelkontenNachname_O : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'P':// "Name beginnt mit P",
                                    debitornr = (settings.DebitorSammelkontenNachname_P.HasContent() ? settings.DebitorSammelkontenNachname_P : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'Q':// "Name beginnt mit Q",
                                    debitornr = (settings.DebitorSammelkontenNachname_Q.HasContent() ? settings.DebitorSammelkontenNachname_Q : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'R':// "Name beginnt mit R",
                                    debitornr = (settings.DebitorSammelkontenNachname_R.HasContent() ? settings.DebitorSammelkontenNachname_R : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'S':// "Name beginnt mit S",
                                    debitornr = (settings.DebitorSammelkontenNachname_S.HasContent() ? settings.DebitorSammelkontenNachname_S : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'T':// "Name beginnt mit T",
                                    debitornr = (settings.DebitorSammelkontenNachname_T.HasContent() ? settings.DebitorSammelkontenNachname_T : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'U':// "Name beginnt mit U",
                                    debitornr = (settings.DebitorSammelkontenNachname_U.HasContent() ? settings.DebitorSammelkontenNachname_U : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'V':// "Name beginnt mit V",
                                    debitornr = (settings.DebitorSammelkontenNachname_V.HasContent() ? settings.DebitorSammelkontenNachname_V : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'W':// "Name beginnt mit W",    
                                    debitornr = (settings.DebitorSammelkontenNachname_W.HasContent() ? settings.DebitorSammelkontenNachname_W : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'X':// "Name beginnt mit X",
                                    debitornr = (settings.DebitorSammelkontenNachname_X.HasContent() ? settings.DebitorSammelkontenNachname_X : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'Y':// "Name beginnt mit Y",
                                    debitornr = (settings.DebitorSammelkontenNachname_Y.HasContent() ? settings.DebitorSammelkontenNachname_Y : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                case 'Z':// "Name beginnt mit Z",
                                    debitornr = (settings.DebitorSammelkontenNachname_Z.HasContent() ? settings.DebitorSammelkontenNachname_Z : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                                default:
                                    debitornr = (settings.DebitorSammelkontenNachname_Other.HasContent() ? settings.DebitorSammelkontenNachname_Other : "000000000").CatchParseErrors(int.Parse, 0);
                                    break;
                            }
                        }
                    }
                }

                // Fields with no marketplace value get fixed defaults: not blocked, no newsletter,
                // no discount, no payment target, and a zero birthday text when none is given.
                // Drittland is 0 for EU countries and 1 otherwise, and Herkunft holds the
                // marketplace name.
                tKunde = new TKunde
                {
                    KundenNr = kdNr,
                    InetKunde = 0,
                    KundenKategorie = 0,
                    Firma = bestellung.Kunde.Firma,
                    Zusatz = bestellung.Kunde.FirmenZusatz,
                    Titel = bestellung.Kunde.Titel,
                    USTID = bestellung.Kunde.UStId,
                    Anrede = bestellung.Kunde.Anrede.HasContent() ? bestellung.Kunde.Anrede : string.Empty,
                    Vorname = bestellung.Kunde.Vorname,
                    Name = bestellung.Kunde.Nachname,
                    ZHaenden = bestellung.Kunde.Zhd,
                    Tel = bestellung.Kunde.Telefon,
                    Mobil = bestellung.Kunde.Mobil,
                    Fax = bestellung.Kunde.Fax,
                    EMail = bestellung.Kunde.Email,
                    Strasse = bestellung.Kunde.Adresse.Straße + (bestellung.Kunde.Adresse.Hausnummer.HasContent() ? " " + bestellung.Kunde.Adresse.Hausnummer : string.Empty),
                    PLZ = bestellung.Kunde.Adresse.PLZ,
                    Ort = bestellung.Kunde.Adresse.Ort,
                    Bundesland = bestellung.Kunde.Adresse.Bundesland,
                    Land = bestellung.Kunde.Adresse.Land.Deutsch,
                    ISO = bestellung.Kunde.Adresse.Land.Iso2,
                    AdressZusatz = bestellung.Kunde.Adresse.Anmerkung,
                    Sperre = "N",
                    Geburtstag = bestellung.Kunde.Geburtstag.HasContent() ? bestellung.Kunde.Geburtstag : "00.00.0000",
                    Buyer = 0,
                    Kreditlimit = 0,
                    Debitorennr = debitornr,
                    Zahlungsart = 0,
                    Newsletter = "N",
                    Rabatt = 0,
                    Erstellt = DateTime.Now,
                    Zahlungsziel = 0,
                    KundenGruppe = Convert.ToInt32(tKundenGruppe.Id),
                    Drittland = bestellung.Kunde.Adresse.Land.Eu ? (byte)0 : (byte)1, // Eu = 0
                    Sprache = lang,
                    Aktiv = "Y",
                    Herkunft = marketplaceName
                };

                try
                {
                    // Insert fills tKunde.Id, and that id is what rollupDic stores. A customer
                    // found by e-mail is never added to the dictionary, so RollUp leaves it in
                    // place.
                    wawi.Insert(tKunde);
                    ExceptionUtils.DoCatched(() =>
                    {
                        ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(Draderel.Wawi.JTL.NewTable.TKunde), tKunde.Id), false, Log.LogLevel.Warning);
                    }, false, Log.LogLevel.Warning);

                }
                catch (Exception e)
                {
                    // From this point on, each failed insert undoes the earlier inserts and ends
                    // the import. The next sync starts again from scratch because unicorn has not
                    // saved the order.
                    Log.Warning("Error occured on 1, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic);
                    onError(new ItemError("Error occured on TKunde", true).ToList());
                    return;
                }

                // Only a newly created customer is logged as added.
                TLog.CustomerAdded(wawi, new Kunde { Kundennummer = tKunde.KundenNr });
            }
            else
            {
                Log.ReleaseVerbose($"Kunde {(bestellung.Kunde == null ? "anonym" : bestellung.Kunde.Firma.HasContent() ? bestellung.Kunde.Firma : bestellung.Kunde.Nachname)} already exists in wawi");
            }

            try
            {
                if (bestellung.Kunde.Kundennummer != null)
                {
                    var attributName = $"KdNr {marketplaceName}";
                    // Each marketplace customer number is kept as an attribute named after the
                    // marketplace. A row with the same customer, name and value is never added
                    // twice.
                    var tkundenAttributKdNr = wawi.Select<TKundenAttribut>().Where(TKundenAttribut.Columns.Kunde, tKunde.Id).Where(TKundenAttribut.Columns.Name, attributName).Where(TKundenAttribut.Columns.Value, bestellung.Kunde.Kundennummer).ExecuteFirst();
                    if (tkundenAttributKdNr == null)
                    {
                        tkundenAttributKdNr = new TKundenAttribut
                        {
                            Kunde = tKunde.Id,
                            Name = attributName,
                            Value = bestellung.Kunde.Kundennummer
                        };
                        try
                        {
                            wawi.Insert(tkundenAttributKdNr);
                            ExceptionUtils.DoCatched(() =>
                            {
                                ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TKundenAttribut), tkundenAttributKdNr.Id), false, Log.LogLevel.Warning);
                            }, false, Log.LogLevel.Warning);
                        }
                        catch (Exception e)
                        {
                            Log.Warning("Error occured on 2, rollup order, try again on next order sync");
                            Log.Warning(e);
                            RollUp(wawi, rollupDic);
                            onError(new ItemError("Error occured on TKundenAttribut", true).ToList());
                            return;
                        }
                        TLog.CustomerChanged(wawi, new Kunde { Kundennummer = tKunde.KundenNr }, $"Attribut KdNr {marketplaceName}: {bestellung.Kunde.Kundennummer} hinzugefügt");
                    }
                }
            }
            catch (Exception e)
            {
                // A failure outside the inner insert, such as in the lookup, is only logged, and
                // the import goes on without the attribute.
                Log.Warning("Error occured on 3");
                Log.Warning(e);
            }

            try
            {
                // The marketplace attribute lists every marketplace the customer has ordered from,
                // separated by commas: "A" becomes "A, B" on a first order from B. The check uses
                // Contains on the text, so a name that appears inside an earlier entry is not
                // added again.
                var tKundenAttributMarktplatz = wawi.Select<TKundenAttribut>().Where(TKundenAttribut.Columns.Kunde, tKunde.Id).Where(TKundenAttribut.Columns.Name, MarktplatzAttribut).ExecuteFirst();
                if (tKundenAttributMarktplatz != null)
                {
                    if (!tKundenAttributMarktplatz.Value.HasContent() || !tKundenAttributMarktplatz.Value.Contains(marketplaceName))
                    {
                        if (tKundenAttributMarktplatz.Value.HasContent())
                        {
                            tKundenAttributMarktplatz.Value += $", {marketplaceName}";
                        }
                        else
                        {
                            tKundenAttributMarktplatz.Value = marketplaceName;
                        }
                        wawi.Update(tKundenAttributMarktplatz).Execute();
                        TLog.CustomerChanged(wawi, new Kunde { Kundennummer = tKunde.KundenNr }, $"Attribut Marktplatz {marketplaceName} geupdatet");
                    }
                }
                else
                {
                    tKundenAttributMarktplatz = new TKundenAttribut
                    {
                        Kunde = tKunde.Id,
                        Name = MarktplatzAttribut,
                        Value = marketplaceName
                    };
                    try
                    {
                        wawi.Insert(tKundenAttributMarktplatz);
                        ExceptionUtils.DoCatched(() =>
                        {
                            ExceptionUtils.DoCatched(() => rollupDic.Add("TKundenAttributMarktplatz", tKundenAttributMarktplatz.Id), false, Log.LogLevel.Warning);
                        }, false, Log.LogLevel.Warning);
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Error occured on 4, rollup order, try again on next order sync");
                        Log.Warning(e);
                        RollUp(wawi, rollupDic);
                        onError(new ItemError("Error occured on TKundenAttributMarktplatz", true).ToList());
                        return;
                    }
                    TLog.CustomerChanged(wawi, new Kunde { Kundennummer = tKunde.KundenNr }, $"Attribut Marktplatz {marketplaceName} hinzugefügt");
                }
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 5");
                Log.Warning(e);
            }

            try
            {
                // Masking runs before the account data below is looked up and stored, so only
                // masked card values reach the Wawi and the payment info row.
                if (bestellung.ZahlungsartIstLastschrift || bestellung.ZahlungsartIstKreditkarte)
                {
                    Log.ReleaseVerbose("Paymentoption is lastschrift or kreditkarte, hide data because of pci dss");
                    if (bestellung.ZahlungDaten != null)
                    {
                        if (bestellung.ZahlungDaten.Kartennummer.HasContent())
                        {
                            int lenght = bestellung.ZahlungDaten.Kartennummer.Length;
                            // Numbers of 8 or more characters keep only their last five, so a
                            // 16-digit number becomes 11 stars followed by its last five digits.
                            // Shorter numbers become four stars, and any CVV becomes three stars.
                            if (lenght >= 8)
                            {
                                string kartennummer = string.Empty;
                                for (int i = 0; i < lenght - 5; i++)
                                {
                                    kartennummer += "*";
                                }
                                bestellung.ZahlungDaten.Kartennummer = kartennummer + bestellung.ZahlungDaten.Kartennummer.Substring(lenght - 5);
                            }
                            else
                            {
                                bestellung.ZahlungDaten.Kartennummer = "****";
                            }
                        }

                        if (bestellung.ZahlungDaten.CVV.HasContent())
                        {
                            bestellung.ZahlungDaten.CVV = "***";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 5.5");
                Log.Warning(e);
            }

            try
            {
                if (bestellung.ZahlungsartIstLastschrift || bestellung.ZahlungsartIstKreditkarte)
                {
                    if (bestellung.ZahlungDaten != null)
                    {
                        Log.ReleaseVerbose("Paymentoption is lastschrift or kreditkarte");
                        // Account data is reused when a row of this customer matches all ten
                        // fields. The null tests inside are always true here because of the
                        // enclosing check.
                        var tKontodaten = wawi.Select<TKontodaten>().Where(TKontodaten.Columns.Kunde, tKunde.Id).Where(TKontodaten.Columns.BankName, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Bank : "anonym")
                            .Where(TKontodaten.Columns.BLZ, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Blz : "anonym")
                            .Where(TKontodaten.Columns.KontoNr, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.KontoNummer : "anonym")
                            .Where(TKontodaten.Columns.Inhaber, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Inhaber : "anonym")
                            .Where(TKontodaten.Columns.KartenNr, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Kartennummer : "anonym")
                            .Where(TKontodaten.Columns.Gueltigkeit, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Gueltigkeit : "anonym")
                            .Where(TKontodaten.Columns.CVV, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.CVV : "anonym")
                            .Where(TKontodaten.Columns.KartenTyp, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.KartenTyp : "anonym")
                            .Where(TKontodaten.Columns.IBAN, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.IBAN : "anonym")
                            .Where(TKontodaten.Columns.BIC, bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.BIC : "anonym")
                            .ExecuteFirst();
                        // A new row is recorded for rollback. A reused row is not, so it stays if
                        // the order fails later.
                        if (tKontodaten == null)
                        {
                            tKontodaten = new TKontodaten
                            {
                                Kunde = tKunde.Id,
                                BankName = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Bank : "anonym",
                                BLZ = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Blz : "anonym",
                                KontoNr = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.KontoNummer : "anonym",
                                Inhaber = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Inhaber : "anonym",
                                KartenNr = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Kartennummer : "anonym",
                                Gueltigkeit = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Gueltigkeit : "anonym",
                                CVV = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.CVV : "anonym",
                                KartenTyp = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.KartenTyp : "anonym",
                                IBAN = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.IBAN : "anonym",
                                BIC = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.BIC : "anonym"
                            };
                            try
                            {
                                wawi.Insert(tKontodaten);
                                ExceptionUtils.DoCatched(() =>
                                {
                                    ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TKontodaten), tKontodaten.Id), false, Log.LogLevel.Warning);
                                }, false, Log.LogLevel.Warning);
                            }
                            catch (Exception e)
                            {
                                Log.Warning("Error occured on 5.9, rollup order, try again on next order sync");
                                Log.Warning(e);
                                RollUp(wawi, rollupDic);
                                onError(new ItemError("Error occured on TKontodaten", true).ToList());
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 5.7");
                Log.Warning(e);
            }

            // Rechnungsanschrift einlesen
            TRechnungsadresse tRechnungsadresse = null;
            // Each order gets its own billing address row, copied from the order's customer data
            // rather than from the stored customer, which may be older.
            try
            {
                tRechnungsadresse = new TRechnungsadresse
                {
                    Kunde = tKunde.Id,
                    KundenNr = tKunde.KundenNr,
                    Firma = bestellung.Kunde.Firma,
                    Zusatz = bestellung.Kunde.FirmenZusatz,
                    Titel = bestellung.Kunde.Titel,
                    Anrede = bestellung.Kunde.Anrede.HasContent() ? bestellung.Kunde.Anrede : string.Empty,
                    Vorname = bestellung.Kunde.Vorname,
                    Name = bestellung.Kunde.Nachname,
                    ZHaenden = bestellung.Kunde.Zhd,
                    Tel = bestellung.Kunde.Telefon,
                    Mobil = bestellung.Kunde.Mobil,
                    Fax = bestellung.Kunde.Fax,
                    Mail = bestellung.Kunde.Email,
                    Strasse = bestellung.Kunde.Adresse.Straße + (bestellung.Kunde.Adresse.Hausnummer.HasContent() ? " " + bestellung.Kunde.Adresse.Hausnummer : string.Empty),
                    PLZ = bestellung.Kunde.Adresse.PLZ,
                    Bundesland = bestellung.Kunde.Adresse.Bundesland,
                    Ort = bestellung.Kunde.Adresse.Ort,
                    Land = bestellung.Kunde.Adresse.Land.Deutsch,
                    ISO = bestellung.Kunde.Adresse.Land.Iso2,
                    AdressZusatz = bestellung.Kunde.Adresse.Anmerkung,
                };
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 6");
                Log.Warning(e);
            }

            try
            {
                // The billing address is required. A failed insert undoes everything written so
                // far.
                wawi.Insert(tRechnungsadresse);
                ExceptionUtils.DoCatched(() =>
                {
                    ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TRechnungsadresse), tRechnungsadresse.Id), false, Log.LogLevel.Warning);
                }, false, Log.LogLevel.Warning);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 7, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic);
                onError(new ItemError("Error occured on TRechnungsadresse", true).ToList());
                return;
            }

            Log.Info("Created Rechnungsadresse (" + bestellung.Kunde + ")");

            // Lieferanschrift einlesen
            if (bestellung.Lieferanschrift != null)
            {
                // The customer's address book (TAdresse) gets the delivery address only when no
                // entry with the same fields exists. Missing text values are compared as empty
                // strings, and the country falls back to the customer's country.
                var tLieferAdresse = wawi.Select<TAdresse>().Where(TAdresse.Columns.Kunde, tKunde.Id).Where(TAdresse.Columns.Firma, bestellung.Lieferanschrift.Firma ?? string.Empty).Where(TAdresse.Columns.Zusatz, bestellung.Lieferanschrift.FirmenZusatz ?? string.Empty)
                    .Where(TAdresse.Columns.Anrede, bestellung.Lieferanschrift.Anrede ?? string.Empty).Where(TAdresse.Columns.Titel, bestellung.Lieferanschrift.Titel ?? string.Empty).Where(TAdresse.Columns.Vorname, bestellung.Lieferanschrift.Vorname ?? string.Empty).Where(TAdresse.Columns.Name, bestellung.Lieferanschrift.Nachname ?? string.Empty)
                    .Where(TAdresse.Columns.Strasse, bestellung.Lieferanschrift.Adresse != null ? (bestellung.Lieferanschrift.Adresse.Straße ?? string.Empty) + (bestellung.Lieferanschrift.Adresse.Hausnummer != null ? " " + bestellung.Lieferanschrift.Adresse.Hausnummer : string.Empty) : string.Empty).Where(TAdresse.Columns.PLZ, bestellung.Lieferanschrift.Adresse.PLZ ?? string.Empty).Where(TAdresse.Columns.Ort, bestellung.Lieferanschrift.Adresse.Ort ?? string.Empty).Where(TAdresse.Columns.Bundesland, bestellung.Lieferanschrift.Adresse.Bundesland ?? string.Empty)
                    .Where(TAdresse.Columns.Land, bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Deutsch : bestellung.Kunde.Adresse.Land.Deutsch).Where(TAdresse.Columns.ISO, bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Iso2 : bestellung.Kunde.Adresse.Land.Iso2).Where(TAdresse.Columns.Tel, (bestellung.Lieferanschrift.Telefon ?? string.Empty)).Where(TAdresse.Columns.Mobil, (bestellung.Lieferanschrift.Mobil ?? string.Empty)).Where(TAdresse.Columns.Fax, (bestellung.Lieferanschrift.Fax ?? string.Empty)).Where(TAdresse.Columns.AdressZusatz, (bestellung.Lieferanschrift.Adresse.Anmerkung ?? string.Empty))
                    .Where(TAdresse.Columns.PostID, string.Empty)
                    .Where(TAdresse.Columns.Mail, bestellung.Lieferanschrift.Email ?? bestellung.Kunde.Email ?? string.Empty)
                    .ExecuteFirst();

                if (tLieferAdresse == null)
                {
                    tLieferAdresse = new TAdresse
                    {
                        Kunde = Convert.ToInt32(tKunde.Id),
                        InetAdresse = 0,
                        Firma = bestellung.Lieferanschrift.Firma ?? string.Empty,
                        Zusatz = bestellung.Lieferanschrift.FirmenZusatz,
                        Titel = bestellung.Lieferanschrift.Titel,
                        Anrede = bestellung.Lieferanschrift.Anrede ?? string.Empty,
                        Vorname = bestellung.Lieferanschrift.Vorname ?? string.Empty,
                        Name = bestellung.Lieferanschrift.Nachname ?? string.Empty,
                        Tel = bestellung.Lieferanschrift.Telefon,
                        Mobil = bestellung.Lieferanschrift.Mobil,
                        Fax = bestellung.Lieferanschrift.Fax,
                        Strasse = (bestellung.Lieferanschrift.Adresse.Straße ?? string.Empty) + (bestellung.Lieferanschrift.Adresse.Hausnummer != null ? " " + bestellung.Lieferanschrift.Adresse.Hausnummer : string.Empty),
                        PLZ = bestellung.Lieferanschrift.Adresse.PLZ ?? string.Empty,
                        Ort = bestellung.Lieferanschrift.Adresse.Ort ?? string.Empty,
                        Bundesland = bestellung.Lieferanschrift.Adresse.Bundesland ?? string.Empty,
                        Land = bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Deutsch : string.Empty,
                        ISO = bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Iso2 : string.Empty,
                        AdressZusatz = bestellung.Lieferanschrift.Adresse.Anmerkung ?? string.Empty,
                        PostID = string.Empty,
                        Mail = bestellung.Lieferanschrift.Email ?? bestellung.Kunde.Email,
                    };
                    try
                    {
                        // A new address book entry is recorded for rollback; a matching entry that
                        // already existed is kept.
                        wawi.Insert(tLieferAdresse);
                        ExceptionUtils.DoCatched(() =>
                        {
                            ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TAdresse), tLieferAdresse.Id), false, Log.LogLevel.Warning);
                        }, false, Log.LogLevel.Warning);
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Error occured on 8, rollup order, try again on next order sync");
                        Log.Warning(e);
                        RollUp(wawi, rollupDic);
                        onError(new ItemError("Error occured on TAdresse", true).ToList());
                        return;
                    }
                    Log.Info("Created Kundendetails Lieferadresse (" + bestellung.Lieferanschrift + ")");
                }

                // The order's own delivery address row is always new, copied from the delivery
                // address, with the country falling back to the billing country.
                tLieferadresse = new TLieferadresse
                {
                    Kunde = tKunde.Id,
                    Firma = bestellung.Lieferanschrift.Firma,
                    Zusatz = bestellung.Lieferanschrift.FirmenZusatz,
                    Titel = bestellung.Lieferanschrift.Titel,
                    Anrede = bestellung.Lieferanschrift.Anrede.HasContent() ? bestellung.Lieferanschrift.Anrede : string.Empty,
                    Vorname = bestellung.Lieferanschrift.Vorname,
                    Name = bestellung.Lieferanschrift.Nachname,
                    Tel = bestellung.Lieferanschrift.Telefon,
                    Mobil = bestellung.Lieferanschrift.Mobil,
                    Fax = bestellung.Lieferanschrift.Fax,
                    Mail = bestellung.Lieferanschrift.Email ?? bestellung.Kunde.Email,
                    Strasse = bestellung.Lieferanschrift.Adresse.Straße + (bestellung.Lieferanschrift.Adresse.Hausnummer.HasContent() ? " " + bestellung.Lieferanschrift.Adresse.Hausnummer : string.Empty),
                    PLZ = bestellung.Lieferanschrift.Adresse.PLZ,
                    Ort = bestellung.Lieferanschrift.Adresse.Ort,
                    Bundesland = bestellung.Lieferanschrift.Adresse.Bundesland,
                    Land = bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Deutsch : bestellung.Kunde.Adresse.Land.Deutsch,
                    ISO = bestellung.Lieferanschrift.Adresse.Land != null ? bestellung.Lieferanschrift.Adresse.Land.Iso2 : bestellung.Kunde.Adresse.Land.Iso2,
                    AdressZusatz = bestellung.Lieferanschrift.Adresse.Anmerkung,
                };
            }
            else
            {
                // Without a separate delivery address, the billing data of the order is written as
                // the delivery address.
                tLieferadresse = new TLieferadresse
                {
                    Kunde = tKunde.Id,
                    Firma = bestellung.Kunde.Firma,
                    Zusatz = bestellung.Kunde.FirmenZusatz,
                    Titel = bestellung.Kunde.Titel,
                    Anrede = bestellung.Kunde.Anrede.HasContent() ? bestellung.Kunde.Anrede : string.Empty,
                    Vorname = bestellung.Kunde.Vorname,
                    Name = bestellung.Kunde.Nachname,
                    Tel = bestellung.Kunde.Telefon,
                    Mobil = bestellung.Kunde.Mobil,
                    Fax = bestellung.Kunde.Fax,
                    Mail = bestellung.Kunde.Email,
                    Strasse = bestellung.Kunde.Adresse.Straße + (bestellung.Kunde.Adresse.Hausnummer.HasContent() ? " " + bestellung.Kunde.Adresse.Hausnummer : string.Empty),
                    PLZ = bestellung.Kunde.Adresse.PLZ,
                    Ort = bestellung.Kunde.Adresse.Ort,
                    Bundesland = bestellung.Kunde.Adresse.Bundesland,
                    Land = bestellung.Kunde.Adresse.Land.Deutsch,
                    ISO = bestellung.Kunde.Adresse.Land.Iso2,
                    AdressZusatz = bestellung.Kunde.Adresse.Anmerkung,
                };
            }

            try
            {
                // Both branches end here, so an order always has its own delivery address row, and
                // its id goes into the order row.
                wawi.Insert(tLieferadresse);
                ExceptionUtils.DoCatched(() =>
                {
                    ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TLieferadresse), tLieferadresse.Id), false, Log.LogLevel.Warning);
                }, false, Log.LogLevel.Warning);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 9, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic);
                onError(new ItemError("Error occured on TLieferadresse", true).ToList());
                return;
            }

            Log.Info("Created Bestellung Lieferadresse (" + bestellung.Lieferanschrift + ")");

            // Bestellung einlesen

            var marketplaceSprache = settings.Language ?? TSpracheUsed.GetStandard(wawi);
            // The order language comes from the shop settings. A language without a Wawi id is
            // replaced by the standard language.
            if (marketplaceSprache.WawiId == 0)
                marketplaceSprache = TSpracheUsed.GetStandard(wawi);

            // Picks a text row, preferring type B, then a blank type, then A, and an active row
            // before an inactive one within each type. If none exists, the order refers to text id
            // 1.
            var tText = wawi.Select<TText>().Where(TText.Columns.Type, "B").Where(TText.Columns.Aktiv, "Y").ExecuteFirst() ??
                        wawi.Select<TText>().Where(TText.Columns.Type, "B").Where(TText.Columns.Aktiv, "N").ExecuteFirst() ??
                        wawi.Select<TText>().Where(TText.Columns.Type, " ").Where(TText.Columns.Aktiv, "Y").ExecuteFirst() ??
                        wawi.Select<TText>().Where(TText.Columns.Type, " ").Where(TText.Columns.Aktiv, "N").ExecuteFirst() ??
                        wawi.Select<TText>().Where(TText.Columns.Type, "A").Where(TText.Columns.Aktiv, "Y").ExecuteFirst() ??
                        wawi.Select<TText>().Where(TText.Columns.Type, "A").Where(TText.Columns.Aktiv, "N").ExecuteFirst();

            string inetBestellNr;
            string cBestellNr = string.Empty;
            // With the marketplace order id enabled, both numbers come from it, and the AMPERSAND
            // strategy adds the marketplace name to the Wawi number, as in "123 M". Otherwise the
            // internet number takes that role, and the Wawi number is drawn from the running
            // number named Auftrag.
            if (useMarketplaceOrderId)
            {
                inetBestellNr = bestellung.ShopId;
                if (useMarketplaceOrderIdStrategy)
                {
                    cBestellNr = $"{bestellung.ShopId} {marketplaceName}";
                }
                else
                {
                    cBestellNr = bestellung.ShopId;
                }
            }
            else
            {
                if (useMarketplaceOrderIdStrategy)
                {
                    inetBestellNr = $"{bestellung.ShopId} {marketplaceName}";
                }
                else
                {
                    inetBestellNr = bestellung.ShopId;
                }
                TLaufendeNummern lfBestellung = null;
                // The counter for the company in the settings is tried first. If that lookup
                // throws, the user's company is used, with the company 0 counter as fallback in
                // both cases. Without any counter the order number stays empty.
                try
                {
                    lfBestellung = wawi.Select<TLaufendeNummern>()
                                    .Where(TLaufendeNummern.Columns.Name, "Auftrag")
                            .Where(TLaufendeNummern.Columns.Firma, settings.JtlAccess.Company).ExecuteFirst() ??
                        wawi.Select<TLaufendeNummern>()
                                    .Where(TLaufendeNummern.Columns.Name, "Auftrag")
                            .Where(TLaufendeNummern.Columns.Firma, 0).ExecuteFirst();
                }
                catch
                {
                    lfBestellung = wawi.Select<TLaufendeNummern>()
                                    .Where(TLaufendeNummern.Columns.Name, "Auftrag")
                            .Where(TLaufendeNummern.Columns.Firma, tBenutzer.Firma).ExecuteFirst() ??
                        wawi.Select<TLaufendeNummern>()
                                    .Where(TLaufendeNummern.Columns.Name, "Auftrag")
                            .Where(TLaufendeNummern.Columns.Firma, 0).ExecuteFirst();
                }
                if (lfBestellung != null)
                {
                    cBestellNr = lfBestellung.Prefix + lfBestellung.Nummer + lfBestellung.Suffix;
                    lfBestellung.Nummer++;
                    // Prefix AU, Nummer 5000 and no suffix give AU5000 and leave 5001 for the next
                    // order. The counter is not part of the rollback.
                    wawi.Update(lfBestellung).Execute();
                }
            }

            int iFirma = 0;
            try
            {
                // A company value that cannot be converted leaves 0.
                iFirma = Convert.ToInt32(settings.JtlAccess.Company);
            }
            catch
            {
            }
            int lieferland = 0;

            // Weights are filled in before the default shipping method is chosen for the order.
            foreach (var artikel in bestellung.Artikel)
            {
                LoadArtikelWeights(wawi, artikel);
            }

            var tVersandart = TVersandart.GetDefaultShipping(wawi, bestellung, settings);
            
            if (tVersandart != null)
            {
                // The shipping method's logistic id becomes the order's Logistik. Without a
                // method, both the method and the logistic id stay 0.
                lieferland = tVersandart.Logistik ?? 0;
            }
            //unicorn color
            try
            {
                // Two color rows are made to exist: one with the setting's raw value here, and one
                // with the converted value below. Failures only log.
                TBestellungColor tOrderColor = null;
                tOrderColor = wawi
                    .Select<TBestellungColor>()
                    .Where(TBestellungColor.Columns.Color, settings.OrderColor)
                    .ExecuteFirst();
                if(tOrderColor == null)
                {
                    try
                    {
                        tOrderColor = new TBestellungColor
                        {
                            Color = settings.OrderColor,
                            Name = ""
                        };
                        wawi.Insert(tOrderColor);
                    }
                    catch(Exception e)
                    {
                        Log.Warning(e);
                    }
                }
            }
            catch(Exception e)
            {
                Log.Warning(e);
            }
            //wawi color value
            var color = settings.OrderColor;
            try
            {
                // ColorUtils.ToLong converts the setting, and the result is the color written on
                // the order. If the conversion throws, the raw setting value is kept.
                color = ColorUtils.ToLong(Convert.ToInt32(settings.OrderColor));
            }catch { }
            try
            {
                TBestellungColor tOrderColor = null;
                tOrderColor = wawi
                    .Select<TBestellungColor>()
                    .Where(TBestellungColor.Columns.Color, color)
                    .ExecuteFirst();
                if (tOrderColor == null)
                {
                    try
                    {
                        tOrderColor = new TBestellungColor
                        {
                            Color = color,
                            Name = ""
                        };
                        wawi.Insert(tOrderColor);
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }

            // A new marketplace order starts marked as not released. ZahlungsArt, the address ids,
            // the user and the customer come from the rows created or found above.
            var tBestellung = new TBestellung
            {
                Status = bestellung.BestellStatus == Status.Neu ? NichtFreigegeben : null,
                InetBestellNr = inetBestellNr,
                BestellNr = cBestellNr,
                Rechnung_kRechnung = 0,
                Adresse_kAdresse = 0,
                Type = "B",
                VersandArt_kVersandArt = tVersandart != null ? tVersandart.ID ?? 0 : 0,
                Zahlungsziel = 0,
                Rabatt = 0,
                InetBestellung = 0,
                Beschreibung = "N",
                Inet = "N",
                BestellHinweis = 0,
                Shop = 0,
                Logistik = lieferland,
                Gutschein = 0,
                IGL = 0,
                UStFrei = 0,
                Skonto = 0,
                Color = Convert.ToInt32(color),
                Storno = 0,
                ZahlungsTyp = 0,
                HatUpload = 0,
                ZusatzGewicht = 0,
                Waehrung = MapWaehrung(bestellung.Waehrung),
                Faktor = 1,
                ZahlungsArt = (int)tZahlungsart.Id,
                VersandBruttoPreis = (float)bestellung.Versandkosten,
                Erstellt = bestellung.Bestelldatum,
                RechnungsAdresse = (int)tRechnungsadresse.Id,
                LieferAdresse = (int)tLieferadresse.Id,
                Anmerkung = bestellung.Anmerkung,
                Platform = JtlConnector.PlatformDraderel,
                Firma = iFirma,
                Benutzer_kBenutzer = tBenutzer.Id,
                Kunde_kKunde = tKunde.Id,
                Sprache = marketplaceSprache != null ? (int)marketplaceSprache.WawiId : 0,
                Text_kText = (tText != null ? tText.Id : 1),
                KomplettAusgeliefert = false,

                Bezahlt = isPayed ? DateTime.Now : (DateTime?)null
            };

            if (bestellung.LieferanschriftOriginal != null && bestellung.LieferanschriftChanges.HasContent())
            {
                // An address corrected during import adds a note to the status, after any
                // not-released marker.
                tBestellung.Status = tBestellung.Status != null ? tBestellung.Status + " Adresse durch unicorn 2 korrigiert." : "Adresse durch unicorn 2 korrigiert.";
            }

            try
            {
                wawi.Insert(tBestellung);
                ExceptionUtils.DoCatched(() =>
                {
                    // Insert fills tBestellung.Id. Positions, attributes, payment and summary all
                    // refer to it later.
                    ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TBestellung), tBestellung.Id), false, Log.LogLevel.Warning);
                }, false, Log.LogLevel.Warning);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 10, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic);
                onError(new ItemError("Error occured on TBestellung", true).ToList());
                return;
            }

            // From here on bestellung.WawiId holds the new Wawi order id, and the attribute rows
            // below use it.
            bestellung.WawiId = tBestellung.Id;
            TLog.OrderAdded(wawi, bestellung);
            Log.Info("Created Bestellung");

            // TBestellungAttribut add
            var bestellungAttribut = new TBestellungAttribute
            {
                Bestellung = bestellung.WawiId,
                Name = MarktplatzAttribut,
                Value = marketplaceName
            };

            // The marketplace attribute is required. A failure undoes the whole order, including
            // the order row just written.
            try
            {
                wawi.Insert(bestellungAttribut);
                ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TBestellungAttribute), bestellungAttribut.Id), false, Log.LogLevel.Warning);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 11, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic);
                onError(new ItemError("Error occured on TBestellungAttribute", true).ToList());
                return;
            }

            // TBestellungAttribut add
            if (bestellung.MailReOriginal != null && bestellung.MailReOriginal.HasContent())
            {
                // The original mail texts are stored only when they are not empty.
                var bestellungAttributOriginalReMail = new TBestellungAttribute
                {
                    Bestellung = bestellung.WawiId,
                    Name = MailReOriginalAttribut,
                    Value = bestellung.MailReOriginal.Cut(4000, Points.Last) // MySql varchar(4000)
                };
                try
                {
                    wawi.Insert(bestellungAttributOriginalReMail);
                    ExceptionUtils.DoCatched(() => rollupDic.Add("TBestellungAttributeOriginalReMail", bestellungAttributOriginalReMail.Id), false, Log.LogLevel.Warning);
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic);
                    onError(new ItemError("Error occured on TBestellungAttributeOriginalReMail", true).ToList());
                    return;
                }
            }

            // TBestellungAttribut add
            if (bestellung.MailLiOriginal != null && bestellung.MailLiOriginal.HasContent())
            {
                var bestellungAttributOriginalLiMail = new TBestellungAttribute
                {
                    Bestellung = bestellung.WawiId,
                    Name = MailLiOriginalAttribut,
                    Value = bestellung.MailLiOriginal.Cut(4000, Points.Last) // MySql varchar(4000)
                };
                try
                {
                    wawi.Insert(bestellungAttributOriginalLiMail);
                    ExceptionUtils.DoCatched(() => rollupDic.Add("TBestellungAttributeOriginalLiMail", bestellungAttributOriginalLiMail.Id), false, Log.LogLevel.Warning);
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic);
                    onError(new ItemError("Error occured on TBestellungAttributeOriginalLiMail", true).ToList());
                    return;
                }
            }

            // TBestellungAttribut add
            if (bestellung.LieferanschriftOriginal != null && bestellung.LieferanschriftChanges.HasContent())
            {
                // The original address and the list of changes are written as a pair, only when
                // both exist. This is the same condition that added the note to the status.
                var bestellungAttributOriginalAdresse = new TBestellungAttribute
                {
                    Bestellung = bestellung.WawiId,
                    Name = LieferadresseOriginalAttribut,
                    Value = bestellung.LieferanschriftOriginal.ToString().Cut(4000, Points.Last) // MySql varchar(4000)
                };
                try
                {
                    wawi.Insert(bestellungAttributOriginalAdresse);
                    ExceptionUtils.DoCatched(() => rollupDic.Add("TBestellungAttributeOriginalAdresse", bestellungAttributOriginalAdresse.Id), false, Log.LogLevel.Warning);
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic);
                    onError(new ItemError("Error occured on TBestellungAttributeOriginalAdresse", true).ToList());
                    return;
                }

                var bestellungAttributAddressChanges = new TBestellungAttribute
                {
                    Bestellung = bestellung.WawiId,
                    Name = LieferadresseChangesAttribut,
                    Value = bestellung.LieferanschriftChanges.Cut(4000, Points.Last) // MySql varchar(4000)
                };

                try
                {
                    wawi.Insert(bestellungAttributAddressChanges);
                    ExceptionUtils.DoCatched(() => rollupDic.Add("TBestellungAttributAddressChanges", bestellungAttributAddressChanges.Id), false, Log.LogLevel.Warning);
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic);
                    onError(new ItemError("Error occured on TBestellungAttributAddressChanges", true).ToList());
                    return;
                }
            }

            // Alle Artikel einfügen
            var dictionaryMwst = new Dictionary<Steuer, int>();
            // Sort index of the positions. ProcessArtikel and the coupons increase it, and the
            // shipping position takes the last value.
            int vkPositionIndex = 1;
            // The tax country is the delivery country when one is given, otherwise the customer's
            // country.
            Land lieferland2 = bestellung.Kunde.Adresse.Land;
            if (bestellung.Lieferanschrift != null && bestellung.Lieferanschrift.Adresse != null && bestellung.Lieferanschrift.Adresse.Land != null)
                lieferland2 = bestellung.Lieferanschrift.Adresse.Land;
            foreach (var artikel in bestellung.Artikel)
            {
                // ProcessArtikel inserts positions without recording their ids. RollUp removes
                // them through the order key, together with their properties, bills of materials
                // and reservations.
                ProcessArtikel(wawi, Shop, artikel, tBestellung, lieferland2, ref vkPositionIndex);

                foreach (var uMarketplaceInstance in unicorn.Select<UShop>().Execute())
                {
                    try
                    {
                        // Every marketplace instance in unicorn, not only this shop, gets an
                        // Update check for the ordered article and for its parent. Failures are
                        // ignored so the import goes on.
                        UArtikel.CheckAction(unicorn, uMarketplaceInstance, artikel, false, ActionValue.Update, false, false, true, null, $"{nameof(JtlConnector2)}.{nameof(CreateBestellung)}");
                    }
                    catch
                    { }
                    try
                    {
                        if (artikel.Parent != null)
                        {
                            UArtikel.CheckAction(unicorn, uMarketplaceInstance, artikel.Parent, false, ActionValue.Update, false, false, true, null, $"{nameof(JtlConnector2)}.{nameof(CreateBestellung)}");
                        }
                    }
                    catch
                    { }
                }

                // Counts the articles per tax rate. The counts choose the shipping tax below.
                var mValue = dictionaryMwst.ContainsKey(artikel.MwSt) ? dictionaryMwst[artikel.MwSt] : 0;
                dictionaryMwst[artikel.MwSt] = mValue + 1;
            }

            if(wawi.AggregateFunction<NewTable.TBestellpos>().Where(NewTable.TBestellpos.Columns.Bestellung_kBestellung, bestellung.WawiId).Count(NewTable.TBestellpos.Columns.ID).ExecuteInt64() == 0)
            {
                // An order with no positions is undone and reported as an error, so the next sync
                // tries it again.
                Log.Warning("Order got no active positions, rollup order, try again on next order sync");
                RollUp(wawi, rollupDic);
                onError(new ItemError("Order got no active positions", true).ToList());
                return;
            }

            // Versandkosten einlesen
            Steuer maxSteuer = null;
            // Shipping tax is the rate used by the most articles. The first loop starts the search
            // at the highest rate, so that rate wins any tie it is part of. Example: 19% twice and
            // 7% three times gives 7%; 19% twice and 7% twice gives 19%. With no articles 19% is
            // used.
            foreach (var mwst in dictionaryMwst.Keys)
            {
                if (maxSteuer == null)
                    maxSteuer = mwst;
                else if (mwst.Satz > maxSteuer.Satz)
                    maxSteuer = mwst;
            }
            // The count only has to be strictly greater to replace the current rate, so an equal
            // count keeps the current one.
            foreach (var mwst in dictionaryMwst.Keys)
            {
                if (maxSteuer == null)
                    maxSteuer = mwst;
                else if (dictionaryMwst[mwst] > dictionaryMwst[maxSteuer])
                    maxSteuer = mwst;
            }

            foreach (var gutschein in bestellung.Gutscheine)
            {
                // Each coupon is a negative type 4 position with a fixed 19% tax. Its label is
                // "Rabatt" for the code Rabatt, "Coupon - Code: X" for other codes, and "Coupon"
                // when there is no code.
                var coupon = new TBestellpos
                {
                    Artikel_kArtikel = 0,
                    Bestellung_kBestellung = tBestellung.Id,
                    VKPreis = (float)-gutschein.Rabatt,
                    MwSt = (float)Steuer.MwSt19.Satz,
                    Anzahl = 1,
                    String = gutschein.Code != null ? (gutschein.Code.Equals("Rabatt") ? "Rabatt" : "Coupon - Code: " + gutschein.Code) : "Coupon",
                    VKNetto = (float)JtlConnector.CalcNetto(-gutschein.Rabatt, 19.0m),
                    ArtNr = null,
                    Type = 4,
                    Hinweis = gutschein.Bemerkung,
                    HatUpload = 0,
                    Unique = null,
                    Konfigitem = 0,
                    Dropshipping = 0,
                    EKNetto = 0,
                    OrderItemId = null,
                    ItemID = null,
                    TransactionID = null,
                    AmazonBestellungPos = 0,
                    Sort = vkPositionIndex++
                };
                try
                {
                    wawi.Insert(coupon);
                    // Dictionary.Add throws for a key already present, so with several coupons
                    // only the first id is kept under this key.
                    ExceptionUtils.DoCatched(() => rollupDic.Add("TBestellposCoupon", coupon.Id), false, Log.LogLevel.Warning);
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured on 12, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic);
                    onError(new ItemError("Error occured on TBestellposCoupon", true).ToList());
                    return;
                }
            }

            // The shipping position takes the Wawi shipping method's name when one is set.
            // Otherwise it is "Versand", with the carrier in brackets when known.
            string VersandName = !bestellung.VersandDienstleister.HasContent() ? "Versand" : $"Versand ({bestellung.VersandDienstleister})";
            try {
                if(tVersandart != null && tVersandart.Name.HasContent()) {
                    VersandName = tVersandart.Name;
                }
            }catch(Exception e) {
                Log.Warning(e);
            }

            // Shipping is a type 2 position. AddLieferscheinVersandInfos leaves type 2 out of its
            // completeness check.
            var versand = new TBestellpos
            {
                Artikel_kArtikel = 0,
                Bestellung_kBestellung = tBestellung.Id,
                VKPreis = (float)bestellung.Versandkosten,
                MwSt = (float)(maxSteuer ?? Steuer.MwSt19).Satz,
                Anzahl = 1,
                String = VersandName,
                Rabatt = 0,
                VKNetto = (float)JtlConnector.CalcNetto(bestellung.Versandkosten, (maxSteuer ?? Steuer.MwSt19).Satz),
                ArtNr = null,
                Type = 2,
                Hinweis = null,
                HatUpload = 0,
                Unique = null,
                Konfigitem = 0,
                Dropshipping = 0,
                EKNetto = 0,
                OrderItemId = null,
                ItemID = null,
                TransactionID = null,
                AmazonBestellungPos = 0,
                Sort = vkPositionIndex
            };

            try
            {
                // Shipping is inserted even when the costs are zero, so each order has exactly one
                // shipping position.
                wawi.Insert(versand);
                ExceptionUtils.DoCatched(() => rollupDic.Add("TBestellposVersand", versand.Id), false, Log.LogLevel.Warning);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 13, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic);
                onError(new ItemError("Error occured on TBestellposVersand", true).ToList());
                return;
            }

            // Fakt ist Zahlung nach Wunsch einlesen
            if (isPayed)
            {
                // The payment books the order total before any currency conversion. The conversion
                // happens only later, for the statistic.
                var tZahlung = new TZahlung
                {
                    Datum = DateTime.Now,
                    Betrag = bestellung.Gesammtkosten,
                    Bestellung = Convert.ToInt32(tBestellung.Id),
                    Anzahlung = 0,
                    Hinweis = null,
                    KeinExport = 0,
                    SKRManuell = null,
                    Name = tZahlungsart.Name,
                    Zahlungsart = (int)tZahlungsart.Id,
                    Benutzer = (int)TBenutzer.GetOrCreateUnicornBenutzer(wawi).Id
                };

                try
                {
                    // Guards against a second payment for the same order, amount and method. A
                    // payment that already existed is not recorded, so RollUp leaves it in place.
                    if (wawi.Select<TZahlung>().Where(TZahlung.Columns.Bestellung, tZahlung.Bestellung).Where(TZahlung.Columns.Betrag, tZahlung.Betrag).Where(TZahlung.Columns.Zahlungsart, tZahlung.Zahlungsart).ExecuteFirst() == null)
                    {
                        wawi.Insert(tZahlung);
                        ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TZahlung), tZahlung.Id), false, Log.LogLevel.Warning);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured on 14, rollup order, try again on next order sync");
                    Log.Warning(e);
                    RollUp(wawi, rollupDic);
                    onError(new ItemError("Error occured on tZahlung", true).ToList());
                    return;
                }

                // The log entry is written once the payment step has passed, whether or not a row
                // was inserted.
                TLog.OrderSetPaid(wawi, bestellung, "[1]");
            }

            if (bestellung.ZahlungsartIstLastschrift || bestellung.ZahlungsartIstKreditkarte)
            {
                if (bestellung.ZahlungDaten != null)
                {
                    // The payment info row gets a fixed Id value in code and is tied to the order
                    // and the shop. The card values here have already been masked above.
                    var inetzahlungsdaten = new TInetzahlungsinfo
                    {
                        Id = 99999,
                        InetBestellung = 0,
                        BankName = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Bank : "anonym",
                        BLZ = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Blz : "anonym",
                        KontoNr = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.KontoNummer : "anonym",
                        KartenNr = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Kartennummer : "anonym",
                        Gueltigkeit = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Gueltigkeit : "anonym",
                        CVV = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.CVV : "anonym",
                        KartenTyp = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.KartenTyp : "anonym",
                        Inhaber = bestellung.ZahlungDaten != null ? bestellung.ZahlungDaten.Inhaber : "anonym",
                        Bestellung = Convert.ToInt32(tBestellung.Id),
                        Shop = Convert.ToInt32(bestellung.Shop.Id)
                    };
                    try
                    {
                        wawi.Insert(inetzahlungsdaten);
                        ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TInetzahlungsinfo), inetzahlungsdaten.Id), false, Log.LogLevel.Warning);
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Error occured on 15, rollup order, try again on next order sync");
                        Log.Warning(e);
                        RollUp(wawi, rollupDic);
                        onError(new ItemError("Error occured on TInetzahlungsinfo", true).ToList());
                        return;
                    }
                }
            }

            // TBestellung eckdaten
            Log.Info("Set Bestellung Eckdaten");
            // The summary row uses the order id as its own id and is written with Save rather than
            // Insert. Zahlung is the total when the order is booked as paid, otherwise 0.
            var eckdaten = new TBestellungEckDaten
            {
                Id = Convert.ToInt32(tBestellung.Id),
                Wert = (float)bestellung.Gesammtkosten,
                Zahlung = isPayed ? (float)bestellung.Gesammtkosten : 0,
                Gutschrift = 0,
                Gutschein = 0,
                Faktor = 1,
                Waehrung = MapWaehrung(bestellung.Waehrung),
            };
            try
            {
                wawi.Save(eckdaten);
                ExceptionUtils.DoCatched(() => rollupDic.Add(nameof(TBestellungEckDaten), eckdaten.Id), false, Log.LogLevel.Warning);
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 16, rollup order, try again on next order sync");
                Log.Warning(e);
                RollUp(wawi, rollupDic);
                onError(new ItemError("Error occured on TBestellungEckDaten", true).ToList());
                return;
            }

            try
            {
                // The order is read back, and KomplettAusgeliefert is set to false again if the
                // stored row says otherwise. Errors here only log.
                var tBest = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, bestellung.WawiId).ExecuteFirst();
                if (tBest != null && tBest.KomplettAusgeliefert != false)
                {
                    Log.Info("Fix Komplett ausgeliefert");
                    tBest.KomplettAusgeliefert = false;
                    wawi.Update(tBest).Execute();
                }
            }
            catch (Exception e)
            {
                Log.Warning("Error occured on 17");
                Log.Warning(e);
            }
            // Unicorn learns about the order only now. Every earlier failure returned before this
            // point, leaving unicorn without the order, so it is brought in again on the next
            // sync.
            UBestellung.Save(unicorn, Shop, bestellung);
            if (isPayed)
            {
                UBestellung.SetPaid(unicorn, Shop, bestellung, true);
            }

            if (bestellung.Waehrung != Waehrung.Undefined)
            {
                try
                {
                    var uKurs = UKurs.GetUKurs(unicorn, bestellung.Waehrung);
                    decimal kurs = 1;
                    // The currency conversion here affects only the statistic and onSuccess,
                    // because all Wawi rows were written earlier with the original total.
                    if (TVersion.GetVersion(wawi, Shop) < MinVersion)
                        kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(TWaehrung.GetKurs(wawi, bestellung.Waehrung));
                    else
                        kurs = uKurs != null ? UKurs.GetKurs(unicorn, bestellung.Waehrung) : Convert.ToDecimal(Draderel.Wawi.JTL.NewTable.TWaehrung.GetKurs(wawi, bestellung.Waehrung));

                    // A total of 200 at rate 2 becomes 100. A rate of 0 or less keeps the total.
                    bestellung.Gesammtkosten = bestellung.Gesammtkosten / (kurs > Decimal.Zero ? kurs : Decimal.One);
                }
                catch (Exception e)
                {
                    Log.Warning("Error occured on 18");
                    Log.Warning(e.Message);
                }
                
            }


            try
            {
                // A mapping failure stops this loop and is only logged; the statistic is still
                // sent.
                foreach (var artikel in bestellung.Artikel)
                {
                    TArtikel2.LoadMapping(wawi, artikel);
                }
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }

            // The flag is set only when the send succeeds. CheckFlags sends the statistic again
            // later while the flag is false.
            if (Statistic.Send(bestellung, licence, haendlerLand, haendlerPlz, unicorn, Shop))
            {
                UBestellung.SetStatistic(unicorn, Shop, bestellung, true);
            }

            // onSuccess receives the order with WawiId set, and with Gesammtkosten converted when
            // a currency was given.
            onSuccess(bestellung);
        }


        /// <summary>
        /// Fills in the article weight and shipping weight from the Wawi row. It prefers the first
        /// variant's row and falls back to the article's own id, and if neither exists the weights
        /// stay unchanged.
        /// </summary>
        private void LoadArtikelWeights(DatabaseConnector wawi, Artikel artikel)
        {
            TArtikel2.LoadMapping(wawi, artikel);
            TArtikel2 tArtikel = null;
            if (artikel.VakoArtikel != null && artikel.VakoArtikel.Count > 0)
            {
                try
                {
                    // A lookup failure for the variant is only logged, and the fallback below
                    // still runs.
                    tArtikel = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, artikel.VakoArtikel[0].WawiId).ExecuteFirst();

                }
                catch (Exception e)
                {
                    Log.Verbose(e);
                }
            }

            if (tArtikel == null)
            {
                tArtikel = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, artikel.WawiId).ExecuteFirst();
            }

            if (tArtikel != null)
            {
                artikel.ArtikelGewicht = (float)tArtikel.ArtGewicht;
                artikel.VersandGewicht = (float)tArtikel.Gewicht;
            }
        }

        /// <summary>
        /// Writes the Wawi positions for one ordered article. It prefers the first variant's Wawi
        /// row and fills in a missing tax rate and EAN. Then a top-level article without config
        /// groups gets one position plus variant properties. A top-level article with config groups
        /// is booked as a config article, but only for a VakoArtikel. A child article gets one
        /// plain position, and an article unknown to the Wawi becomes a position without article
        /// link.
        /// </summary>
        private void ProcessArtikel(DatabaseConnector wawi, UShop shop, Artikel artikel, TBestellung tBestellung, Land lieferland, ref int pos)
        {
            TArtikel2.LoadMapping(wawi, artikel);
            TArtikel2 tArtikel = null;
            if (artikel.VakoArtikel != null && artikel.VakoArtikel.Count > 0)
            {
                try
                {
                    tArtikel = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, artikel.VakoArtikel[0].WawiId).ExecuteFirst();

                }
                catch (Exception e)
                {
                    Log.Verbose(e);
                }
            }


            if (tArtikel == null)
            {
                tArtikel = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, artikel.WawiId).ExecuteFirst();
            }

            if (tArtikel != null)
            {
                // Tax comes from the article data for the delivery country only when the
                // marketplace sent none.
                if (artikel.MwSt == Steuer.Undefined)
                {
                    artikel.MwSt = TArtikel2.GetSteuer(wawi, shop, lieferland, artikel);
                }
                // A missing EAN is taken from the Wawi barcode; a failure there only logs.
                if (!artikel.Ean.HasContent(true))
                {
                    ExceptionUtils.DoCatched(() => artikel.Ean = tArtikel.Barcode, false, Log.LogLevel.Warning);
                }
                // VaterArtikel 0 marks a top-level row. Only such rows can have config groups.
                if (tArtikel.VaterArtikel == 0)
                {
                    // Without a config group the article is booked as one position. A variant then
                    // gets its properties attached to that position.
                    if(wawi.Select<TArtikelkonfiggruppe>().Where(TArtikelkonfiggruppe.Columns.Artikel, tArtikel.Id).ExecuteFirst() == null)
                    {
                        artikel.ArtikelType = 1;
                        var tBestellPos = CreateBestellPos(wawi, artikel, tArtikel, tBestellung, ref pos);

                        // VakoArtikel ?
                        var tVakoArtikel = artikel as VakoArtikel;
                        if (tVakoArtikel != null)
                            AddBestellEigenschaften(wawi, tVakoArtikel, tBestellPos.Id);
                    }
                    else
                    {
                        // With a config group only a VakoArtikel is booked, as a parent position
                        // plus child positions. A plain Artikel adds no position here.
                        var tVakoArtikel = artikel as VakoArtikel;
                        if (tVakoArtikel != null)
                        {
                            artikel.ArtikelType = 1;
                            AddKonfigArtikel(wawi, tArtikel, tVakoArtikel, tBestellung.Id, ref pos);
                        }
                    }
                    
                }
                else
                {
                        // A child row found directly is booked as one plain position. Its
                        // properties are not written.
                        artikel.ArtikelType = 1;
                        CreateBestellPos(wawi, artikel, tArtikel, tBestellung, ref pos);
                }
            }
            else
            {
                if (artikel.MwSt == Steuer.Undefined)
                {
                    artikel.MwSt = TArtikel2.GetSteuer(wawi, shop, lieferland, artikel);
                }
                // A new unsaved TArtikel2 with id 0 carries the article number, so the position
                // has no article link, and CreateBestellPos skips saving and the bill of
                // materials. Type 1 becomes 0.
                tArtikel = new TArtikel2 { ArtNr = artikel.ArtikelNummer };
                tArtikel.Id = 0;
                if(artikel.ArtikelType == 1)
                    artikel.ArtikelType = 0;
                CreateBestellPos(wawi, artikel, tArtikel, tBestellung, ref pos);
            }
        }

        /// <summary>
        /// Inserts one position and returns it with its id. Sort takes the current pos and
        /// increases it. For a real article the row's modified time is set and saved. The tax rate
        /// used is the article's Steuer, else the Wawi row's rate, else 19. Stock is reserved for
        /// the position, and for an article with a bill of materials each component row is copied
        /// to the position.
        /// </summary>
        private TBestellpos CreateBestellPos(DatabaseConnector wawi, Artikel artikel, TArtikel2 tArtikel, TBestellung tBestellung, ref int pos)
        {
            var posTemplate = new TBestellpos
            {
                Artikel_kArtikel = tArtikel != null ? tArtikel.Id : 0,
                Bestellung_kBestellung = tBestellung.Id,
                VKPreis = (float)artikel.Preis,
                Anzahl = artikel.Menge,
                Rabatt = (float)artikel.Rabatt,
                String = artikel.Name,
                ArtNr = tArtikel.ArtNr,
                Type = artikel.ArtikelType,
                Hinweis = artikel.Hinweis,
                HatUpload = 0,
                Unique = null,
                Konfigitem = 0,
                Dropshipping = 0,
                EKNetto = 0,
                OrderItemId = null,
                ItemID = null,
                TransactionID = null,
                AmazonBestellungPos = 0,
                Sort = pos++ 
            };

            float? steuer = null;
            // Saving the article with a new Mod time marks it as changed in the Wawi whenever it
            // is ordered.
            if(tArtikel != null && tArtikel.Id > 0) {
                tArtikel.Mod = DateTime.Now;
                wawi.Save(tArtikel);
                steuer = tArtikel.MwSt;
            }

            // An undefined Steuer falls back to the Wawi rate, and with no saved Wawi row to 19.
            posTemplate.MwSt = artikel.MwSt == Steuer.Undefined ? steuer ?? 19 : (float)artikel.MwSt.Satz;
            // The net price is derived from the gross price and the chosen rate through CalcNetto.
            posTemplate.VKNetto = (float)JtlConnector.CalcNetto(artikel.Preis, (decimal)posTemplate.MwSt);


            // Bestellposition einlesen
            wawi.Insert(posTemplate);

            // A failed reservation only logs, and the position stays in place.
            ExceptionUtils.DoCatched(() => TReserviert.AddReserviert(wawi, artikel, posTemplate), false, Log.LogLevel.Warning);

            // All rows with the article's bill id are copied. A failed component insert is only
            // logged.
            if (tArtikel != null && tArtikel.Id > 0 && tArtikel.Stueckliste > 0)
            {
                Log.Verbose($"{tArtikel.Id} is a Stückliste. Id: {tArtikel.Stueckliste}");
                var listSets = wawi.Select<TStueckliste>().Where(TStueckliste.Columns.ID, tArtikel.Stueckliste).Execute();
                if (listSets != null)
                {
                    foreach (var stueckliste in listSets)
                    {
                        var bestellStueckliste = new TBestellStueckliste
                        {
                            BestellPos = (int) posTemplate.Id,
                            Stueckliste = (int) stueckliste.Id,
                            Artikel = stueckliste.Artikel,
                            Anzahl = (float)stueckliste.Anzahl
                        };
                        Log.Verbose($"Insert BestellStückliste with BestellPos: {bestellStueckliste.BestellPos}, Stückliste: {bestellStueckliste.Stueckliste}, Artikel: {bestellStueckliste.Artikel}, Anzahl {bestellStueckliste.Anzahl}" );
                        try
                        {
                            wawi.Insert(bestellStueckliste);
                        }
                        catch (Exception e)
                        {
                            Log.Warning(e);
                        }
                    }
                }
            }

            Log.Info("Created Bestellpos " + artikel.Name + "(" + artikel.Menge + ")");

            return posTemplate;
        }

        /// <summary>
        /// Writes one property row per variant property. Names come from the Wawi property and
        /// value rows when found, otherwise from the variant's own names, and the value's surcharge
        /// is stored as net price. Every property must have a Wert.
        /// </summary>
        private void AddBestellEigenschaften(DatabaseConnector wawi, VakoArtikel vako, long bestellposId)
        {
            foreach (var eigenschaft in vako.Eigenschaften)
            {
                var tEigenschaft = wawi.Select<TEigenschaft>().Where(TEigenschaft.Columns.ID, eigenschaft.WawiId).ExecuteFirst();
                var tEigenschaftswert = wawi.Select<TEigenschaftwert>().Where(TEigenschaftwert.Columns.ID, eigenschaft.Wert.WawiId).ExecuteFirst();
                var bestelleigenschaft = new TBestelleigenschaft
                {
                    Eigenschaft = eigenschaft.WawiId,
                    EigenschaftWert = eigenschaft.Wert.WawiId,
                    Name = tEigenschaft != null ? tEigenschaft.Name : eigenschaft.Name,
                    Wert = tEigenschaftswert != null ? tEigenschaftswert.Name : eigenschaft.Wert.Wert,
                    BestellPos = bestellposId,
                    Artikel = vako.WawiId,
                    NettoPreis = (float)eigenschaft.Wert.Aufpreis
                };
                // Each row is inserted at once and is not recorded for rollback. RollUp removes it
                // through the position.
                wawi.Insert(bestelleigenschaft);
            }
        }

        /// <summary>
        /// Books a config article as a parent position plus one child position per property, all
        /// sharing a fresh Unique code that ties them together. The parent is priced at its Wawi
        /// gross price, and the rest of the marketplace price is spread over the children so the
        /// total matches. Example: price 100 and parent 40 leave 60; a first child at 25 leaves 35,
        /// which the last child takes as its price.
        /// </summary>
        private void AddKonfigArtikel(DatabaseConnector wawi, TArtikel2 vaterArtikel, VakoArtikel vakoArtikel, long bestellId, ref int pos)
        {
            // A new code is drawn for each config article, so the child positions of two such
            // articles in one order are kept apart.
            var unique = CreateUnique(wawi);
            // Vater Bestellpos
            var vaterPos = new TBestellpos
            {
                Artikel_kArtikel = vaterArtikel.Id,
                Bestellung_kBestellung = bestellId,
                VKPreis = (float)vaterArtikel.VKBrutto,
                MwSt = (float)vaterArtikel.MwSt,
                Anzahl = vakoArtikel.Menge,
                Rabatt = 0,
                String = vakoArtikel.Name,
                VKNetto = (float)vaterArtikel.VKNetto,
                ArtNr = vaterArtikel.ArtNr,
                Type = 1,
                Hinweis = vakoArtikel.Hinweis,
                HatUpload = 0,
                Unique = unique,
                Konfigitem = 0,
                Dropshipping = 0,
                EKNetto = 0,
                OrderItemId = null,
                ItemID = null,
                TransactionID = null,
                AmazonBestellungPos = 0,
                Sort = pos++
            };
            // The parent's tax and net price come straight from the Wawi row, not from the
            // marketplace price.
            wawi.Insert(vaterPos);

            // Alle KindPos
            var diff = vakoArtikel.Preis - (decimal)vaterArtikel.VKBrutto;
            for(int i=0; i+1 < vakoArtikel.Eigenschaften.Count; i++)
            {
                CreateKindBestellPos(wawi, vakoArtikel, bestellId, ref pos, i, unique, false, ref diff);
            }
            // Every property but the last has already been handled with last false; the last one
            // takes the remainder. With no properties, only the parent is written.
            if (vakoArtikel.Eigenschaften.Count > 0)
            {
                CreateKindBestellPos(wawi, vakoArtikel, bestellId, ref pos, vakoArtikel.Eigenschaften.Count-1, unique, true, ref diff);
            }
        }

        /// <summary>
        /// Finds the config item for the property value, then that item's article. If either is
        /// missing, no position is written and sum is unchanged. A child that is not last uses its
        /// article's gross price and subtracts it from sum. The last child takes sum as its gross
        /// price and gets a net price derived from it.
        /// </summary>
        private static void CreateKindBestellPos(DatabaseConnector wawi, VakoArtikel vakoArtikel, long bestellId, ref int pos, int i, string unique, bool last, ref decimal sum)
        {
            var eigenschaft = vakoArtikel.Eigenschaften[i];

            // The property value's Wawi id is used as the config item id.
            var tKonfigitem = wawi.Select<TKonfigitem>().Where(TKonfigitem.Columns.ID, eigenschaft.Wert.WawiId).ExecuteFirst();
            if (tKonfigitem != null)
            {
                var tKonfigArtikel = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, tKonfigitem.Artikel).ExecuteFirst();
                if (tKonfigArtikel != null)
                {
                    var kindPos = new TBestellpos
                    {
                        Artikel_kArtikel = tKonfigArtikel.Id,
                        Bestellung_kBestellung = bestellId,
                        VKPreis = (float)tKonfigArtikel.VKBrutto,
                        MwSt = (float)tKonfigArtikel.MwSt,
                        Anzahl = vakoArtikel.Menge,
                        Rabatt = 0,
                        String = vakoArtikel.Name,
                        VKNetto = (float)tKonfigArtikel.VKNetto,
                        ArtNr = tKonfigArtikel.ArtNr,
                        Type = 1,
                        Hinweis = vakoArtikel.Hinweis,
                        HatUpload = 0,
                        Unique = unique,
                        Konfigitem = tKonfigitem.Id,
                        Dropshipping = 0,
                        EKNetto = (float)tKonfigArtikel.EKNetto,
                        OrderItemId = null,
                        ItemID = null,
                        TransactionID = null,
                        AmazonBestellungPos = 0,
                        Sort = pos++,
                    };
                    // If the last child's config item is not found, the remainder is not booked
                    // anywhere.
                    if(last)
                    {
                        kindPos.VKNetto = (float)JtlConnector.CalcNetto(sum, (decimal)tKonfigArtikel.MwSt);
                        kindPos.VKPreis = (float)sum;
                    }
                    else
                    {
                        // The float price is converted back to decimal, so the remainder follows
                        // the float value that was stored.
                        sum -= (decimal)kindPos.VKPreis;
                    }
                    wawi.Insert(kindPos);
                }
            }
        }

        /// <summary>
        /// Draws random 10-letter codes until one is not used by any position, then returns it.
        /// </summary>
        private string CreateUnique(DatabaseConnector wawi)
        {
            string unique = ShuffleUnique(10);
            while (wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Unique, unique).ExecuteFirst() != null)
            {
                unique = ShuffleUnique(10);
            }
            return unique;
        }

        private static string ShuffleUnique(int count)
        {
            Random random = new Random();
            // letters is 25, the distance from A to Z, so Next(26) gives 0 to 25 and each
            // character lies between A and Z. Ten characters give 26^10 possible codes.
            const int letters = (int)'Z' - (int)'A';
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                builder.Append((char)((int)'A' + random.Next(letters + 1)));
            }

            return builder.ToString();
        }


        /// <summary>
        /// Turns the currency enum into the ISO code written on the order and on the summary row.
        /// </summary>
        private static string MapWaehrung(Waehrung waehrung)
        {
            return WaehrungsUtil.ToIso(waehrung);
        }

        /// <summary>
        /// Lists orders that unicorn reports as paid and whose Wawi order has a paid date. Orders
        /// dated more than three months back are skipped, while an order without a date is still
        /// checked. Each result carries only the marketplace order id.
        /// </summary>
        public override List<BestellungsInfo> GetBezahlt(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            var rtn = new List<BestellungsInfo>();

            foreach (var uBestellung in UBestellung.GetBezahlt(unicorn, Shop))
            {
                if (uBestellung.OrderDate != null && uBestellung.OrderDate < DateTime.Now.AddMonths(-3))
                {
                    continue;
                }
                var bestInfo = new BestellungsInfo(new Bestellung { ShopId = uBestellung.MarketplaceOrderId });
                var order = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, uBestellung.WawiOrderId).ExecuteFirst();
                // A missing Wawi order, or one without a paid date, is left out.
                if (order != null && order.Bezahlt != null)
                {
                    rtn.Add(bestInfo);
                }
            }

            return rtn;
        }

        public override List<BestellVersandInfo> GetLogistikerVersand(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            // Hands the query to TVersand for shipments of this shop that have no tracking id.
            return TVersand.GetNonTrackingIdBestellVersandInfos(wawi, unicorn, Shop);
        }

        /// <summary>
        /// Lists orders with at least one parcel that unicorn has not recorded yet. For each order
        /// from the last three months it gathers the order and its split orders, collects delivery
        /// notes with their positions and unsent parcels, and adds the order once when any delivery
        /// note has such a parcel.
        /// </summary>
        public override List<BestellVersandInfo> GetVersand(DatabaseConnector wawi, DatabaseConnector unicorn, bool getOnlyWithParcel, bool getOnlyWaitingTracking = false)
        {
            var rtn = new List<BestellVersandInfo>();
            var uBestellungen = UBestellung.GetVersand(unicorn, Shop);
            Log.ReleaseVerbose($"Got {uBestellungen.Count} not send orders for {Shop}");
            foreach (var uBestellung in uBestellungen)
            {
                if (uBestellung.OrderDate != null && uBestellung.OrderDate < DateTime.Now.AddMonths(-3))
                {
                    continue;
                }

                // The unicorn record supplies the order with its WawiId, which starts the split
                // chain.
                var bestellung = uBestellung.ToBestellung(unicorn);
                var bestInfo = new BestellVersandInfo(bestellung);
                var splitBestellungen = GetSplitBestellungen(wawi, bestInfo.Bestellung.WawiId);
                //per order, you can have multiple shippings
                AddLieferscheinVersandInfos(wawi, unicorn, splitBestellungen, bestellung, bestInfo);

                var sendable = false;
                // The order is added at most once, at the first delivery note that has unsent
                // parcels. Complete is set on it whether or not any parcel is unsent.
                if (bestInfo.LieferscheinVersandInfos != null)
                {
                    Log.ReleaseVerbose($"{bestellung} Got {bestInfo.LieferscheinVersandInfos.Count} delivery notes");
                    foreach (var scheinVersandInfo in bestInfo.LieferscheinVersandInfos)
                    {
                        if (scheinVersandInfo.VersandInfos != null && scheinVersandInfo.VersandInfos.Count > 0)
                        {
                            rtn.Add(bestInfo);
                            sendable = true;
                            break;
                        }
                    }
                }
                if (!sendable)
                {
                    Log.ReleaseVerbose($"{bestellung} has no parcels");
                }
            }
            return rtn;
        }

        /// <summary>
        /// Fills bestellVersandInfo from every order in the split chain: each delivery note with
        /// its delivered articles and with the parcels unicorn has not sent yet, then the Complete
        /// flag. A split order without a delivery address row is skipped for delivery notes but
        /// still counts for completeness.
        /// </summary>
        private void AddLieferscheinVersandInfos(DatabaseConnector wawi, DatabaseConnector unicorn, List<TBestellung> tBestellungen, Bestellung bestellung, BestellVersandInfo bestellVersandInfo)
        {
            foreach (var tBestellung in tBestellungen)
            {
                // The delivery address supplies the postal code given to each parcel's
                // VersandInfo.
                var tLieferadresse = wawi.Select<TLieferadresse>().Where(TLieferadresse.Columns.ID, tBestellung.LieferAdresse).ExecuteFirst();
                if (tLieferadresse != null)
                {
                    // Lieferscheine holen
                    var tLieferscheine = wawi.Select<TLieferschein>().Where(TLieferschein.Columns.Bestellung, tBestellung.Id).Execute();
                    // Every delivery note is added, even one without unsent parcels. GetVersand
                    // then checks which ones have parcels.
                    foreach (var tLieferschein in tLieferscheine)
                    {
                        var lieferscheinVersandInfo = tLieferschein.ToLieferscheinVersandInfo();

                        // Alle Artikel im Lieferschein einlesen
                        var tLieferscheinPositionen = wawi.Select<TLieferscheinPos>().Where(TLieferscheinPos.Columns.Lieferschein, tLieferschein.Id).Execute();
                        Log.ReleaseVerbose($"{bestellung} {lieferscheinVersandInfo} Got {tLieferscheinPositionen.Count} delivery pos");

                        foreach (var tLieferscheinPosition in tLieferscheinPositionen)
                        {
                            var tBestellpos = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.ID, tLieferscheinPosition.BestellPos).ExecuteFirst();
                            if (tBestellpos != null)
                            {
                                var tArtikel = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, tBestellpos.Artikel_kArtikel).ExecuteFirst();
                                if (tArtikel != null)
                                {
                                    var xArtikel = tArtikel.CreateMinimumArtikel(wawi, unicorn, Shop, new List<Sprache>(), new List<Features>(), 1);
                                    // Delivered articles are built in minimal form with no
                                    // languages or features, carry the delivered quantity, and
                                    // include only positions that have a Wawi article.
                                    xArtikel.Menge = (long)tLieferscheinPosition.Anzahl;
                                    lieferscheinVersandInfo.Artikel.Add(xArtikel);
                                }
                            }
                        }

                        Log.ReleaseVerbose($"{bestellung} {lieferscheinVersandInfo} Got {lieferscheinVersandInfo.Artikel.Count} found artikel");

                        // tVersand holen
                        var tVersands = wawi.Select<TVersand>().Where(TVersand.Columns.Lieferschein, tLieferschein.Id).Execute();
                        Log.ReleaseVerbose($"{bestellung} {lieferscheinVersandInfo} Got {tVersands.Count} parcels");
                        foreach (var tVersand in tVersands)
                        {
                            var versandInfo = tVersand.ToVersandInfo(wawi, tLieferadresse.PLZ, tBestellung.Id, Shop);

                            // A parcel already recorded in unicorn is left out, so each parcel is
                            // reported once.
                            if (!UVersand.Contains(unicorn, Shop, bestellung, versandInfo))
                            {
                                lieferscheinVersandInfo.VersandInfos.Add(versandInfo);
                                Log.ReleaseVerbose($"{bestellung} {lieferscheinVersandInfo} {versandInfo} unsent");
                            }
                            else
                            {
                                Log.ReleaseVerbose($"{bestellung} {lieferscheinVersandInfo} {versandInfo} sent");
                            }
                        }

                        bestellVersandInfo.LieferscheinVersandInfos.Add(lieferscheinVersandInfo);
                    }
                }
            }
            // Complete starts true and becomes false at the first type 1 position whose ordered
            // quantity is larger than the total on all delivery notes of its own order, for
            // example 3 ordered and 2 delivered.
            bestellVersandInfo.Complete = true;
            foreach(var tBestellung  in tBestellungen)
            {
                //bei Geschenkbutton o.ä. handelt es sich hier um Typ 2, was so wohl nicht zulässig ist, daher Typ 1 Bestellpositionen prüfen
                var positions = wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, tBestellung.Id).Where(TBestellpos.Columns.Type, "!=", 2).Execute();
                Log.ReleaseVerbose($"{bestellung} Bestellposn #{positions.Count} [{positions.Map(pos => pos.Id).Implode(", ")}]");
                foreach (var position in positions)
                {
                    // Free positions (type 0) and coupons (type 4) pass the type filter above but
                    // never make an order incomplete.
                    if (position.Type == 1)
                    {
                        var deliveryCount = wawi.AggregateFunction<TLieferscheinPos>().Sum(TLieferscheinPos.Columns.Anzahl).Where(TLieferscheinPos.Columns.BestellPos, "=", position.Id, $" AND kLieferschein IN (SELECT kLieferschein FROM tLieferschein WHERE kBestellung = {position.Bestellung_kBestellung})").ExecuteInt64();
                        // The subquery limits the sum to delivery notes of the position's own
                        // order. The list read here is used only for logging.
                        var deliveryList = wawi.Select<TLieferscheinPos>().Where(TLieferscheinPos.Columns.BestellPos, "=", position.Id, $" AND kLieferschein IN (SELECT kLieferschein FROM tLieferschein WHERE kBestellung = {position.Bestellung_kBestellung})").Execute();
                        Log.ReleaseVerbose($"{bestellung} Bestellpos {position.Artikel_kArtikel} Lieferscheine #{deliveryCount}");
                        Log.ReleaseVerbose($"{bestellung} Bestellpos {position.Artikel_kArtikel} Lieferscheine [{deliveryList.Map(pos => pos.BestellPos).Implode(", ")}]");
                        // break leaves only this order's position loop. The next split order is
                        // still checked, but Complete cannot become true again.
                        if(position.Anzahl > deliveryCount)
                        {
                            bestellVersandInfo.Complete = false;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the SplitBestellung link from the given order and collects each order until a
        /// link points to no row. The starting order comes first, and an id with no order gives an
        /// empty list.
        /// </summary>
        private static List<TBestellung> GetSplitBestellungen(DatabaseConnector wawi, long parentId)
        {
            var rtn = new List<TBestellung>();
            var tParentBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, parentId).ExecuteFirst();
            for (var tSplitBestellung = tParentBestellung; tSplitBestellung != null; tSplitBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, tSplitBestellung.SplitBestellung).ExecuteFirst())
            {
                rtn.Add(tSplitBestellung);
            }
            return rtn;
        }

        /// <summary>
        /// Reports cancellations made in the Wawi: orders of this platform marked Storno and
        /// created within the last days days whose unicorn record is not cancelled yet. Each one
        /// carries its articles, with marketplace ids where known, and the ordered quantities.
        /// Positions without a Wawi article, such as shipping or coupons with id 0, are skipped.
        /// </summary>
        public override List<Storno> GetStorno(DatabaseConnector wawi, DatabaseConnector unicorn, int days)
        {
            var rtn = new List<Storno>();

            var tBestellungen = wawi
                .Select<TBestellung>()
                .Where(TBestellung.Columns.Storno, 1)
                .Where(TBestellung.Columns.Platform, JtlConnector.PlatformDraderel)
                .Where(TBestellung.Columns.Erstellt, ">=", DateTime.Now.AddDays(-days))
                .Execute();
            foreach (var tBestellung in tBestellungen)
            {
                // The unicorn record is found by Wawi id. Orders that unicorn does not track, or
                // has already marked cancelled, are left out.
                var uBestellung = UBestellung.GetByWawiId(unicorn, Shop, new Bestellung { WawiId = tBestellung.Id });
                if (uBestellung != null && !uBestellung.Canceled)
                {
                    var bestellung = new Bestellung { ShopId = uBestellung.MarketplaceOrderId };

                    foreach (var tBestellpos in wawi.Select<TBestellpos>().Where(TBestellpos.Columns.Bestellung_kBestellung, tBestellung.Id).Execute())
                    {
                        var tArtikel = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, tBestellpos.Artikel_kArtikel).ExecuteFirst();
                        if (tArtikel == null) continue;
                        var artikel = tArtikel.CreateArtikel(wawi, unicorn, Shop, new List<Sprache>(), new List<Features>());
                        if (artikel == null) continue;
                        // The marketplace article id is filled in only when unicorn maps the
                        // article. Otherwise the article is still added without it.
                        var uArtikel = UArtikel.GetFromWawiId(unicorn, Shop, artikel);
                        if (uArtikel != null)
                            artikel.ShopId = uArtikel.ShopArtId;
                        artikel.Menge = (long)tBestellpos.Anzahl;
                        bestellung.Artikel.Add(artikel);
                    }

                    rtn.Add(new Storno(bestellung));
                }
            }

            return rtn;
        }

        /// <summary>
        /// Applies a marketplace cancellation once. Only when unicorn has the order as not
        /// cancelled and the new status is Storniert is the Wawi order marked, unicorn marked
        /// cancelled and the cancellation statistic sent. Errors are logged and the call returns
        /// normally.
        /// </summary>
        public override void SetStorno(DatabaseConnector wawi, DatabaseConnector unicorn, Storno storno, string licence, ShopSettings shopSettings, string licenceMail)
        {
            var uBestellung = UBestellung.GetByShopId(unicorn, Shop, storno.Bestellung);
            if (uBestellung != null)
            {
                var cancel = uBestellung.Canceled;
                var newCancel = storno.Bestellung.BestellStatus == Status.Storniert;
                if (!cancel && newCancel)
                {
                    try
                    {
                        var tBestellung = wawi.Select<TBestellung>().Where(TBestellung.Columns.ID, uBestellung.WawiOrderId)
                          .ExecuteFirst();
                        if (tBestellung != null)
                        {
                            // A missing Wawi order skips this write, but unicorn is still marked
                            // cancelled.
                            tBestellung.Storno = 1;
                            wawi.Save(tBestellung);
                        }

                        var bestellung = uBestellung.ToBestellung(unicorn);
                        // Once this flag is set, later calls for the same order do nothing, and
                        // CheckFlags takes its cancelled branch.
                        UBestellung.SetCanceled(unicorn, Shop, bestellung, true);

                        if (Statistic.SendCancelled(bestellung, licence))
                        {
                            UBestellung.SetStatistic(unicorn, Shop, bestellung, true);
                        }
                    }
                    catch(Exception e)
                    {
                        Log.Warning(e);
                    }
                }
            }
        }
    }
}
