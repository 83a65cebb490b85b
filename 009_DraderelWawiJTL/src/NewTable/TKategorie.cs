/*
 * Maps the Wawi category table and builds shop-side Kategorie objects from it: category trees,
 * child and root lists, an article's categories, parent chains and counts of active subcategories.
 * Every public static entry point first compares the Wawi version with JtlConnector.MinVersion and
 * hands older databases to TKategorie2. Otherwise, rows come from the VKategorieStruktur view
 * converted with ToTKategorie when ShopSettings.UseKategorieSort is on, and from this table itself
 * when it is off. CreateKategorieFlat turns each found row into a Kategorie with names,
 * attributes, active flag and stored settings. CreateKategorie adds the parent chain and a child
 * count on top of that.
 */
using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.Table;
using Draderel.Wawi.JTL.Views;

namespace Draderel.Wawi.JTL.NewTable
{
    public sealed class TKategorie : WawiTable
    {
        public enum Columns
        {
            /// <summary>
            /// The enum value is the column index used by the indexer and GetInt32. ID maps to
            /// kKategorie and UnicornSort to nSort, as set in RegisterColumns.
            /// </summary>
            ID, OberKategorie, UnicornSort, Aktiv
        }

        /// <summary>
        /// Create WawiTable.
        /// </summary>
        public TKategorie() : base(typeof(Columns))
        {
        }

        /// <summary>
        /// Get table name.
        /// </summary>
        public override string TableName
        {
            get { return "tkategorie"; }
        }

        /// <summary>
        /// Id of the parent category. A value of 0 marks a top-level category: GetRootKategorien
        /// selects on 0, and the parent lookups only run when it is above 0.
        /// </summary>
        public int OberKategorie
        {
            get { return GetInt32((int) Columns.OberKategorie); }
            set { this[(int) Columns.OberKategorie] = value; }
        }

        public int UnicornSort
        {
            get { return GetInt32((int) Columns.UnicornSort); }
            set { this[(int) Columns.UnicornSort] = value; }
        }

        /// <summary>
        /// Raw cAktiv text. CreateKategorieFlat treats only exactly "Y" as active, and the count
        /// queries also filter on "Y".
        /// </summary>
        public string Aktiv
        {
            get { return (string) this[(int) Columns.Aktiv]; }
            set { this[(int) Columns.Aktiv] = value; }
        }

        /// <summary>
        /// Register columns.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.ID, "kKategorie");
            RegisterColumn((int) Columns.OberKategorie, "kOberKategorie");
            RegisterColumn((int) Columns.UnicornSort, "nSort");
            RegisterColumn((int) Columns.Aktiv, "cAktiv");
        }

