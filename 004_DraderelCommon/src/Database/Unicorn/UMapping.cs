using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// The id an article has on a marketplace that keys articles by its own article number
    /// (Rakuten's product_art_no), one per shop and Wawi article.
    /// </summary>
    public sealed class UMapping : UnicornTable
    {
        public enum Columns
        {
            ID,
            ShopId,
            WawiArtId,
            Mapping
        }

        public UMapping()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tMapping";

        public string Mapping
        {
            get { return (string)this[(int)Columns.Mapping]; }
            set { this[(int)Columns.Mapping] = value; }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.WawiArtId, "kWawiArtId");
            RegisterColumn((int)Columns.Mapping, "cMapping");
        }

        /// <summary>
        /// The mapping of the article; null when it has none.
        /// </summary>
        public static string GetMapping(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            UMapping mapping = unicorn.Select<UMapping>().Where(Columns.ShopId, shop.Id).Where(Columns.WawiArtId, artikel.WawiId).ExecuteFirst();
            return mapping == null ? null : mapping.Mapping;
        }

        /// <summary>
        /// The article's mapping, created on first use from its article number (its Wawi id when
        /// it has none) cut to maxLength. A number another article of the shop already maps to
        /// gets the Wawi id appended, the end kept when it must be cut.
        /// </summary>
        public static string GetOrCreateMapping(DatabaseConnector unicorn, UShop shop, Artikel artikel, int maxLength)
        {
            string existing = GetMapping(unicorn, shop, artikel);
            if (existing != null)
            {
                return existing;
            }

            string value = string.IsNullOrWhiteSpace(artikel.ArtikelNummer) ? artikel.WawiId.ToString() : artikel.ArtikelNummer.Trim();
            if (value.Length > maxLength)
            {
                value = value.Substring(0, maxLength);
            }
            if (unicorn.Select<UMapping>().Where(Columns.ShopId, shop.Id).Where(Columns.Mapping, value).ExecuteFirst() != null)
            {
                value = value + "-" + artikel.WawiId;
                if (value.Length > maxLength)
                {
                    value = value.Substring(value.Length - maxLength);
                }
            }

            UMapping mapping = new UMapping { Mapping = value };
            mapping[(int)Columns.ShopId] = shop.Id;
            mapping[(int)Columns.WawiArtId] = artikel.WawiId;
            unicorn.Insert(mapping);
            return value;
        }

        public static void DeleteMapping(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            unicorn.Delete<UMapping>().Where(Columns.ShopId, shop.Id).Where(Columns.WawiArtId, artikel.WawiId).Execute();
        }

        /// <summary>
        /// Deletes every mapping of the shop.
        /// </summary>
        public static void Purge(DatabaseConnector unicorn, UShop shop)
        {
            unicorn.Delete<UMapping>().Where(Columns.ShopId, shop.Id).Execute();
        }
    }
}
