/*
 * Maps rows of the tMedienDatei table, the media files attached to an article, onto typed
 * properties and turns an article's media into ArtikelLink entries for one shop. AddMedienDateien
 * reads the article's media rows in ascending nSort order. A row with a path becomes a URL on the
 * shop's web server only if tMedienDateiShop has an Inet value of "y" for that shop and tShop
 * supplies a web address. A row without a path uses its own URL column instead. Each URL must pass
 * HtmlUtils.checkURL and needs a language row from TMedienDateiSprache.GetLanguage, whose Name
 * becomes the link name.
 */
using System;
using System.Linq;
using System.Text;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Utils;

namespace Draderel.Wawi.JTL.Table
{
    /// <summary>
    /// Mit der zugehörigen Tabelle tMedienDateiSprache werden Medien mit mehrsprachigen Texten verknüpft. 
    /// </summary>
    public sealed class TMedienDatei : WawiTable
    {
        /// <summary>
        /// Erzeugt eine neue Instanz von TMedienDatei.
        /// </summary>
        public TMedienDatei()
            : base(typeof(Columns))
        {
        }

        /// <summary>
        /// Die Nummer des Artikels zu dem die Mediendatei hinterlegt ist.
        /// </summary>
        public int Artikel { get { return GetInt32((int)Columns.Artikel); } set { this[(int)Columns.Artikel] = value; } }
        /// <summary>
        /// Der Pfad der Datei. Im Shop ist die Datei unter der Web-Adresse des Shops + "mediafiles" + Pfad erreichbar.
        /// </summary> 
        public string Pfad { get { return (string)this[(int)Columns.Pfad]; } set { this[(int)Columns.Pfad] = value; } }
        /// <summary>
        /// Der Link auf die Mediendatei im öffentlichen Netz.
        /// </summary>
        public string URL { get { return (string)this[(int)Columns.URL]; } set { this[(int)Columns.URL] = value; } }
        /// <summary>
        /// Kategorie des Inhalts der Datei. 
        /// </summary>
        public string Kategorie { get { return (string)this[(int)Columns.Kategorie]; } set { this[(int)Columns.Kategorie] = value; } }
        /// <summary>
        /// Art des Inhalts der Datei.
        /// </summary>
        public string Typ { get { return (string)this[(int)Columns.Typ]; } set { this[(int)Columns.Typ] = value; } }
        /// <summary>
        /// Sortierungsfeld der zum Artikel hinterlegten Mediendateien.
        /// </summary>
        public short Sort { get { return GetInt16((int)Columns.Sort); } set { this[(int)Columns.Sort] = value; } }

        /// <summary>
        /// The properties read and write through these Columns indexes, so each enum value is bound
        /// here to its database column name; ID is bound to kMedienDatei, which is the Id used to
        /// look up the shop and language rows.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kMedienDatei");
            RegisterColumn((int)Columns.Artikel, "kArtikel");
            RegisterColumn((int)Columns.Pfad, "cPfad");
            RegisterColumn((int)Columns.URL, "cURL");
            RegisterColumn((int)Columns.Kategorie, "cKategorie");
            RegisterColumn((int)Columns.Typ, "cTyp");
            RegisterColumn((int)Columns.Sort, "nSort");
        }
        public override string TableName
        {
            get { return "tMedienDatei"; }
        }

        /// <summary>
        /// The integer value of each member is the index the properties pass to GetInt32, GetInt16
        /// and the indexer, e.g. Sort is 6, so the order must match RegisterColumns.
        /// </summary>
        public enum Columns
        {
            ID,
            Artikel,
            Pfad,
            URL,
            Kategorie,
            Typ,
            Sort
        }