        /// <summary>
        /// Builds a tree rooted at the given category, whose Kategorie object is used as is.
        /// AddChildren fills in its descendants.
        /// </summary>
        public static Node<Kategorie> GetChildrenTree(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop,
            Kategorie kategorie, ShopSettings shopSettings)
        {
            // Older Wawi databases go to TKategorie2 with the same arguments except the settings.
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                return TKategorie2.GetChildrenTree(wawi, unicorn, shop, kategorie);
            }
            var tree = new Node<Kategorie>(kategorie);
            tree = AddChildren(wawi, unicorn, shop, tree, shopSettings);
            return tree;
        }

        /// <summary>
        /// Works depth-first: it loads the direct children of node.Value.WawiId, appends a node for
        /// each and recurses into it. The whole subtree is attached in place, and the same node is
        /// returned. Children are flat objects without a parent or a child count. This relies on
        /// the parent links forming a tree. The version check runs again on every recursive call.
        /// </summary>
        public static Node<Kategorie> AddChildren(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop,
            Node<Kategorie> node, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                return TKategorie2.AddChildren(wawi, unicorn, shop, node);
            }
            var children = new List<TKategorie>();
            // With the sort setting on, child rows are read from VKategorieStruktur and converted.
            // Otherwise they come straight from this table. The order is whatever each query
            // returns.
            if (shopSettings.UseKategorieSort)
            {
                wawi.Select<VKategorieStruktur>()
                    .Where(VKategorieStruktur.Columns.OberKategorie, node.Value.WawiId)
                    .Execute().ForEach(vKat => children.Add(vKat.ToTKategorie()));
            }
            else
            {
                // Execute returns the list directly, replacing the empty list created above.
                children = wawi.Select<TKategorie>().Where(Columns.OberKategorie, node.Value.WawiId).Execute();
            }
            foreach (TKategorie child in children)
            {
                Node<Kategorie> childNode = new Node<Kategorie>(child.CreateKategorieFlat(wawi, unicorn, shop, shopSettings));
                node.Children.Add(childNode);
                // The return value is not needed, because childNode is already in node.Children
                // and is filled in place.
                AddChildren(wawi, unicorn, shop, childNode, shopSettings);
            }
            return node;
        }

        /// <summary>
        /// Returns the direct children of the category as flat Kategorie objects, with no parent
        /// and no child count.
        /// </summary>
        public static List<Kategorie> GetChildren(DatabaseConnector wawi, DatabaseConnector unicorn,
            UShop shop, Kategorie kategorie, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                return TKategorie2.GetChildren(wawi, unicorn, shop, kategorie);
            }
            if (shopSettings.UseKategorieSort)
            {
                var res1 = new List<TKategorie>();
                wawi.Select<VKategorieStruktur>().Where(VKategorieStruktur.Columns.OberKategorie, kategorie.WawiId).Execute().ForEach(vKat => res1.Add(vKat.ToTKategorie()));
                return res1.Map(tKategorie => tKategorie.CreateKategorieFlat(wawi, unicorn, shop, shopSettings));
            }
            return wawi.Select<TKategorie>().Where(Columns.OberKategorie, kategorie.WawiId).Execute().Map(tKategorie => tKategorie.CreateKategorieFlat(wawi, unicorn, shop, shopSettings));
        }

        /// <summary>
        /// Top-level categories are the rows whose parent column is 0.
        /// </summary>
        public static List<Kategorie> GetRootKategorien(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                return TKategorie2.GetRootKategorien(wawi, unicorn, shop);
            }
            if (shopSettings.UseKategorieSort)
            {
                var res1 = new List<TKategorie>();
                wawi.Select<VKategorieStruktur>().Where(VKategorieStruktur.Columns.OberKategorie, 0).Execute().ForEach(vKat => res1.Add(vKat.ToTKategorie()));
                return res1.Map(tKategorie => tKategorie.CreateKategorieFlat(wawi, unicorn, shop, shopSettings));
            }
            return wawi.Select<TKategorie>().Where(Columns.OberKategorie, 0).Execute().Map(tKategorie => tKategorie.CreateKategorieFlat(wawi, unicorn, shop, shopSettings));
        }

        /// <summary>
        /// Runs one article query per link row. Links whose article row is missing are dropped.
        /// Only WawiId is filled on each returned Artikel. Two link rows to the same article give
        /// two entries.
        /// </summary>
        public static List<Artikel> GetArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                return TKategorie2.GetArtikel(wawi, unicorn, shop, kategorie);
            }
            var list = new List<Artikel>();
            foreach (var tKategorieartikel in wawi.Select<TKategorieartikel>().Where(TKategorieartikel.Columns.Kategorie, kategorie.WawiId).Execute())
            {
                var tArtikel = wawi.Select<TArtikel>()
                    .Where(TArtikel.Columns.ID, tKategorieartikel.Artikel)
                    .ExecuteFirst();
                if (tArtikel != null)
                    list.Add(new Artikel {WawiId = tArtikel.Id});
            }
            return list;
        }
        
        /// <summary>
        /// Adds to artikel the categories linked to the parent article, not to artikel itself.
        /// Categories already present by WawiId are skipped, so entries from an earlier call stay
        /// unique.
        /// </summary>
        public static void AddKategorien(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel, UShop shop, Artikel parent, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                TKategorie2.AddKategorien(wawi, unicorn, artikel, shop, parent);
                return;
            }
            var tKategorieartikels = wawi.Select<TKategorieartikel>().Where(TKategorieartikel.Columns.Artikel, parent.WawiId).Execute();
            foreach (TKategorieartikel tKategorieartikel in tKategorieartikels)
            {
                TKategorie tKategorie = null;
                if (shopSettings.UseKategorieSort)
                {
                    // In the view path, any exception is swallowed, including one from converting
                    // a missing row. tKategorie then stays null, and the link is skipped without a
                    // log entry.
                    try
                    {
                        tKategorie = wawi
                            .Select<VKategorieStruktur>()
                            .Where(VKategorieStruktur.Columns.ID, tKategorieartikel.Kategorie)
                            .ExecuteFirst()
                            .ToTKategorie();
                    }
                    catch { }
                }
                else
                {
                    tKategorie = wawi
                        .Select<TKategorie>()
                        .Where(Columns.ID, tKategorieartikel.Kategorie)
                        .ExecuteFirst();
                }
                // The duplicate check runs against the list as it grows, so two link rows to the
                // same category add it only once. Each added entry is a full Kategorie with its
                // parent chain and child count.
                if (tKategorie != null && artikel.Kategorien.All(k => k.WawiId != tKategorie.Id))
                {
                    Kategorie kategorie = tKategorie.CreateKategorie(wawi, unicorn, shop, shopSettings);
                    artikel.Kategorien.Add(kategorie);
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but uses the links of the article's own WawiId.
        /// </summary>
        public static void AddKategorien(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel, UShop shop, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                TKategorie2.AddKategorien(wawi, unicorn, artikel, shop);
                return;
            }
            var tKategorieartikels = wawi.Select<TKategorieartikel>().Where(TKategorieartikel.Columns.Artikel, artikel.WawiId).Execute();
            foreach (var tKategorieartikel in tKategorieartikels)
            {
                TKategorie tKategorie = null;
                if (shopSettings.UseKategorieSort)
                {
                    try
                    {
                        tKategorie = wawi
                            .Select<VKategorieStruktur>()
                            .Where(VKategorieStruktur.Columns.ID, tKategorieartikel.Kategorie)
                            .ExecuteFirst()
                            .ToTKategorie();
                    }
                    catch { }
                }
                else
                {
                    tKategorie = wawi.Select<TKategorie>().Where(Columns.ID, tKategorieartikel.Kategorie).ExecuteFirst();
                }
                if (tKategorie != null && artikel.Kategorien.All(k => k.WawiId != tKategorie.Id))
                {
                    Kategorie kategorie = tKategorie.CreateKategorie(wawi, unicorn, shop, shopSettings);
                    artikel.Kategorien.Add(kategorie);
                }
            }
        }

        /// <summary>
        /// Returns the parent of the category with id wawiId, not the category itself, and loads
        /// the parent's own chain by recursion. Example: category 7 has parent 3, and 3 has parent
        /// 0. The call loads 7, finds 3, builds Kategorie 3, then calls itself for 3. That call
        /// finds parent 0 and returns null, so the result is Kategorie 3 with no parent. Returns
        /// null for a top-level or unknown category.
        /// </summary>
        public static Kategorie LoadOberkat(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, long wawiId, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                return TKategorie2.LoadOberkat(wawi, unicorn, shop, wawiId);
            }
            TKategorie tKategorie = null;
            if (shopSettings.UseKategorieSort)
            {
                try
                {
                    tKategorie = wawi
                        .Select<VKategorieStruktur>()
                        .Where(VKategorieStruktur.Columns.ID, wawiId)
                        .ExecuteFirst()
                        .ToTKategorie();
                }
                catch {}
            }
            else
            {
                tKategorie = wawi.Select<TKategorie>().Where(Columns.ID, wawiId).ExecuteFirst();
            }
            if (tKategorie != null && tKategorie.OberKategorie > 0)
            {
                TKategorie tOberKategorie = null;
                if (shopSettings.UseKategorieSort)
                {
                    try
                    {
                        tOberKategorie = wawi
                            .Select<VKategorieStruktur>()
                            .Where(VKategorieStruktur.Columns.ID, tKategorie.OberKategorie)
                            .ExecuteFirst()
                            .ToTKategorie();
                    }
                    catch { }
                }
                else
                {
                    tOberKategorie = wawi
                        .Select<TKategorie>()
                        .Where(Columns.ID, tKategorie.OberKategorie).ExecuteFirst();
                }
                if (tOberKategorie != null)
                {
                    var kategorie = tOberKategorie.CreateKategorie(wawi, unicorn, shop, shopSettings);
                    // Replaces the parent chain that CreateKategorie already set with one built by
                    // this method. Both walk upward until they reach a parent of 0 or a missing
                    // row.
                    kategorie.OberKategorie = LoadOberkat(wawi, unicorn, shop, kategorie.WawiId, shopSettings);
                    return kategorie;
                }
                // A parent id that points at no row is logged and treated as no parent.
                Log.Warning(string.Format("Oberkategorie {0} for Kategorie {1} does not exist", tKategorie.OberKategorie, tKategorie.Id));
            }
            return null;
        }

        /// <summary>
        /// Instance variant for this row. It builds the parent through CreateKategorie, which calls
        /// this method again on the parent. Through that mutual recursion, the chain is loaded all
        /// the way up to the top.
        /// </summary>
        private Kategorie LoadOberkat(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, ShopSettings shopSettings)
        {
            if (OberKategorie > 0)
            {
                TKategorie tOberKategorie = null;
                if (shopSettings.UseKategorieSort)
                {
                    try
                    {
                        tOberKategorie = wawi
                            .Select<VKategorieStruktur>()
                            .Where(VKategorieStruktur.Columns.ID, OberKategorie)
                            .ExecuteFirst()
                            .ToTKategorie();
                    }
                    catch { }
                }
                else
                {
                    tOberKategorie = wawi
                        .Select<TKategorie>()
                        .Where(Columns.ID, OberKategorie)
                        .ExecuteFirst();
                }
                if (tOberKategorie != null)
                    return tOberKategorie.CreateKategorie(wawi, unicorn, shop, shopSettings);
                Log.Warning(string.Format("Oberkategorie {0} for Kategorie {1} does not exist", OberKategorie, Id));
            }
            return null;
        }

        /// <summary>
        /// Full build: the flat data, then the parent chain through LoadOberkat, then the number of
        /// active direct children.
        /// </summary>
        public Kategorie CreateKategorie(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, ShopSettings shopSettings)
        {
            Kategorie kategorie = CreateKategorieFlat(wawi, unicorn, shop, shopSettings);
            kategorie.OberKategorie = LoadOberkat(wawi, unicorn, shop, shopSettings);
            kategorie.SubCategoryCount = CountOnlySubcategories(wawi, shop, kategorie, shopSettings);
            return kategorie;
        }

        /// <summary>
        /// A category without a loaded parent is taken as top level here. Its SubCategories then
        /// become the root list, not the rows whose parent is its own id.
        /// </summary>
        public static void LoadSubcategories(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, Kategorie kategorie, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                TKategorie2.LoadSubcategories(wawi, unicorn, shop, kategorie);
                return;
            }
            kategorie.SubCategories = kategorie.OberKategorie == null ? GetRootKategorien(wawi, unicorn, shop, shopSettings) : GetChildren(wawi, unicorn, shop, kategorie, shopSettings);
        }

        /// <summary>
        /// Reads nSort for this id from VKategorieStruktur. Returns -1 when the row is missing or
        /// the query throws; an exception is logged.
        /// </summary>
        private int GetSort(DatabaseConnector wawi)
        {
            try
            {
                var tKategorieStrukturs = wawi.Select<VKategorieStruktur>().Where(VKategorieStruktur.Columns.ID, Id).ExecuteFirst();
                if (tKategorieStrukturs != null)
                    return tKategorieStrukturs.UnicornSort;
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex);
            }
            return -1;
        }

        private Kategorie CreateKategorieFlat(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, ShopSettings shopSettings)
        {
            var marketplace = shop.Marketplace;
            // Attributes for the shop's marketplace go to the constructor before any other value
            // is set. The position is nSort when it is positive, otherwise the id. For example,
            // nSort 0 with id 42 gives position 42.
            Kategorie kategorie = new Kategorie(TKategorieAttribut.GetAttributes(wawi, marketplace, this))
            {
                WawiId = Id,
                KategoriePosition = UnicornSort > 0 ? UnicornSort : (int) Id,
            };
            // Only the first language row is used. With no row, the name, description and meta
            // fields keep their defaults.
            var tKategorieSprache = wawi.Select<TKategorieSprache>().Where(TKategorieSprache.Columns.Kategorie, Id).ExecuteFirst();
            if (tKategorieSprache != null)
            {
                kategorie.MultiName.ValueWawi = tKategorieSprache.Name;
                kategorie.MultiBeschreibung.ValueWawi = tKategorieSprache.Beschreibung;
                // A failure while reading the meta fields is logged and does not stop the build.
                // Name and description are already set by then.
                try
                {
                    if (!shopSettings.NoMeta)
                    {
                        kategorie.MultiMetaTitle.ValueWawi = tKategorieSprache.TitleTag;
                        kategorie.MultiMetaKeywords.ValueWawi = tKategorieSprache.MetaKeywords;
                        kategorie.MultiMetaDesc.ValueWawi = tKategorieSprache.MetaDescription;
                    }
                }
                catch (System.Exception ex)
                {
                    Log.Warning(ex);
                }
            }
            // The comparison is case-sensitive: "Y" is active, and any other text or null is
            // inactive.
            kategorie.MultiAktiv.ValueWawi = Aktiv?.Equals("Y") ?? false;
            // Stored settings from the second database are applied last, after all Wawi values are
            // set.
            SettingsConnector.LoadSettings(unicorn, shop, kategorie).Apply(kategorie);
            return kategorie;
        }

        /// <summary>
        /// When the given category has no loaded parent, counts active categories with
        /// OberKategorie 0. Otherwise it counts the category's active direct children.
        /// CountOnlySubcategories never takes the top-level branch.
        /// </summary>
        public static long CountSubcategories(DatabaseConnector wawi, UShop shop, Kategorie kategorie, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                return TKategorie2.CountSubcategories(wawi, kategorie);
            }
            if (kategorie.OberKategorie == null)
            {
                AggregateAction action = null;
                if (shopSettings.UseKategorieSort)
                {
                    // If building the view query throws, action stays null and the method returns
                    // 0. Exceptions from ExecuteInt64 itself are not caught here.
                    try
                    {
                        action = wawi.AggregateFunction<VKategorieStruktur>(0).Count(VKategorieStruktur.Columns.ID)
                            .Where(VKategorieStruktur.Columns.OberKategorie, 0)
                            .Where(VKategorieStruktur.Columns.Aktiv, "Y");
                    }
                    catch {}
                }
                else
                {
                    action = wawi.AggregateFunction<TKategorie>(0).Count(Columns.ID)
                        .Where(Columns.OberKategorie, 0)
                        .Where(Columns.Aktiv, "Y");
                }
                return action?.ExecuteInt64() ?? 0;
            }
            AggregateAction action2 = null;
            if (shopSettings.UseKategorieSort)
            {
                try
                {
                    action2 = wawi.AggregateFunction<VKategorieStruktur>(0).Count(VKategorieStruktur.Columns.ID).Where(
                        VKategorieStruktur.Columns.OberKategorie, kategorie.WawiId).Where(VKategorieStruktur.Columns.Aktiv, "Y");
                }
                catch {}
            }
            else
            {
                action2 = wawi.AggregateFunction<TKategorie>(0).Count(Columns.ID)
                    .Where(Columns.OberKategorie, kategorie.WawiId)
                    .Where(Columns.Aktiv, "Y");
            }
            return action2?.ExecuteInt64() ?? 0;
        }

        /// <summary>
        /// Always counts the active direct children of kategorie.WawiId, whether or not a parent is
        /// loaded. CreateKategorie uses this value for SubCategoryCount.
        /// </summary>
        public static long CountOnlySubcategories(DatabaseConnector wawi, UShop shop, Kategorie kategorie, ShopSettings shopSettings)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                return TKategorie2.CountOnlySubcategories(wawi, kategorie);
            }
            AggregateAction action = null;
            if (shopSettings.UseKategorieSort)
            {
                try
                {
                    action = wawi.AggregateFunction<VKategorieStruktur>(0).Count(VKategorieStruktur.Columns.ID).Where(VKategorieStruktur.Columns.OberKategorie, kategorie.WawiId).Where(VKategorieStruktur.Columns.Aktiv, "Y");
                }
                catch {}
            }
            else
            {
                action = wawi.AggregateFunction<TKategorie>(0).Count(Columns.ID).Where(Columns.OberKategorie, kategorie.WawiId).Where(Columns.Aktiv, "Y");
            }
            return action?.ExecuteInt64() ?? 0;
        }
    }
}
