/*
 * Caches a rewritten description for each Wawi article and shop in tArtikelbeschreibung, tied to
 * an MD5 hash of the article's original description text. Load fetches the row for the article and
 * shop through Get. When the stored hash equals the hash of the current description, Load swaps in
 * the stored spun text and returns false. In every other case it leaves the article alone and
 * returns true. Save stores the hash of the current description with the replaced and spun texts,
 * reusing the found row or building a new one.
 */
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Common.Database.Unicorn
{
    public sealed class UArtikelbeschreibung : UnicornTable
    {
        /// <summary>
        /// Each value is the column index used with the base indexer, and RegisterColumns binds
        /// each index to its database column name.
        /// </summary>
        public enum Columns
        {
            ID = 0,
            WawiArtId = 1,
            ShopId = 2,
            OriginalHash = 3,
            Replaced = 4,
            Spinned = 5
        }

        public UArtikelbeschreibung()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tArtikelbeschreibung";
        /// <summary>
        /// These properties are setter-only except OriginalHash and Spinned, which Load reads back
        /// from the found row.
        /// </summary>
        private long WawiArtId { set { this[(int)Columns.WawiArtId] = value; } }
        private long ShopId { set { this[(int)Columns.ShopId] = value; } }
        private string OriginalHash { get { return (string)this[(int)Columns.OriginalHash]; } set { this[(int)Columns.OriginalHash] = value; } }
        private string Replaced { set { this[(int)Columns.Replaced] = value; } }
        private string Spinned { get { return (string)this[(int)Columns.Spinned]; } set { this[(int)Columns.Spinned] = value; } }


        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.WawiArtId, "kWawiArtId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.OriginalHash, "cOriginalHash");
            RegisterColumn((int)Columns.Replaced, "cReplaced");
            RegisterColumn((int)Columns.Spinned, "cSpinned");
        }

        public static bool Load(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var d = Get(unicorn, shop, artikel);
            // Any change to the description since Save gives a different hash, so the cached text
            // is ignored and true is returned; the same happens when no row exists.
            if (d != null && artikel.Beschreibung.CalculateMd5Hash().Equals(d.OriginalHash))
            {
                // This overwrites the caller's article, so from here on a hash of
                // artikel.Beschreibung is taken over the spun text, not the original.
                artikel.Beschreibung = d.Spinned;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only a missing row is built here with the current hash and texts. An existing row gets
        /// the current hash and texts before it is passed to Save.
        /// </summary>
        public static void Save(DatabaseConnector unicorn, UShop shop, Artikel artikel, string replaced, string spinned)
        {
            var d = Get(unicorn, shop, artikel);
            if (d == null)
            {
                d = new UArtikelbeschreibung
                {
                    WawiArtId = artikel.WawiId,
                    ShopId = shop.Id,
                    OriginalHash = artikel.Beschreibung.CalculateMd5Hash(),
                    Replaced = replaced,
                    Spinned = spinned,
                };
            }
            d.OriginalHash = artikel.Beschreibung.CalculateMd5Hash();
            d.Replaced = replaced;
            d.Spinned = spinned;
            unicorn.Save(d);
        }

        /// <summary>
        /// Matches on both the Wawi article id and the shop id and returns the first row found, or
        /// null when there is none.
        /// </summary>
        private static UArtikelbeschreibung Get(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            return unicorn.Select<UArtikelbeschreibung>()
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .ExecuteFirst();
        }
    }
}