        /// <summary>
        /// Only appends to artikel.ArtikelLinks and never removes existing entries; because media
        /// are visited by nSort, when two media share a name or URL the one with the lower sort
        /// value is kept.
        /// </summary>
        public static void AddMedienDateien(Common.Database.DatabaseConnector wawi, Common.Database.DatabaseConnector unicorn, Common.Database.Unicorn.UShop shop, ArtikelBase artikel)
        {
            // Dateianhänge
            foreach (var md in wawi.Select<TMedienDatei>().Where(Columns.Artikel, artikel.WawiId).OrderBy(Columns.Sort).Execute())
            {
                // A non-null path takes precedence, so a row that has both a path and a URL is
                // handled only as a shop-hosted file.
                if (md.Pfad != null) // Datei
                {
                    // Needs a tMedienDateiShop row for this media and shop whose Inet value is
                    // exactly "y"; any other value or a missing row skips the file.
                    var inet = wawi.Select<TMedienDateiShop>().Where(TMedienDateiShop.Columns.MedienDatei, md.Id).Where(TMedienDateiShop.Columns.Shop, shop.Id).Where(TMedienDateiShop.Columns.Inet, "y").ExecuteFirst();

                    if (inet != null)
                    {
                        // inet.Shop equals shop.Id because of the filter above, so this loads the
                        // tShop row of the current shop to get its web address.
                        var wcfg = wawi.Select<TShop>().Where(TShop.Columns.ID, inet.Shop).ExecuteFirst();

                        if (wcfg != null)
                        {
                            var _sb = new StringBuilder();

                            // The address is trimmed and given exactly one trailing slash before
                            // "mediafiles", e.g. ServerWeb "abc " with Pfad "/x.pdf" gives
                            // "abc/mediafiles/x.pdf".
                            _sb.Append(wcfg.ServerWeb.Trim());

                            if (!_sb.ToString().EndsWith("/"))
                            {
                                _sb.Append("/");
                            }

                            _sb.Append("mediafiles");

                            // Pfad is appended with no separator, so it supplies its own leading
                            // slash.
                            _sb.Append(md.Pfad);

                            if (HtmlUtils.checkURL(_sb.ToString()))
                            {

                                // Null when the media has no text in either the shop language or
                                // the standard language; such files are skipped.
                                var sprache = TMedienDateiSprache.GetLanguage(wawi, unicorn, shop, md);
                                if (sprache != null)
                                {
                                    var url = _sb.ToString();
                                    if (url.HasContent() && HtmlUtils.checkURL(url))
                                    {
                                        // WawiId holds the media row's Id, tying the link back to
                                        // tMedienDatei.
                                        var link = new ArtikelLink { Name = sprache.Name, Url = url, WawiId = md.Id };
                                        bool found = false;

                                        // A match on either the name or the URL counts as a
                                        // duplicate, so a link is added only when both are new.
                                        foreach (var aLink in artikel.ArtikelLinks)
                                        {
                                            if (aLink.Name.Equals(link.Name)) found = true;
                                            if (aLink.Url.Equals(link.Url)) found = true;
                                            if (found) break;
                                        }

                                        if (!found) artikel.ArtikelLinks.Add(link);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (md.URL != null)
                {
                    // External link branch: the stored URL is used as-is, with the same language
                    // lookup and duplicate check as the file branch.
                    if (HtmlUtils.checkURL(md.URL))
                    {
                        var sprache = TMedienDateiSprache.GetLanguage(wawi, unicorn, shop, md);
                        if (sprache != null)
                        {
                            var url = md.URL;
                            if (url.HasContent() && HtmlUtils.checkURL(url))
                            {
                                var link = new ArtikelLink { Name = sprache.Name, Url = url, WawiId = md.Id };
                                bool found = false;

                                foreach (var aLink in artikel.ArtikelLinks)
                                {
                                    if (aLink.Name.Equals(link.Name)) found = true;
                                    if (aLink.Url.Equals(link.Url)) found = true;
                                    if (found) break;
                                }

                                if (!found) artikel.ArtikelLinks.Add(link);
                            }
                        }
                    }
                }
            }
        }
    }
}
