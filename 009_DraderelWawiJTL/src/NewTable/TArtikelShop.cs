/*
 * Reads and writes tArtikelShop rows, each linking an article (kArtikel) to a shop (kShop) along
 * with flag columns. Static helpers list an article's shops and split a shop's rows with Inet =
 * "Y" into quick and full work lists by nAktion. They also pass processed ids in chunks to
 * Procedures.Wawi.FinishArtikel, and add, copy, remove or reschedule links, with removals also
 * calling the matching TQueue delete methods. GetQuick and GetFull read at most MaximumSelectSize
 * rows per call. Rows written by AddArtikelToShop or the ReShedule methods carry Aktion 1, which
 * is outside QuickActions, so they fall to GetFull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Logging;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Wawi.JTL.Procedures;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TArtikelShop : WawiTable
    {
        /// <summary>
        /// Number of ids SetFinish hands to one FinishArtikel call.
        /// </summary>
        public const int Chunksize = 50;

        /// <summary>
        /// nAktion values that GetQuick selects and GetFull excludes, so one row never appears in
        /// both lists.
        /// </summary>
        private static readonly int[] QuickActions = {2, 4, 6};

        /// <summary>
        /// Row cap for each GetQuick and GetFull query; rows beyond it wait for a later call.
        /// </summary>
        private const int MaximumSelectSize = 500;

        public TArtikelShop() : base(typeof (Columns))
        {
        }

        /// <summary>
        /// Member order gives the column index that RegisterColumns maps to a database column name
        /// and that the properties read and write.
        /// </summary>
        public enum Columns
        {
            Artikel,
            Shop,
            Inet,
            DelInet,
            Aktion,
            InBearbeitung
        }


        public override string TableName => "tArtikelShop";

        /// <summary>
        /// Returns false, as the table is keyed by the article and shop pair rather than by its own
        /// id.
        /// </summary>
        public override bool HasId => false;


        public int Artikel
        {
            get { return GetInt32((int) Columns.Artikel); }
            set { this[(int) Columns.Artikel] = value; }
        }

        public int Shop
        {
            get { return GetInt32((int) Columns.Shop); }
            set { this[(int) Columns.Shop] = value; }
        }

        public string Inet
        {
            get { return (string) this[(int) Columns.Inet]; }
            set { this[(int) Columns.Inet] = value; }
        }

        public string DelInet
        {
            get { return (string) this[(int) Columns.DelInet]; }
            set { this[(int) Columns.DelInet] = value; }
        }

        public int Aktion
        {
            get { return GetInt32((int) Columns.Aktion); }
            set { this[(int) Columns.Aktion] = value; }
        }

        public bool InBearbeitung
        {
            get { return (bool) this[(int) Columns.InBearbeitung]; }
            set { this[(int) Columns.InBearbeitung] = value; }
        }


        protected override sealed void RegisterColumns()
        {
            RegisterColumn((int) Columns.Artikel, "kArtikel");
            RegisterColumn((int) Columns.Shop, "kShop");
            RegisterColumn((int) Columns.Inet, "cInet");
            RegisterColumn((int) Columns.DelInet, "cDelInet");
            RegisterColumn((int) Columns.Aktion, "nAktion");
            RegisterColumn((int) Columns.InBearbeitung, "nInBearbeitung");
        }

        /// <summary>
        /// Returns one WawiShop per row for the article whose cDelInet is 'N', a single space or
        /// empty; the three raw fragments together open and close one parenthesised OR group after
        /// the article filter.
        /// </summary>
        public static List<WawiShop> GetShops(DatabaseConnector wawi, Artikel artikel)
        {
            var shops = new List<WawiShop>();
            var selAction = wawi.Select<TArtikelShop>()
                .Where(Columns.Artikel, artikel.WawiId)
                .WhereRaw("AND (", Columns.DelInet, " = 'N'")
                .WhereRaw("OR", Columns.DelInet, " = ' '")
                .WhereRaw("OR", Columns.DelInet, " = '')");
            var tShopArtikelList = selAction.Execute();
            shops.AddRange(tShopArtikelList.Select(tx => new WawiShop(tx.Shop)));

            // If nothing is found for a negative id, the search is repeated with its positive
            // value; for example -17 with no rows then queries 17.
            if (shops.Count == 0 & artikel.WawiId < 0)
            {
                var selAction2 = wawi.Select<TArtikelShop>()
                    .Where(Columns.Artikel, artikel.WawiId*-1)
                    .WhereRaw("AND (", Columns.DelInet, " = 'N'")
                    .WhereRaw("OR", Columns.DelInet, " = ' '")
                    .WhereRaw("OR", Columns.DelInet, " = '')");
                var tShopArtikelList2 = selAction2.Execute();
                shops.AddRange(tShopArtikelList2.Select(tx => new WawiShop(tx.Shop)));
            }
            return shops;
        }

        /// <summary>
        /// Builds the quick list for a shop, marking each article QuickPrio when its stock is at
        /// most Artikel.QuickPrioLimit and Quick otherwise. A negative shop id returns an empty
        /// dictionary, and an exception outside the per-row steps is logged and returns whatever
        /// was collected so far.
        /// </summary>
        public static Dictionary<Artikel, ActionValue> GetQuick(DatabaseConnector wawi, WawiShop wawiShop)
        {
            var result = new Dictionary<Artikel, ActionValue>();
            try
            {
                if (wawiShop.WawiId >= 0)
                {
                    {
                        var selAction = wawi.Select<TArtikelShop>()
                            .Top(MaximumSelectSize)
                            .Where(Columns.Shop, wawiShop.WawiId)
                            .Where(Columns.Inet, "Y")
                            .WhereOr(Columns.Aktion, QuickActions);
                        var tShopArtikelList = selAction.Execute();
                        if (tShopArtikelList != null)
                        {
                            foreach (var tShopArtikel in tShopArtikelList)
                            {
                                var artikel = new Artikel {WawiId = tShopArtikel.Artikel};
                                // A TArtikel row is found only when its VaterArtikel is above 0,
                                // and that value becomes the article's Parent.
                                TArtikel parent = null;
                                ExceptionUtils.DoCatched(() =>
                                {
                                    parent = wawi.Select<TArtikel>()
                                        .Where(TArtikel.Columns.ID, artikel.WawiId)
                                        .Where(TArtikel.Columns.VaterArtikel, ">", 0)
                                        .ExecuteFirst();
                                });
                                if (parent != null)
                                {
                                    artikel.Parent = new Artikel {WawiId = parent.VaterArtikel};
                                }
                                // This value is kept when the stock lookup does not assign one,
                                // and as it stays above a limit of less than 99 the article then
                                // counts as Quick.
                                decimal bestand = 99;

                                ExceptionUtils.DoCatched(() =>
                                {
                                    bestand = VLagerbestandEx.GetLagerbestand(wawi, artikel);
                                });
                                ExceptionUtils.DoCatched(
                                    () =>
                                    {
                                        // Dictionary.Add throws when the key is already present,
                                        // and that throw occurs inside DoCatched.
                                        result.Add(artikel, bestand <= Draderel.Interface.Artikel.QuickPrioLimit ? ActionValue.QuickPrio : ActionValue.Quick);
                                    });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
            return result;
        }

        /// <summary>
        /// Counts every row for the shop regardless of flags; a negative shop id skips the query
        /// and returns 1000.
        /// </summary>
        public static long GetArtikelCount(DatabaseConnector wawi, WawiShop wawiShop)
        {
            var id = (long)1000;
            if (wawiShop.WawiId >= 0)
            {
                id = wawi.AggregateFunction<TArtikelShop>(0L).Count()
                    .Where(Columns.Shop, wawiShop.WawiId).ExecuteInt64();
            }
            return id;
        }

        /// <summary>
        /// Builds the full list: rows for the shop with Inet = "Y" whose nAktion is none of
        /// QuickActions, each marked ActionValue.Full and given a Parent when its TArtikel has
        /// VaterArtikel above 0. A negative shop id returns an empty dictionary, and an exception
        /// is logged and returns the entries collected so far.
        /// </summary>
        public static Dictionary<Artikel, ActionValue> GetFull(DatabaseConnector wawi, WawiShop wawiShop)
        {
            var result = new Dictionary<Artikel, ActionValue>();
            if (wawiShop.WawiId >= 0)
            {
                try
                {
                    {
                        {
                            var selAction = wawi.Select<TArtikelShop>()
                                .Where(Columns.Shop, wawiShop.WawiId)
                                .Where(Columns.Inet, "Y");
                            // One "!=" condition per quick value, so with 2, 4 and 6 a row with
                            // Aktion 1 passes and one with 4 does not.
                            foreach (var quickAction in QuickActions)
                            {
                                selAction.Where(Columns.Aktion, "!=", quickAction);
                            }
                            selAction.Top(MaximumSelectSize);
                            var tShopArtikelList = selAction.Execute();
                            if (tShopArtikelList != null)
                            {
                                foreach (var tShopArtikel in tShopArtikelList)
                                {
                                    {
                                        TArtikel parent = null;
                                        ExceptionUtils.DoCatched(() =>
                                        {
                                            parent = wawi.Select<TArtikel>()
                                                .Where(TArtikel.Columns.ID, tShopArtikel.Artikel)
                                                .Where(TArtikel.Columns.VaterArtikel, ">", 0)
                                                .ExecuteFirst();
                                        });
                                        if (parent != null)
                                        {
                                            ExceptionUtils.DoCatched(
                                                () =>
                                                {
                                                    result.Add(new Artikel {WawiId = tShopArtikel.Artikel, Parent = new Artikel {WawiId = parent.VaterArtikel}}, ActionValue.Full);
                                                });
                                        }
                                        else
                                        {
                                            ExceptionUtils.DoCatched(
                                                () =>
                                                {
                                                    result.Add(new Artikel { WawiId = tShopArtikel.Artikel }, ActionValue.Full);
                                                });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Null or empty input returns without a call. Each chunk from idList.Split(Chunksize) is
        /// joined with ", " and passed, with the shop id, to FinishArtikel.
        /// </summary>
        public static void SetFinish(DatabaseConnector wawi, List<long> idList, WawiShop wawiShop)
        {
            if ((idList == null) || (idList.Count == 0))
            {
                return;
            }
            var first = true;
            foreach (var chunklist in idList.Split(Chunksize))
            {
                try
                {
                    var idString = chunklist.Implode(", ");
                    {
                        // Up to 10 attempts per chunk, stopping at the first one that does not
                        // throw; only the exception of the fifth attempt (i == 4) is logged.
                        for (var i = 0; i < 10; i++)
                        {
                            try
                            {
                                // The one-second pause applies before every attempt of every chunk
                                // after the first, so a later chunk that succeeds on its third
                                // attempt waits 3 seconds in total.
                                if (!first)
                                {
                                    Thread.Sleep(1000);
                                }
                                Procedures.Wawi.FinishArtikel(wawi, idString, wawiShop.WawiId);
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (i == 4)
                                {
                                    Log.Warning(ex);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
                // Set after each chunk whether it succeeded or not, so only the first chunk runs
                // without pauses.
                first = false;
            }
        }

        /// <summary>
        /// Removes every link row for the shop and then calls TQueue.DeleteAllArtikel, each in its
        /// own DoCatched call.
        /// </summary>
        public static void DeleteAllArtikel(DatabaseConnector wawi, TShop tShop)
        {
            ExceptionUtils.DoCatched(() =>
            {
                {
                    wawi.Delete<TArtikelShop>().Where(Columns.Shop, tShop.Id).Execute();
                }
            });
            ExceptionUtils.DoCatched(() => TQueue.DeleteAllArtikel(wawi, tShop));
        }

        /// <summary>
        /// Same as DeleteAllArtikel but limited to one article in the shop.
        /// </summary>
        public static void DeleteArtikel(DatabaseConnector wawi, TShop tShop, Artikel artikel)
        {
            ExceptionUtils.DoCatched(() =>
            {
                {
                    wawi.Delete<TArtikelShop>().Where(Columns.Shop, tShop.Id).Where(Columns.Artikel, artikel.WawiId).Execute();
                }
            });
            ExceptionUtils.DoCatched(() => TQueue.DeleteArtikel(wawi, tShop, artikel));
        }

        /// <summary>
        /// Deletes any existing link first, so calling it again for the same pair replaces the row
        /// rather than adding a second one. The new row has DelInet "N", so GetShops lists it, and
        /// Aktion 1, so GetFull picks it up.
        /// </summary>
        public static void AddArtikelToShop(DatabaseConnector wawi, WawiShop wawiShop, Artikel artikel)
        {
            ExceptionUtils.DoCatched(
                () => DeleteArtikel(wawi, new TShop {Id = wawiShop.WawiId}, artikel));
            // Convert.ToInt32 throws if an id does not fit in an int, and that happens outside any
            // DoCatched call.
            var tArtikelShop = new TArtikelShop
            {
                Shop = Convert.ToInt32(wawiShop.WawiId),
                Artikel = Convert.ToInt32(artikel.WawiId),
                Inet = "Y",
                DelInet = "N",
                Aktion = 1,
                InBearbeitung = false
            };
            ExceptionUtils.DoCatched(() => wawi.Insert(tArtikelShop));
        }

        public static void AddAllArtikelToShop(DatabaseConnector wawi, WawiShop wawiShop)
        {
            AddAllArtikelToShop(wawi, wawiShop, trash => { });
        }

        /// <summary>
        /// Clears the shop, then links every TArtikel with Aktiv = "Y" to it. After each article
        /// the same ActionInterface is passed to log with int1 as the total and int2 as the count
        /// so far, so 3 articles give calls with int2 = 1, 2, 3.
        /// </summary>
        public static void AddAllArtikelToShop(DatabaseConnector wawi, WawiShop wawiShop, Action<ActionInterface> log)
        {
            ExceptionUtils.DoCatched(
                () => DeleteAllArtikel(wawi, new TShop {Id = wawiShop.WawiId}));
            var tArtikelList = wawi.Select<TArtikel>().Where(TArtikel.Columns.Aktiv, "Y").Execute();
            if (tArtikelList != null)
            {
                var actionInterface = new ActionInterface {int1 = tArtikelList.Count, int2 = 0};
                foreach (var tArtikel in tArtikelList)
                {
                    AddArtikelToShop(wawi, wawiShop, new Artikel {WawiId = tArtikel.Id});
                    actionInterface.int2++;
                    log.Invoke(actionInterface);
                }
            }
        }

        public static void AddAllShopArtikelToAnotherShop(DatabaseConnector wawi, WawiShop wawiShopSource, WawiShop wawiShopTarget)
        {
            AddAllShopArtikelToAnotherShop(wawi, wawiShopSource, wawiShopTarget, trash => { });
        }

        /// <summary>
        /// Clears the target shop, then for each active article runs one GetShops query and links
        /// the article to the target if the source shop is among its shops. Progress is reported
        /// for every article checked, not only for those copied.
        /// </summary>
        public static void AddAllShopArtikelToAnotherShop(DatabaseConnector wawi, WawiShop wawiShopSource, WawiShop wawiShopTarget, Action<ActionInterface> log)
        {
            ExceptionUtils.DoCatched(
                () => DeleteAllArtikel(wawi, new TShop { Id = wawiShopTarget.WawiId }));
            var tArtikelList = wawi.Select<TArtikel>().Where(TArtikel.Columns.Aktiv, "Y").Execute();
            if (tArtikelList != null)
            {
                var actionInterface = new ActionInterface { int1 = tArtikelList.Count, int2 = 0 };
                foreach (var tArtikel in tArtikelList)
                {
                    var artikel = new Artikel { WawiId = tArtikel.Id };
                    var shops = GetShops(wawi, artikel);
                    if (shops != null)
                    {
                        if (shops.Any(s => s.WawiId == wawiShopSource.WawiId))
                        {
                            AddArtikelToShop(wawi, wawiShopTarget, artikel);
                        }
                    }
                    actionInterface.int2++;
                    log.Invoke(actionInterface);
                }
            }
        }

        /// <summary>
        /// Sets cInet to 'Y' and nAktion to '1' on every row of the shop in one UPDATE built from
        /// the registered column names, which puts those rows back into the GetFull list; a failure
        /// is logged.
        /// </summary>
        public static void ReSheduleShopAllArtikel(DatabaseConnector wawi, WawiShop wawiShop)
        {
            try
            {
                var t = new TArtikelShop();
                var cmd = string.Format("UPDATE {0} SET {1} = '{2}', {3} = '{4}' WHERE {5} = {6}", t.TableName,
                    t.GetColumnName(Columns.Inet), 'Y', t.GetColumnName(Columns.Aktion), '1',
                    t.GetColumnName(Columns.Shop), wawiShop.WawiId);
                wawi.Execute(cmd);
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// Same UPDATE as ReSheduleShopAllArtikel, narrowed to one article by an extra condition on
        /// kArtikel.
        /// </summary>
        public static void ReSheduleShopSpecificArtikel(DatabaseConnector wawi, WawiShop wawiShop, Artikel artikel)
        {
            try
            {
                var t = new TArtikelShop();
                var cmd = string.Format("UPDATE {0} SET {1} = '{2}', {3} = '{4}' WHERE {5} = {6} AND {7} = {8}",
                    t.TableName,
                    t.GetColumnName(Columns.Inet), 'Y', t.GetColumnName(Columns.Aktion), '1',
                    t.GetColumnName(Columns.Shop), wawiShop.WawiId,
                    t.GetColumnName(Columns.Artikel), artikel.WawiId);
                wawi.Execute(cmd);
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }
    }
}
