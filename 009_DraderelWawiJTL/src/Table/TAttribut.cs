/*
 * Maps tattribut rows, whose value lives in one of four linked tables (string, text, integer,
 * float) referenced by id, and turns one article's rows into ArtikelAttribut entries. AddAttribute
 * loads all of the article's rows once, then sorts each by name. A "tabN name" row is paired with
 * its "tabN inhalt" row to form a tab entry. Names without the excluded fragments become plain
 * attributes, and everything else is dropped. GetValue resolves one display value, and GetValues
 * collects per-language values for non-standard languages. A title/value pair already present is
 * not added again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Draderel.Common.Database;
using Draderel.Common.Exchange;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
    public sealed class TAttribut : WawiTable, ITransformable<ArtikelAttribut>
    {
        // Constructors
        public TAttribut()
            : base(typeof (Columns))
        {
        }


        // Variables
        public override string TableName
        {
            get { return "tattribut"; }
        }

        public long Artikel
        {
            get { return GetInt64((int) Columns.Artikel); }
            set { this[(int) Columns.Artikel] = value; }
        }

        public long Kategorie
        {
            get { return GetInt64((int) Columns.Kategorie); }
            set { this[(int) Columns.Kategorie] = value; }
        }

        public long String
        {
            get { return GetInt64((int) Columns.String); }
            set { this[(int) Columns.String] = value; }
        }

        public long Text
        {
            get { return GetInt64((int) Columns.Text); }
            set { this[(int) Columns.Text] = value; }
        }

        public long Int
        {
            get { return GetInt64((int) Columns.Int); }
            set { this[(int) Columns.Int] = value; }
        }

        public long Float
        {
            get { return GetInt64((int) Columns.Float); }
            set { this[(int) Columns.Float] = value; }
        }

        public string Name
        {
            get { return (string) this[(int) Columns.Name]; }
            set { this[(int) Columns.Name] = value; }
        }

        public string Internet
        {
            get { return (string) this[(int) Columns.Internet]; }
            set { this[(int) Columns.Internet] = value; }
        }

        public int Pos
        {
            get { return GetInt32((int) Columns.Pos); }
            set { this[(int) Columns.Pos] = value; }
        }

        public byte Druck
        {
            get { return GetByte((int) Columns.Druck); }
            set { this[(int) Columns.Druck] = value; }
        }


        // Methods
        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.ID, "kAttribut");
            RegisterColumn((int) Columns.Artikel, "kArtikel");
            RegisterColumn((int) Columns.Kategorie, "kKategorie");
            RegisterColumn((int) Columns.String, "kString");
            RegisterColumn((int) Columns.Text, "kText");
            RegisterColumn((int) Columns.Int, "kInt");
            RegisterColumn((int) Columns.Float, "kFloat");
            RegisterColumn((int) Columns.Name, "cName");
            RegisterColumn((int) Columns.Internet, "cInternet");
            RegisterColumn((int) Columns.Pos, "nPos");
            RegisterColumn((int) Columns.Druck, "nDruck");
        }

        public static void AddAttribute(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel,
            List<Sprache> supportedLanguages)
        {
            List<TAttribut> attributes = wawi.Select<TAttribut>()
                .Where(Columns.Artikel, artikel.WawiId)
                .Execute();

            foreach (TAttribut tAttribut in attributes)
            {
                string attributeName = tAttribut.Name;
                if (attributeName == null)
                {
                    continue;
                }

                string name = attributeName.ToLower();
                // Example: "Tab2 Name" lowercases to a name containing both "tab" and "name". The
                // first digit run gives "2", so the partner row must be named exactly "tab2
                // inhalt", ignoring case and with one space.
                if (name.Contains("tab") && name.Contains("name"))
                {
                    // is 'Extra' tab and not a normal attribute or merkmal
                    // looking for label and value in another attribute
                    string positionRaw = Regex.Match(attributeName, @"\d+").Value;
                    string searchName = "tab" + positionRaw + " " + "inhalt";

                    // Rows with a null name are skipped here, as in the outer loop.
                    TAttribut value = attributes.Find(candidate => candidate.Name != null && candidate.Name.ToLower().Equals(searchName));
                    if (value == null)
                    {
                        continue;
                    }

                    ArtikelAttribut artikelAttribut = new ArtikelAttribut();
                    try
                    {
                        // The title is the linked value of the name row, not its Name column. If
                        // the name has no digits, or the number does not fit a short,
                        // Convert.ToInt16 throws. The object initializer then never assigns, so
                        // artikelAttribut stays empty and is skipped by the check below.
                        artikelAttribut = new ArtikelAttribut
                        {
                            WawiId = tAttribut.Id,
                            Titel = GetValue(tAttribut, wawi),
                            Wert = GetValue(value, wawi),
                            Werte = GetValues(tAttribut, wawi, supportedLanguages),
                            Tab = System.Convert.ToInt16(positionRaw)
                        };
                    }
                    catch (System.Exception ex)
                    {
                        Log.Warning(ex);
                    }

                    if (!TextUtils.HasContent(artikelAttribut.Titel, false) ||
                        !TextUtils.HasContent(artikelAttribut.Wert, false) ||
                        artikelAttribut.Tab <= 0 ||
                        !artikel.ArtikelAttribute.All(attribut =>
                            !attribut.Titel.Equals(artikelAttribut.Titel) ||
                            !attribut.Wert.Equals(artikelAttribut.Wert)))
                    {
                        continue;
                    }

                    // Rejected before this point: an empty title or value, a tab number of zero or
                    // less such as "tab0 name", and a title/value pair already in
                    // ArtikelAttribute.
                    artikel.ArtikelAttribute.Add(artikelAttribut);
                }
                else if (!name.Contains("tab") &&
                         !name.Contains("inhalt") &&
                         !name.Contains("ampel_text_") &&
                         !name.Contains("meta_"))
                {
                    // normal articleattribute and 'merkmal'
                    ArtikelAttribut artikelAttribut = new ArtikelAttribut
                    {
                        WawiId = tAttribut.Id,
                        Titel = tAttribut.Name,
                        Wert = GetValue(tAttribut, wawi),
                        Werte = GetValues(tAttribut, wawi, supportedLanguages)
                    };

                    // Plain attributes are rows whose lowercase name has none of "tab", "inhalt",
                    // "ampel_text_" or "meta_". A name such as "Stabilität" is therefore dropped
                    // because it contains "tab". Unlike tab entries, the title here is the raw
                    // Name.
                    if (!TextUtils.HasContent(artikelAttribut.Titel, false) ||
                        !TextUtils.HasContent(artikelAttribut.Wert, false))
                    {
                        continue;
                    }

                    if (artikel.ArtikelAttribute == null)
                    {
                        artikel.ArtikelAttribute = new List<ArtikelAttribut>();
                    }

                    if (artikel.ArtikelMerkmale == null)
                    {
                        artikel.ArtikelMerkmale = new List<ArtikelAttribut>();
                    }

                    if (artikel.ArtikelMerkmale.All(merkmal =>
                            !merkmal.Titel.Equals(artikelAttribut.Titel) ||
                            !merkmal.Wert.Equals(artikelAttribut.Wert)) &&
                        artikel.ArtikelAttribute.All(attribut =>
                            !attribut.Titel.Equals(artikelAttribut.Titel) ||
                            !attribut.Wert.Equals(artikelAttribut.Wert)))
                    {
                        // Added only if the title/value pair is found neither in ArtikelMerkmale
                        // nor in ArtikelAttribute, using ordinal, case-sensitive comparison.
                        artikel.ArtikelAttribute.Add(artikelAttribut);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the links in the fixed order string, text, integer, float; an id of zero or less
        /// means no link. The first link whose row exists supplies the value. If none do, the
        /// result is null, and callers then skip the attribute.
        /// </summary>
        private static string GetValue(TAttribut tAttribut, DatabaseConnector wawi)
        {
            if (tAttribut.String > 0)
            {
                TString tString = wawi.Select<TString>()
                    .Where(TString.Columns.ID, tAttribut.String)
                    .ExecuteFirst();
                if (tString != null)
                {
                    return tString.Value;
                }
            }

            if (tAttribut.Text > 0)
            {
                TTextattr tTextattr = wawi.Select<TTextattr>()
                    .Where(TTextattr.Columns.ID, tAttribut.Text)
                    .ExecuteFirst();
                if (tTextattr != null)
                {
                    return tTextattr.Value;
                }
            }

            if (tAttribut.Int > 0)
            {
                TInt tInt = wawi.Select<TInt>()
                    .Where(TInt.Columns.ID, tAttribut.Int)
                    .ExecuteFirst();
                if (tInt != null)
                {
                    return tInt.Value.ToString();
                }
            }

            if (tAttribut.Float > 0)
            {
                TFloat tFloat = wawi.Select<TFloat>()
                    .Where(TFloat.Columns.ID, tAttribut.Float)
                    .ExecuteFirst();
                if (tFloat != null)
                {
                    return tFloat.Value.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Runs one language lookup and one value query per supported language for each linked
        /// table. If both a string and a text link exist, text values overwrite string values for
        /// the same language. Languages that FindByIso cannot map are skipped.
        /// </summary>
        private static Dictionary<Sprache, string> GetValues(TAttribut tAttribut, DatabaseConnector wawi,
            List<Sprache> supportedLanguages)
        {
            Dictionary<Sprache, string> values = new Dictionary<Sprache, string>();

            if (tAttribut.String > 0)
            {
                foreach (Sprache unicornLanguage in supportedLanguages)
                {
                    // get wawi-languageid
                    Sprache language = TSpracheUsed.FindByIso(wawi, unicornLanguage);
                    if (language == null)
                    {
                        continue;
                    }

                    // get value by wawi-languageid
                    TStringSprache tStringSprache = wawi.Select<TStringSprache>()
                        .Where(TStringSprache.Columns.String, tAttribut.String)
                        .WhereRaw(TStringSprache.Columns.Value, "is not null")
                        .Where(TStringSprache.Columns.Sprache, language.WawiId)
                        .ExecuteFirst();

                    // The standard language's row is still queried but never stored, so the result
                    // holds only non-standard languages.
                    if (tStringSprache != null && !language.Standard)
                    {
                        values[language] = tStringSprache.Value;
                    }
                }
            }

            if (tAttribut.Text > 0)
            {
                foreach (Sprache unicornLanguage in supportedLanguages)
                {
                    // get wawi-languageid
                    Sprache language = TSpracheUsed.FindByIso(wawi, unicornLanguage);
                    if (language == null)
                    {
                        continue;
                    }

                    // get value by wawi languageid

                    TTextattrSprache tTextattrSprache = wawi.Select<TTextattrSprache>()
                        .Where(TTextattrSprache.Columns.TextAttr, tAttribut.Text)
                        .WhereRaw(TTextattrSprache.Columns.Value, "is not null")
                        .Where(TTextattrSprache.Columns.Sprache, language.WawiId)
                        .ExecuteFirst();

                    if (tTextattrSprache != null && !language.Standard)
                    {
                        values[language] = tTextattrSprache.Value;
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Fills only the id and the title from Name. No linked value is looked up, so Wert stays
        /// unset.
        /// </summary>
        public ArtikelAttribut Convert()
        {
            ArtikelAttribut artikelAttribut = new ArtikelAttribut();
            artikelAttribut.WawiId = Id;
            artikelAttribut.Titel = Name;
            return artikelAttribut;
        }

        /// <summary>
        /// Member positions are the column indices that the properties pass to GetInt64, GetInt32,
        /// GetByte and the indexer.
        /// </summary>
        public enum Columns
        {
            ID,
            Artikel,
            Kategorie,
            String,
            Text,
            Int,
            Float,
            Name,
            Internet,
            Pos,
            Druck
        }
    }
}
