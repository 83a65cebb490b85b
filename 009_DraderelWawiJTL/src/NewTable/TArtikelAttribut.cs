/*
 * Reads an article's attribute assignments from the database and turns them into attribute entries
 * on the article and into marketplace key/value dictionaries. Each row of the assignment table
 * links an article, an attribute and a shop. AddAttribute goes through every assignment of one
 * article. For each it looks up the attribute definition, the attribute's name row and the
 * per-language value rows, then appends an entry to the article's ArtikelAttribute or EigeneFelder
 * list depending on the attribute's flags and name. GetAttributes reads non-multilingual attribute
 * values, turns each into a string by FeldTyp and splits pipe-separated names into marketplace and
 * key parts. Every lookup is its own query per row, so the number of queries grows with the number
 * of assigned attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Draderel.Common.Logging;
using Draderel.Interface;
using Draderel.Common.Database;
using Draderel.Utils;
using Draderel.Common.Settings;

namespace Draderel.Wawi.JTL.NewTable
{
    /// <summary>
    /// Row of the assignment table that links an article to an attribute and a shop. Index 0 is the
    /// row's own key, exposed through the base class as Id and used by the value lookups in
    /// AddAttribute.
    /// </summary>
    public sealed class TArtikelAttribut : WawiTable
    {
        /// <summary>
        /// The Columns enum is handed to the base so that column indexes and enum values describe
        /// the same layout.
        /// </summary>
        public TArtikelAttribut()
            : base(typeof(Columns))
        {
        }

        public override string TableName { get { return "tArtikelAttribut"; } }

        /// <summary>
        /// Index 1 must stay aligned with RegisterColumn(1, "kArtikel") and Columns.Artikel = 1.
        /// Queries filter with the enum value, and the getter reads by the same index.
        /// </summary>
        public int Artikel
        {
            get { return GetInt32(1); }
            set { this[1] = value; }
        }


        /// <summary>
        /// Key of the attribute definition. AddAttribute and GetAttributes use it to fetch the
        /// TAttribut and TAttributSprache rows.
        /// </summary>
        public int Attribut
        {
            get { return GetInt32(2); }
            set { this[2] = value; }
        }

        
        public int Shop
        {
            get { return GetInt32(3); }
            set { this[3] = value; }
        }

        /// <summary>
        /// Each registration index equals the matching Columns value (Id 0, Artikel 1, Attribut 2,
        /// Shop 3). Adding or reordering a column means changing the registration, the enum and the
        /// property indexes together.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn(0, "kArtikelAttribut");
            RegisterColumn(1, "kArtikel");
            RegisterColumn(2, "kAttribut");
            RegisterColumn(3, "kShop");
        }

        public enum Columns { Id = 0, Artikel, Attribut, Shop };

        /// <summary>
        /// Fills artikel.ArtikelAttribute and artikel.EigeneFelder in place and returns nothing. A
        /// null artikel is ignored. Existing entries in the lists are kept, and new ones are only
        /// appended when their Titel/Wert pair is not already present. Most query failures are
        /// logged under a step label and skip only that part. An exception that reaches the outer
        /// catch ends the loop for the remaining assignments.
        /// </summary>
        public static void AddAttribute(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel, List<Sprache> supportedLanguages, ShopSettings shopSettings)
        {
            if (artikel != null)
            {
                try
                {
                    // A null or empty language list is replaced by a new one-element list holding
                    // the standard language. The reassignment is local, so the caller's list
                    // reference is left as it was.
                    if (supportedLanguages == null || supportedLanguages.Count == 0)
                    {
                        supportedLanguages = new List<Sprache>();
                        supportedLanguages.Add(TSpracheUsed.GetStandard(wawi));
                    }

                    // All assignment rows of the article, matched on its WawiId. The tab branch
                    // below also searches this set for the matching name row.
                    List<TArtikelAttribut> artikelAttribute = wawi.Select<TArtikelAttribut>()
                        .Where(Columns.Artikel, artikel.WawiId)
                        .Execute();
                    foreach (TArtikelAttribut tArtikelAttribut in artikelAttribute)
                    {
                        // artikel hat das Attribut zugewiesen!
                        TAttribut wawiAttribute = wawi.Select<TAttribut>()
                            .Where(TAttribut.Columns.Id, tArtikelAttribut.Attribut)
                            .ExecuteFirst();
                        // Assignments whose attribute definition no longer exists are passed over.
                        if (wawiAttribute != null)
                        {
                            //prüfen ob es eine 'normale' variation ist (nicht freifeld)
                            if (wawiAttribute.IstFreifeld == 0 && wawiAttribute.IstMehrsprachig == 1)
                            {
                                //check if attribute is assigned to shop
                                if (shopSettings.ArticleDetailsFromShop > 0)
                                {
                                    // Runs only when a shop is set in ArticleDetailsFromShop. If
                                    // the attribute has shop rows and none of them is that shop,
                                    // the attribute is skipped. An attribute with no shop rows at
                                    // all is kept. Example: shop rows 1 and 3 with setting 2 give
                                    // theOne false, so processing continues with the next
                                    // assignment.
                                    List<TAttributShop> tASs = wawi.Select<TAttributShop>().Where(TAttributShop.Columns.Attribut, wawiAttribute.Id).Execute();
                                    if (tASs != null && tASs.Count > 0)
                                    {
                                        bool theOne = false;
                                        foreach (TAttributShop shop in tASs)
                                        {
                                            if (shop.Shop == shopSettings.ArticleDetailsFromShop)
                                                theOne = true;
                                        }
                                        // Skips to the next assignment row of the article. No
                                        // entry is added for this attribute.
                                        if (!theOne)
                                            continue;
                                    }
                                }

                                // The attribute's name comes from its first TAttributSprache row,
                                // whatever the language. A failing query is only logged, and the
                                // resulting null skips the attribute at the check below.
                                TAttributSprache attributsprache = null;
                                try
                                {
                                    attributsprache = wawi.Select<TAttributSprache>()
                                        .Where(TAttributSprache.Columns.Attribut, wawiAttribute.Id)
                                        .ExecuteFirst();
                                }
                                catch (Exception e)
                                {
                                    Log.Warning("TArtikelAttribut::AddAttribut step a");
                                    Log.Warning(e);
                                }
                                if (attributsprache != null && attributsprache.Name != null)
                                {
                                    string attributName = attributsprache.Name;
                                    // The lower-cased copy is used only for the substring tests.
                                    // attributName keeps its case for the digit search, and the
                                    // non-tab branch uses attributsprache.Name as the title.
                                    string attributNameLower = attributName.ToLower();
                                    //check ob attribut mit tab anfang
                                    if (attributNameLower.Contains("tab") && attributNameLower.Contains("inhalt"))
                                    {
                                        //erstelle die variationen
                                        string tabNr = Regex.Match(attributName, @"\d+").Value;
                                        // The first run of digits in the name is the tab number.
                                        // Example: "Tab3 Inhalt" gives tabNr "3" and looks for a
                                        // name row called "tab3 name". With no digits, tabNr is
                                        // empty. Convert.ToInt16 then throws in step f, that error
                                        // is logged, and artikelAttribut stays the new empty
                                        // instance.
                                        string tabNameName = "tab" + tabNr + " name";

                                        // Stays a fresh empty row when no assignment of the
                                        // article has the matching name. Its Id is then what the
                                        // title lookup in step d filters on.
                                        TArtikelAttribut tabNameArtikelAttribut = new TArtikelAttribut();
                                        //checken ob namensvariation
                                        if (artikelAttribute != null)
                                        {
                                            try
                                            {
                                                // The article's attribute list is queried again and
                                                // each entry's name looked up; the match is a
                                                // case-insensitive compare against the
                                                // lower-case "tabN name".
                                                foreach (TArtikelAttribut aelem in wawi.Select<TArtikelAttribut>()
                                                    .Where(Columns.Artikel, artikel.WawiId)
                                                    .Execute())
                                                {
                                                    TAttributSprache atts = wawi.Select<TAttributSprache>()
                                                        .Where(TAttributSprache.Columns.Attribut, aelem.Attribut)
                                                        .ExecuteFirst();
                                                    // string.Equals returns false when atts.Name is
                                                    // null, so such rows are passed over. The first
                                                    // match ends the search.
                                                    if (atts != null && string.Equals(atts.Name, tabNameName, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        tabNameArtikelAttribut = aelem;
                                                        break;
                                                    }
                                                }
                                            }
                                            catch { }
                                        }

                                        //wenn es eine namensvariation gibt, dann variationstabelle erstellen
                                        if (tabNameArtikelAttribut != null)
                                        {
                                            // Stays a new empty instance unless step f succeeds.
                                            // The content check further down then decides whether
                                            // anything is added.
                                            Draderel.Interface.ArtikelAttribut artikelAttribut = new Draderel.Interface.ArtikelAttribut();
                                            //hole die Werte
                                            try
                                            {
                                                TArtikelAttributSprache tabInhaltArtikelAttributSprache = new TArtikelAttributSprache();
                                                try
                                                {
                                                    // Content value: the first value row of the current
                                                    // "inhalt" assignment, in any language.
                                                    tabInhaltArtikelAttributSprache = wawi.Select<TArtikelAttributSprache>()
                                                        .Where(TArtikelAttributSprache.Columns.ArtikelAttribut, tArtikelAttribut.Id)
                                                        .ExecuteFirst();
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning("TArtikelAttribut::AddAttribute step c");
                                                    Log.Warning(e);
                                                }
                                                TArtikelAttributSprache tabNameAttributSprache = new TArtikelAttributSprache();
                                                try
                                                {
                                                    // Title value: the first value row of the matched
                                                    // "tabN name" assignment. Its WertVarchar becomes
                                                    // the entry's Titel.
                                                    tabNameAttributSprache = wawi.Select<TArtikelAttributSprache>()
                                                    .Where(TArtikelAttributSprache.Columns.ArtikelAttribut, tabNameArtikelAttribut.Id)
                                                    .ExecuteFirst();
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning("TArtikelAttribut::AddAttribute step d");
                                                    Log.Warning(e);
                                                }


                                                // Both value rows must be present. A null from
                                                // either query skips the entry without logging.
                                                if (tabInhaltArtikelAttributSprache != null && tabNameAttributSprache != null)
                                                {
                                                    Dictionary<Sprache, string> sprachWerteList = new Dictionary<Sprache, string>();
                                                    try
                                                    {
                                                        // Each language maps to the value row of the content
                                                        // attribute in that language; languages without a
                                                        // row are left out.
                                                        sprachWerteList = supportedLanguages
                                                                        .Select(s => TSpracheUsed.FindByIso(wawi, s))
                                                                        .Where(s => s != null)
                                                                        .Select(s => new Tuple<Sprache, TArtikelAttributSprache>(s, wawi.Select<TArtikelAttributSprache>()
                                                                                        .Where(TArtikelAttributSprache.Columns.ArtikelAttribut, tArtikelAttribut.Id)
                                                                                        .Where(TArtikelAttributSprache.Columns.Sprache, s.WawiId)
                                                                                        .ExecuteFirst()))
                                                                        .Where(t => t.Item2 != null)
                                                                        .ToDictionary(t => t.Item1, t => t.Item2.WertVarchar);
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        // On failure sprachWerteList keeps the empty
                                                        // dictionary created above, so the entry can still
                                                        // be built without per-language values.
                                                        Log.Warning("TArtikelAttribut::AddAttribute step e");
                                                        Log.Warning(e);
                                                    }

                                                    if (sprachWerteList != null)
                                                    {
                                                        try
                                                        {
                                                            // Wert for FeldTyp 4 is "True" only when WertInt is
                                                            // exactly 1, otherwise "False"; other types use
                                                            // WertVarchar. Tab is the parsed tab number, for
                                                            // example 12 for "Tab12 Inhalt". An exception here
                                                            // is caught in step f and leaves artikelAttribut
                                                            // empty.
                                                            Draderel.Interface.ArtikelAttribut attribut = new Draderel.Interface.ArtikelAttribut
                                                            {
                                                                WawiId = wawiAttribute.Id,
                                                                Titel = tabNameAttributSprache.WertVarchar,
                                                                Wert = (wawiAttribute.FeldTyp == 4) ? (tabInhaltArtikelAttributSprache.WertInt == 1 ? true : false).ToString() : tabInhaltArtikelAttributSprache.WertVarchar,
                                                                Werte = sprachWerteList,
                                                                Tab = Convert.ToInt16(tabNr)
                                                            };
                                                            artikelAttribut = attribut;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Log.Warning("TArtikelAttribut::AddAttribute step f");
                                                            Log.Warning(e);
                                                        }
                                                        // A tab entry is added only with a non-empty title,
                                                        // a non-empty value and a positive tab number.
                                                        if (TextUtils.HasContent(artikelAttribut.Titel, false) && TextUtils.HasContent(artikelAttribut.Wert, false) && artikelAttribut.Tab > 0)
                                                        {
                                                            if (artikel.ArtikelAttribute == null)
                                                            {
                                                                artikel.ArtikelAttribute = new List<Draderel.Interface.ArtikelAttribut>();
                                                            }
                                                            // Another entry with the same Titel and Wert already
                                                            // in the list blocks the add. So when several
                                                            // assignments produce the same pair, it appears only
                                                            // once.
                                                            if (artikel.ArtikelAttribute.All(attribut => !(attribut.Titel.Equals(artikelAttribut.Titel) && attribut.Wert.Equals(artikelAttribut.Wert))))
                                                            {
                                                                artikel.ArtikelAttribute.Add(artikelAttribut);
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Log.Warning("TArtikelAttribut::AddAttribute step g");
                                                Log.Warning(e);
                                            }
                                        }
                                    }
                                    else if (!attributNameLower.Contains("tab") && !attributNameLower.Contains("name") && !attributNameLower.Contains("ampel_text_") && !attributNameLower.Contains("meta_"))
                                    {
                                        // Reached when the name does not contain both "tab" and
                                        // "inhalt". The branch is then entered only when the name
                                        // contains none of "tab", "name", "ampel_text_" or
                                        // "meta_". Example: "Material" passes, while "Tab3 Name"
                                        // and "meta_title" are left out.
                                        TArtikelAttributSprache tabAttributSprache = new TArtikelAttributSprache();
                                        try
                                        {
                                            // Single value row of this assignment, in any
                                            // language. It supplies Wert, while the per-language
                                            // values go into Werte.
                                            tabAttributSprache = wawi.Select<TArtikelAttributSprache>()
                                                .Where(TArtikelAttributSprache.Columns.ArtikelAttribut, tArtikelAttribut.Id)
                                                .ExecuteFirst();
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Warning("TArtikelAttribut::AddAttribute step h");
                                            Log.Warning(e);
                                        }
                                        if (tabAttributSprache != null)
                                        {
                                            try
                                            {
                                                Dictionary<Sprache, string> sprachWerteList = new Dictionary<Sprache, string>();
                                                try
                                                {
                                                    //trage alle sprachwerte ein, die möglich sind
                                                    sprachWerteList = supportedLanguages
                                                        .Select(s => TSpracheUsed.FindByIso(wawi, s))
                                                        .Where(s => s != null)
                                                        .Select(s => new Tuple<Sprache, TArtikelAttributSprache>(s, wawi.Select<TArtikelAttributSprache>()
                                                            .Where(TArtikelAttributSprache.Columns.ArtikelAttribut, tArtikelAttribut.Id)
                                                            .Where(TArtikelAttributSprache.Columns.Sprache, s.WawiId)
                                                            .ExecuteFirst()))
                                                        .Where(t => t.Item2 != null)
                                                        .ToDictionary(t => t.Item1, t => t.Item2.WertVarchar);
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning("TArtikelAttribut::AddAttribute step i");
                                                    Log.Warning(e);
                                                }

                                                //erstelle attribut
                                                Draderel.Interface.ArtikelAttribut artikelAttribut = new Draderel.Interface.ArtikelAttribut();
                                                try
                                                {
                                                    // Titel here is the attribute's own name, not a
                                                    // value from a separate name row, and Tab is not
                                                    // set. So the tab-number condition does not apply to
                                                    // this branch.
                                                    Draderel.Interface.ArtikelAttribut attribut = new Draderel.Interface.ArtikelAttribut
                                                    {
                                                        WawiId = wawiAttribute.Id,
                                                        Titel = attributsprache.Name,
                                                        Wert = (wawiAttribute.FeldTyp == 4) ? (tabAttributSprache.WertInt == 1 ? true : false).ToString() : tabAttributSprache.WertVarchar,
                                                        Werte = sprachWerteList
                                                    };
                                                    artikelAttribut = attribut;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning("TArtikelAttribut::AddAttribute step j");
                                                    Log.Warning(e);
                                                }
                                                // Only title and value need content. Duplicates are
                                                // checked by the same Titel/Wert rule as tab
                                                // entries.
                                                if (TextUtils.HasContent(artikelAttribut.Titel, false) && TextUtils.HasContent(artikelAttribut.Wert, false))
                                                {
                                                    if (artikel.ArtikelAttribute == null)
                                                    {
                                                        artikel.ArtikelAttribute = new List<Draderel.Interface.ArtikelAttribut>();
                                                    }
                                                    if (artikel.ArtikelAttribute.All(attribut => !(attribut.Titel.Equals(artikelAttribut.Titel) && attribut.Wert.Equals(artikelAttribut.Wert))))
                                                    {
                                                        artikel.ArtikelAttribute.Add(artikelAttribut);
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                // This catch logs without a step label. An error
                                                // while building or adding the entry therefore shows
                                                // up only as the exception itself.
                                                Log.Warning(e);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (wawiAttribute.IstFreifeld == 1) //wenn eigenes feld
                            {
                                // Own-field branch, taken when IstFreifeld is 1 whatever
                                // IstMehrsprachig is. Rows with IstFreifeld 0 and IstMehrsprachig
                                // other than 1, or with IstFreifeld outside 0 and 1, reach neither
                                // branch and are ignored.
                                TAttributSprache attributsprache = null;
                                try
                                {
                                    attributsprache = wawi.Select<TAttributSprache>()
                                        .Where(TAttributSprache.Columns.Attribut, wawiAttribute.Id)
                                        .ExecuteFirst();
                                }
                                catch (Exception e)
                                {
                                    Log.Warning("TArtikelAttribut::AddAttribut step a");
                                    Log.Warning(e);
                                }

                                if (attributsprache != null && attributsprache.Name != null)
                                {
                                    // Uses the same name filter as the non-tab branch, so names
                                    // containing "tab", "name", "ampel_text_" or "meta_" never
                                    // become own fields.
                                    string attributNameLower = attributsprache.Name.ToLower();
                                    //artikelattribute aussortieren
                                    if (!attributNameLower.Contains("tab") && !attributNameLower.Contains("name") && !attributNameLower.Contains("ampel_text_") && !attributNameLower.Contains("meta_"))
                                    {
                                        TArtikelAttributSprache artikelAttributSprache = new TArtikelAttributSprache();
                                        try
                                        {
                                            // The first value row of the assignment in any
                                            // language supplies the value. Own fields carry no
                                            // per-language values.
                                            artikelAttributSprache = wawi.Select<TArtikelAttributSprache>()
                                                .Where(TArtikelAttributSprache.Columns.ArtikelAttribut, tArtikelAttribut.Id)
                                                .ExecuteFirst();
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Warning("TArtikelAttribut::AddAttribute step h");
                                            Log.Warning(e);
                                        }
                                        if (artikelAttributSprache != null)
                                        {
                                            try
                                            {
                                                //erstelle attribut
                                                Draderel.Interface.ArtikelAttribut artikelAttribut = new Draderel.Interface.ArtikelAttribut();
                                                try
                                                {
                                                    // Same Wert rule as above: FeldTyp 4 gives "True"
                                                    // only for WertInt 1. Werte is left empty.
                                                    Draderel.Interface.ArtikelAttribut attribut = new Draderel.Interface.ArtikelAttribut
                                                    {
                                                        WawiId = wawiAttribute.Id,
                                                        Titel = attributsprache.Name,
                                                        Wert = (wawiAttribute.FeldTyp == 4) ? (artikelAttributSprache.WertInt == 1 ? true : false).ToString() : artikelAttributSprache.WertVarchar,
                                                        Werte = new Dictionary<Sprache, string>()//ohne sprache, ist nicht mehrsprachig
                                                    };
                                                    artikelAttribut = attribut;
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.Warning("TArtikelAttribut::AddAttribute step j");
                                                    Log.Warning(e);
                                                }
                                                if (TextUtils.HasContent(artikelAttribut.Titel, false) && TextUtils.HasContent(artikelAttribut.Wert, false))
                                                {
                                                    // Own fields go into EigeneFelder, a separate list
                                                    // with its own duplicate check, so the same
                                                    // Titel/Wert pair can exist in both lists.
                                                    if (artikel.EigeneFelder == null)
                                                    {
                                                        artikel.EigeneFelder = new List<Draderel.Interface.ArtikelAttribut>();
                                                    }
                                                    if (artikel.EigeneFelder.All(attribut => !(attribut.Titel.Equals(artikelAttribut.Titel) && attribut.Wert.Equals(artikelAttribut.Wert))))
                                                    {
                                                        artikel.EigeneFelder.Add(artikelAttribut);
                                                    }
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
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches anything not handled by the inner blocks. Once here, the remaining
                    // assignments of the article are not processed.
                    Log.Warning(e);
                }
            }
        }

        /// <summary>
        /// For three marketplace values, attributes stored under two source names are merged. The
        /// first name is queried first and keeps its value when both hold the same key. Any other
        /// marketplace uses the enum member name as the source name.
        /// </summary>
        public static Dictionary<string, string> GetAttributes(DatabaseConnector wawi, Marketplaces marketplace, long artikelId)
        {
            if (marketplace == Marketplaces.AllYouNeed)
            {
                // Keys from the second call are added only when missing. Example: if both results
                // contain "farbe", the value from this first call is kept.
                var attributes = GetAttributes(wawi, "MeinPaket", artikelId);
                var attributes1 = GetAttributes(wawi, "AllYouNeed", artikelId);

                foreach (var mCurrent in attributes1)
                    if (!attributes.ContainsKey(mCurrent.Key))
                        attributes.Add(mCurrent.Key, mCurrent.Value);

                return attributes;
            }
            else if (marketplace == Marketplaces.Rakuten)
            {
                var attributes = GetAttributes(wawi, "Rakuten", artikelId);
                var attributes1 = GetAttributes(wawi, "Tradoria", artikelId);

                foreach (var mCurrent in attributes1)
                    if (!attributes.ContainsKey(mCurrent.Key))
                        attributes.Add(mCurrent.Key, mCurrent.Value);

                return attributes;
            }
            else if (marketplace == Marketplaces.Real)
            {
                var attributes = GetAttributes(wawi, "Hitmeister", artikelId);
                var attributes1 = GetAttributes(wawi, "Real", artikelId);

                foreach (var mCurrent in attributes1)
                    if (!attributes.ContainsKey(mCurrent.Key))
                        attributes.Add(mCurrent.Key, mCurrent.Value);

                return attributes;
            }
            else
            {
                // The enum name goes in unchanged. The string overload compares it
                // case-insensitively by lower-casing both sides.
                return GetAttributes(wawi, marketplace.ToString(), artikelId);
            }
        }

        /// <summary>
        /// Builds a key/value map for one article from attributes whose IstMehrsprachig is 0. Two
        /// independent paths feed it: attributes whose lower-cased name contains a listed
        /// substring, and attributes whose group is one of three accepted keys. Keys are written
        /// through the indexer, so a later row or path overwrites an earlier value for the same
        /// key. With no assignments, an empty dictionary is returned.
        /// </summary>
        public static Dictionary<string, string> GetAttributes(DatabaseConnector wawi, string marketplace, long artikelId)
        {
            // Matching is a Contains test on the lower-cased attribute name, so a short entry such
            // as "fsk" also matches longer names that contain it.
            List<string> names = new List<string>() { "unicorn", "bildname", "keine preissuchmaschinen", "unverkaeuflich", "unverkäuflich", "processingtime", "supplytime", "suchbegriffe", "Suchbegriffe", "fsk 18", "erscheinungsdatum", "fsk", "usk" };
            Dictionary<string, string> retValue = new Dictionary<string, string>();
            //hole die daten
            List<TArtikelAttribut> tArtikelAttributes = wawi.Select<TArtikelAttribut>()
                .Where(Columns.Artikel, artikelId)
                .Execute();
            foreach (TArtikelAttribut tArtikelAttribut in tArtikelAttributes)
            {
                TAttribut attribut = wawi.Select<TAttribut>()
                    .Where(TAttribut.Columns.Id, tArtikelAttribut.Attribut)
                    .ExecuteFirst();
                // Multilingual attributes and missing definitions are left out of both paths.
                if (attribut != null && attribut.IstMehrsprachig == 0)
                {
                    TAttributSprache attributSprache = wawi.Select<TAttributSprache>()
                        .Where(TAttributSprache.Columns.Attribut, attribut.Id)
                        .ExecuteFirst();

                    //unicorn attribute
                    if (attributSprache != null && attributSprache.Name != null && names.Exists(name => attributSprache.Name.ToLower().Contains(name)))
                    {
                        // The first value row of the assignment supplies the value, whatever its
                        // language.
                        TArtikelAttributSprache artSprache = wawi.Select<TArtikelAttributSprache>()
                                            .Where(TArtikelAttributSprache.Columns.ArtikelAttribut, tArtikelAttribut.Id)
                                            .ExecuteFirst();
                        if (artSprache != null)
                        {
                            #region parsing attribute name
                            // audio_6+ghupk_1+codefsk18_1 => {Unicorn}|{Katalogdaten}|{name} 
                            string attributName = attributSprache.Name.ToLower().Trim();
                            // Stays empty only if the chosen column yields an empty string. Every
                            // case of the switch assigns it.
                            string attributValue = string.Empty;

                            // FeldTyp picks the column: 1 reads WertInt, 2 and 10 read
                            // WertDecimal, and 11 reads WertDateTime. 4 is WertInt converted with
                            // Convert.ToBoolean, so any non-zero value gives "True". All others
                            // read WertVarchar. Numbers and dates are formatted with the current
                            // culture.
                            switch (attribut.FeldTyp)
                            {
                                case 1:
                                    attributValue = artSprache.WertInt.ToString(); 
                                    break;
                                case 2:
                                    attributValue = artSprache.WertDecimal.ToString();
                                    break;
                                case 3:
                                    attributValue = artSprache.WertVarchar;
                                    break;
                                case 4:
                                    attributValue = Convert.ToBoolean(artSprache.WertInt).ToString();
                                    break;
                                case 5:
                                    attributValue = artSprache.WertVarchar;
                                    break;
                                case 6:
                                    attributValue = artSprache.WertVarchar;
                                    break;
                                case 7:
                                    attributValue = artSprache.WertVarchar;
                                    break;
                                case 8:
                                    attributValue = artSprache.WertVarchar;
                                    break;
                                case 9:
                                    attributValue = artSprache.WertVarchar; 
                                    break;
                                case 10:
                                    // Geld Attribut
                                    attributValue = artSprache.WertDecimal.ToString();
                                    break;
                                case 11:
                                    // Datum Vergabe Attribut
                                    attributValue = (artSprache.WertDateTime ?? DateTime.Now).ToString();
                                    break;
                                case 12:
                                    attributValue = artSprache.WertVarchar;
                                    break;
                                default:
                                    attributValue = artSprache.WertVarchar;
                                    break;
                            }

                            // A name without a pipe is stored under its trimmed lower-case form. A
                            // piped name is stored only when it parses into a valid prefixed key.
                            if (attributName.Contains("|"))
                            {
                                string[] attributeKeys = attributName.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                                // Exactly three non-empty parts are required, and any other count
                                // stores nothing. Example: "<prefix>|alle|farbe" splits into three
                                // parts, while "a||b" yields only two because empty entries are
                                // removed.
                                if (attributeKeys.Length == 3)
                                {
                                    string uniKey = attributeKeys[0].Trim().ToLower();

                                    // The first part must equal one of three accepted prefixes
                                    // after trimming and lower-casing. Otherwise the attribute
                                    // contributes nothing here.
                                    if (uniKey.Equals("unicorn") || uniKey.Equals("draderel") || uniKey.Equals("unicorn 2"))
                                    {
                                        string marketplaceKey = attributeKeys[1].Trim().ToLower();
                                        string attributKey = attributeKeys[2].Trim().ToLower();

                                        // A market part equal to the requested marketplace, or to
                                        // "all" or "alle", stores the value under the bare third
                                        // part only. Example: "<prefix>|alle|farbe" writes key
                                        // "farbe".
                                        if (marketplaceKey.Equals(marketplace.ToLower()) || marketplaceKey.Equals("all") || marketplaceKey.Equals("alle"))
                                            retValue[attributKey] = attributValue;
                                        if (marketplaceKey.Equals("katalogdaten")) //bereitstellung von standardvariationen, wenn man in baukasten die variationen anlegt (z.b. ohne die tabellen: tab7 name, tab7 inhlat)
                                        {
                                            // The key is rebuilt from the trimmed parts. Example:
                                            // "x | katalogdaten | farbe" is stored as
                                            // "x|katalogdaten|farbe".
                                            string partName = string.Format("{0}|{1}|{2}", uniKey, marketplaceKey, attributKey);
                                            retValue[partName] = attributValue;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Example: a name " Suchbegriffe " is stored under the key
                                // "suchbegriffe".
                                retValue[attributName] = attributValue;
                            }
                            #endregion
                        }
                    }

                    //eigene felder
                    string gruppe = (attribut.GruppeName ?? string.Empty).Trim().ToLower();
                    // This group check runs whether or not the name matched the substring list. An
                    // attribute that matches both paths is written twice, and the later value wins
                    // for the same key.
                    if (gruppe.Equals("unicorn") || gruppe.Equals("draderel") || gruppe.Equals("unicorn 2"))
                    {
                        TArtikelAttributSprache artSprache = wawi.Select<TArtikelAttributSprache>()
                                            .Where(TArtikelAttributSprache.Columns.ArtikelAttribut, tArtikelAttribut.Id)
                                            .ExecuteFirst();
                        if (artSprache != null)
                        {
                            #region ausfüllen
                            // attributSprache comes from the lookup before the substring check and
                            // is used here without a null check of its own.
                            string attributName = attributSprache.Name.ToLower().Trim();
                            // Here FeldTyp 4 gives "True" only for WertInt exactly 1, unlike the
                            // switch above. Every other type reads WertVarchar.
                            string attributValue = (attribut.FeldTyp == 4) ? (artSprache.WertInt == 1 ? true : false).ToString() : artSprache.WertVarchar;
                            if (attributName.Contains("|"))
                            {
                                string[] attributeKeys = attributName.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                                // With the group standing in for the prefix, a name needs exactly
                                // two parts, market and key. Any other count stores nothing.
                                if (attributeKeys.Length == 2)
                                {
                                    string uniKey = gruppe;

                                    if (uniKey.Equals("unicorn") || uniKey.Equals("draderel") || uniKey.Equals("unicorn 2"))
                                    {
                                        // The group is the uni key here, so the first part is the
                                        // market key and the second the attribute key.
                                        string marketplaceKey = attributeKeys[0].Trim().ToLower();
                                        string attributKey = attributeKeys[1].Trim().ToLower();

                                        // Same market rule as the name path. Example: a name
                                        // "alle|farbe" in an accepted group writes key "farbe".
                                        if (marketplaceKey.Equals(marketplace.ToLower()) || marketplaceKey.Equals("all") || marketplaceKey.Equals("alle"))
                                            retValue[attributKey] = attributValue;
                                        if (marketplaceKey.Equals("katalogdaten"))
                                        {
                                            // The group is used as the first segment, so the key
                                            // has the same three-part form as the name path.
                                            string partName = string.Format("{0}|{1}|{2}", uniKey, marketplaceKey, attributKey);
                                            retValue[partName] = attributValue;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A group attribute without a pipe is stored under its trimmed
                                // lower-case name.
                                retValue[attributName] = attributValue;
                            }
                            #endregion
                        }
                    }
                }
            }
            // Keys are lower-case, apart from any case carried in by the marketplace string in
            // composed keys.
            return retValue;
        }
    }
}
