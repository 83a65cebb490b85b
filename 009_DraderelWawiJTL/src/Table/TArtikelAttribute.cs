/*
 * Maps tArtikelAttribute rows to typed properties and turns one article's attribute rows into a
 * lookup keyed by lowercase name. GetAttributes keeps only rows whose names start with a fixed set
 * of prefixes, then trims and lowercases each name and value. Names containing pipes are read as
 * service|target|name triples. Rows for the requested marketplace are stored under the bare name,
 * catalog rows under the full triple, and all other piped rows are dropped. When keys collide,
 * later rows overwrite earlier ones.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Draderel.Common.Database;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
    public sealed class TArtikelAttribute : WawiTable
    {
        // Constructors
        public TArtikelAttribute()
            : base(typeof (Columns))
        {
        }


        // Variables
        public override string TableName
        {
            get { return "tArtikelAttribute"; }
        }

        public int Artikel
        {
            get { return GetInt32((int) Columns.Artikel); }
            set { this[(int) Columns.Artikel] = value; }
        }

        public string Name
        {
            get { return (string) this[(int) Columns.Name]; }
            set { this[(int) Columns.Name] = value; }
        }

        public string Value
        {
            get { return (string) this[(int) Columns.Value]; }
            set { this[(int) Columns.Value] = value; }
        }


        // Methods
        protected override void RegisterColumns()
        {
            // Each Columns member is also the index its property passes to GetInt32 or the
            // indexer, so the enum and these registrations must stay aligned.
            RegisterColumn((int) Columns.ID, "kArtikelAttribute");
            RegisterColumn((int) Columns.Artikel, "kArtikel");
            RegisterColumn((int) Columns.Name, "cName");
            RegisterColumn((int) Columns.Value, "cValue");
        }

        /// <summary>
        ///     Holt alle Attribute eines Artikels.
        /// </summary>
        /// <param name="wawi"></param>
        /// <param name="artikelId"></param>
        /// <param name="marketplace"></param>
        public static Dictionary<string, string> GetAttributes(DatabaseConnector wawi, Marketplaces marketplace,
            long artikelId)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            // The "AND (" on the first prefix and the ")" on the last bracket the OR chain.
            // Without them the article filter would bind only to the first LIKE, and the other
            // prefixes would match rows of every article.
            List<TArtikelAttribute> attributeList = wawi.Select<TArtikelAttribute>()
                .Where(Columns.Artikel, artikelId)
                .Where("AND (", Columns.Name, "LIKE", "unicorn%")
                .Where("OR", Columns.Name, "LIKE", "draderel%")
                .Where("OR", Columns.Name, "LIKE", "bildname%")
                .Where("OR", Columns.Name, "LIKE", "keine preissuchmaschinen%")
                .Where("OR", Columns.Name, "LIKE", "unverkaeuflich%") //Bei Produktexport z.B. ebay-Variante abstellen
                .Where("OR", Columns.Name, "LIKE", "unverkäuflich%")
                .Where("OR", Columns.Name, "LIKE", "processingtime%")
                .Where("OR", Columns.Name, "LIKE", "supplytime%")
                .Where("OR", Columns.Name, "LIKE", "suchbegriffe%")
                .Where("OR", Columns.Name, "LIKE", "Suchbegriffe%")
                .Where("OR", Columns.Name, "LIKE", "fsk 18%")
                .Where("OR", Columns.Name, "LIKE", "erscheinungsdatum%", ")")
                .Execute();

            foreach (TArtikelAttribute attribut in attributeList)
            {
                if (TextUtils.HasContent(attribut.Name, false))
                {
                    string name = attribut.Name.ToLower().Trim();
                    // A null value becomes an empty string, so Trim and ToLower never run on null
                    // and the key still appears in the result.
                    string value = (attribut.Value ?? string.Empty).Trim().ToLower();

                    // Einige Attribute kennen sowas wie zwei unterschiedliche Warenverkehre, da werden dann instanzen von uns verglichen
                    if (name.Contains("|"))
                    {
                        // RemoveEmptyEntries drops empty segments, so
                        // "unicorn||katalogdaten|price" still yields three parts.
                        string[] subByMp = name.Split(new char[]
                        {
                            '|'
                        }, System.StringSplitOptions.RemoveEmptyEntries);

                        // Only names with exactly three non-empty parts are used; names with any
                        // other part count are skipped without an entry.
                        if (subByMp.Length == 3)
                        {
                            string service = subByMp[0].Trim().ToLower();

                            // bsp.dazu: unicorn|katalogdaten|price|netto
                            if (service.Equals("unicorn") || service.Equals("draderel") ||
                                service.Equals("unicorn 2"))
                            {
                                string target = subByMp[1].Trim().ToLower(); // marketplace or catalog
                                string attributeName = subByMp[2].Trim().ToLower(); // name

                                // The target is compared with the marketplace enum name,
                                // lowercased. A match stores the value under the bare attribute
                                // name, so it can overwrite a plain attribute of that name read
                                // earlier.
                                if (target.Equals(marketplace.ToString().ToLower()))
                                {
                                    attributes[attributeName] = value;
                                }

                                // Catalog entries keep their full key, rebuilt from the trimmed
                                // parts. For example, "Unicorn | Katalogdaten|Price" is stored as
                                // "unicorn|katalogdaten|price".
                                if (target.Equals("katalogdaten"))
                                {
                                    // Catalog
                                    string key = string.Format("{0}|{1}|{2}",
                                        service, target, attributeName);
                                    attributes[key] = value;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Plain names are stored as-is after trimming. If two rows share a name,
                        // the row returned last wins.
                        attributes[name] = value;
                    }
                }
            }

            return attributes;
        }

        public enum Columns
        {
            ID,
            Artikel,
            Name,
            Value
        }
    }
}
