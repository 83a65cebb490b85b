using System;
using System.Collections.Generic;
using Draderel.Common.Database;
using Draderel.Interface;

namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// JTL table tKategorieattribut.
    /// </summary>
    public sealed class TKategorieAttribut : WawiTable
    {
        /// <summary>
        /// Create columns map.
        /// </summary>
        public enum Columns
        {
            KategorieAttribut, Kategorie, Attribut, Shop
        }
        
        /// <summary>
        /// Create WawiTable.
        /// </summary>
        public TKategorieAttribut() : base(typeof(Columns))
        {
        }
        
        /// <summary>
        /// Get table name.
        /// </summary>
        public override string TableName
        {
            get { return "tKategorieAttribut"; }
        }

        public int KategorieAttribut
        {
            get { return GetInt32((int) Columns.KategorieAttribut); }
            set { this[(int) Columns.KategorieAttribut] = value; }
        }

        public int Kategorie
        {
            get { return GetInt32((int) Columns.Kategorie); }
            set { this[(int) Columns.Kategorie] = value; }
        }

        public int Attribut
        {
            get { return GetInt32((int) Columns.Attribut); }
            set { this[(int) Columns.Attribut] = value; }
        }

        public int Shop
        {
            get { return GetInt32((int) Columns.Shop); }
            set { this[(int) Columns.Shop] = value; }
        }

        /// <summary>
        /// Register columns.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.KategorieAttribut, "kKategorieAttribut");
            RegisterColumn((int) Columns.Kategorie, "kKategorie");
            RegisterColumn((int) Columns.Attribut, "kAttribut");
            RegisterColumn((int) Columns.Shop, "kShop");
        }

        /// <summary>
        /// Reads marketplace-specific settings of a category. An attribute counts only if its name,
        /// in lower case, splits on '|' into exactly three non-empty parts: a prefix of "unicorn",
        /// "draderel" or "unicorn 2", the marketplace name, and the key. For example
        /// "Unicorn|Amazon|Color" with value "Red " gives color=red when the marketplace is Amazon.
        /// Keys and values are trimmed and lower-cased. A later row with the same key overwrites an
        /// earlier one. The Shop column is not filtered, and only the first language row of the
        /// attribute name and of the value is used.
        /// </summary>
        public static Dictionary<string, string> GetAttributes(DatabaseConnector wawi, Marketplaces marketplace, TKategorie tKategorie)
        {
            var ret = new Dictionary<string, string>();
            var tKategorieAttributs = wawi.Select<TKategorieAttribut>().Where(Columns.Kategorie, tKategorie.Id).Execute();
            if (tKategorieAttributs != null)
                foreach (TKategorieAttribut tKategorieAttribut in tKategorieAttributs)
                {
                    var tAttribut = wawi.Select<TAttribut>().Where(TAttribut.Columns.Id, tKategorieAttribut.Attribut)
                        .ExecuteFirst();
                    if (tAttribut != null)
                    {
                        var tAttributSprache =
                            wawi.Select<TAttributSprache>()
                                .Where(TAttributSprache.Columns.Attribut, tAttribut.Id)
                                .ExecuteFirst();
                        if (tAttributSprache != null)
                        {
                            // Cheap pre-filter before the value row is loaded; the exact prefix
                            // check comes after the split.
                            if (tAttributSprache.Name != null && (tAttributSprache.Name.ToLower().Contains("unicorn") || tAttributSprache.Name.ToLower().Contains("draderel")))
                            {
                                var tKategorieAttributSprache = wawi.Select<TKategorieAttributSprache>().Where(TKategorieAttributSprache.Columns.KategorieAttribut, tKategorieAttribut.Id).ExecuteFirst();
                                if (tKategorieAttributSprache != null)
                                {
                                    var definition = tAttributSprache.Name.ToLower().Split(new[] {'|'}, StringSplitOptions.RemoveEmptyEntries);
                                    if (definition.Length == 3)
                                    {
                                        if (definition[0].Trim().ToLower().Equals("unicorn") ||
                                            definition[0].Trim().ToLower().Equals("draderel") ||
                                            definition[0].Trim().ToLower().Equals("unicorn 2"))
                                        {
                                            if (definition[1].Trim().ToLower().Equals(marketplace.ToString().ToLower()))
                                            {
                                                var key = definition[2].Trim().ToLower();
                                                // A null value is stored as an empty string, so the
                                                // key is still present.
                                                var wert = (tKategorieAttributSprache.WertVarchar ?? string.Empty).Trim().ToLower();
                                                ret[key] = wert;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            return ret;
        }
    }
}
