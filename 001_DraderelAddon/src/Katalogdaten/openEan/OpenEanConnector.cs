/*
 * Enriches articles in the wawi database with catalog data from the openEAN lookup service.
 * OnCreate reads the shop settings to decide whether the connector is active, and it stores the
 * time of the daily check. Apply then skips an article whose last-use marker attribute is still
 * inside the configured update interval. Otherwise it queries by EAN, or by article name when the
 * EAN is empty. verarbeiteResponse fills empty article fields, stamps the marker with today's date
 * and extends the search terms. SendToWawi then writes the article, description, manufacturer and
 * attribute rows back to the database.
 */
namespace Draderel.Addon.Katalogdaten.openEan
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Web;

    using Draderel.Common.Database;
    using Draderel.Common.Database.Unicorn;
    using Draderel.Common.Logging;
    using Draderel.Common.Settings;
    using Draderel.Interface;
    using Draderel.Utils;
    using Draderel.Wawi.JTL.NewTable;
    using Draderel.Wawi.JTL.Table;
    using TAttribut = Draderel.Wawi.JTL.Table.TAttribut;
    using THersteller = Draderel.Wawi.JTL.Table.THersteller;

    /// <summary>
    /// Class for retrieving product information from openEAN.
    /// </summary>
    public class OpenEanConnector : KatalogDatenConnector
    {
        /// <summary>
        /// variable for setting if this konnektor is needed
        /// </summary>
        public bool openEanActive;

        /// <summary>
        /// The OpenEan check date
        /// </summary>
        public DateTime openEanLastCheck = DateTime.Now.AddDays(-5);

        /// <summary>
        /// The OpenEan update intervall
        /// </summary>
        private string updateIntervall;

        /// <summary>
        /// The OpenEan user
        /// </summary>
        private const string userID = "YOUR_OPENEAN_QUERY_ID";

        /// <summary>
        /// The OpenEan last used attribute
        /// </summary>
        private const string attributLastUse = "unicorn|Katalogdaten|last update O";

        /// <summary>
        /// Forces the connector active for debugging
        /// </summary>
        private bool DEBUG = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenEanConnector"/> class.
        /// </summary>
        /// <param name="shop">The shop.</param>
        /// <param name="shopSettings">The shop settings.</param>
        public OpenEanConnector(UShop shop, ShopSettings shopSettings)
            : base(shop, shopSettings)
        {
        }

        /// <inheritdoc/>
        public override void OnCreate(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            base.OnCreate(wawi, unicorn);

            // The connector is active when catalog data is enabled in the shop settings, and it is
            // always active while DEBUG is set.
            this.openEanActive = this.DEBUG || this.shopSettings.Katalogdaten;

            // A missing interval falls back to "month". HasProduktDatenblatt lower-cases this
            // value and compares it against its English and German interval names.
            this.updateIntervall = this.shopSettings.OpenEanUpdateIntervall ?? "month";

            var last = this.shopSettings.OpenEanLastCheck;
            // Without a stored timestamp the field keeps its initializer of five days back, which
            // already passes Apply's one-day gate.
            if (TextUtils.HasContent(last))
            {
                // The value is parsed with the current culture, which is the same culture
                // DateTime.Now.ToString() uses when the value is written below.
                this.openEanLastCheck = DateTime.Parse(last);
            }

            if (this.openEanActive)
            {
                // The stored check time is refreshed only when the last check is at least a day
                // old. The in-memory openEanLastCheck is not changed, so Apply still runs in this
                // instance. A later OnCreate that reads the saved value sees a check less than a
                // day old.
                if (this.openEanLastCheck <= DateTime.Now.AddDays(-1))
                {
                    // Loads the settings from the unicorn database, sets the new check time and
                    // saves them under this connector's type name.
                    ShopSettings settings = SettingsConnector.LoadSettings(unicorn, this.shop, false);
                    settings.OpenEanLastCheck = DateTime.Now.ToString();
                    SettingsConnector.SaveSettings(unicorn, typeof(OpenEanConnector).Name, this.shop, settings, false);
                }
            }

            if (this.DEBUG)
            {
                // Runs after the save and resets the in-memory check time, so Apply's one-day gate
                // always passes while debugging.
                this.openEanLastCheck = DateTime.Now.AddDays(-5);
            }
        }

        /// <inheritdoc/>
        public override void Apply(DatabaseConnector wawi, DatabaseConnector unicorn, Draderel.Interface.Artikel artikel)
        {
            // Apply proceeds only when the connector is active and the last check is more than a
            // day old. Example: a check 30 hours ago passes; a check 10 hours ago returns here.
            if (!this.openEanActive || this.openEanLastCheck >= DateTime.Now.AddDays(-1))
            {
                return;
            }

            // A true result means the marker attribute is still fresh for the update interval, so
            // the article is left untouched.
            if (!HasProduktDatenblatt(wawi, artikel))
            {
                // With an EAN the product is looked up directly; without one, the article name is
                // sent as a search term instead.
                if (TextUtils.HasContent(artikel.Ean))
                {
                    Log.Info("Get openEAN Data for Artikel: " + artikel.Name + " / EAN: " + artikel.Ean);
                    OpenEanResponse barcodeResponse = this.Request(artikel.Ean);

                    // Any other SuccessValue skips the update, including the NotFound default left
                    // by a failed parse.
                    if (barcodeResponse.Success == SuccessValue.Found)
                    {
                        artikel = this.verarbeiteResponse(wawi, artikel, barcodeResponse);

                        this.SendToWawi(wawi, artikel);
                    }
                }
                else
                {
                    Log.Info("Get openEAN Data for Artikel: " + artikel.Name);

                    OpenEanResponseEan barcodeResponse = this.RequestEan(artikel.Name);
                    if (barcodeResponse.Success == SuccessValue.Found)
                    {
                        // Copies the name-search result into an OpenEanResponse so that both
                        // lookup paths share verarbeiteResponse and SendToWawi.
                        OpenEanResponse response = new OpenEanResponse();
                        response.Success = barcodeResponse.Success;
                        response.Result = barcodeResponse.Result;

                        artikel = this.verarbeiteResponse(wawi, artikel, response);

                        this.SendToWawi(wawi, artikel);
                    }
                }
            }
        }

        /// <summary>
        /// Verarbeitet die response von openean.
        /// </summary>
        /// <param name="wawi">The wawi params</param>
        /// <param name="artikel">The artikel params</param>
        /// <param name="openEanResponse">The openEanResponse params</param>
        /// <returns>Artikel</returns>
        private Draderel.Interface.Artikel verarbeiteResponse(Common.Database.DatabaseConnector wawi, Draderel.Interface.Artikel artikel, OpenEanResponse openEanResponse)
        {
            // Most fields below are filled only when they are empty. The exceptions are the
            // description, which may be extended, the attributes, which are added, and the search
            // terms, which are appended to.
            if (!TextUtils.HasContent(artikel.Hersteller?.Name))
            {
                // Creates the manufacturer object when it is missing. This leaves
                // artikel.Hersteller non-null for SendToWawi, which reads its Name directly.
                artikel.Hersteller = artikel.Hersteller ?? new Hersteller();
                artikel.Hersteller.Name = openEanResponse.Result.Hersteller ?? string.Empty;
                Log.Info("got new hersteller data for {0}: {1}", artikel.Name, openEanResponse.Result.Hersteller);
            }

            // Name
            if (!TextUtils.HasContent(artikel.Name))
            {
                // Prefers the detailed name over the short name; when both are null the name
                // becomes an empty string.
                artikel.Name = openEanResponse.Result.Detailname ?? openEanResponse.Result.Name ?? string.Empty;
                Log.Info("got new name data for {0}: {1}", artikel.Name, (openEanResponse.Result.Detailname ?? openEanResponse.Result.Name));
            }

            // Asin
            if (!TextUtils.HasContent(artikel.Asin))
            {
                artikel.Asin = openEanResponse.Result.ASIN;
                Log.Info("got new asin data for {0}: {1}", artikel.Name, openEanResponse.Result.ASIN);
            }

            // EAN
            if (!TextUtils.HasContent(artikel.Ean))
            {
                artikel.Ean = openEanResponse.Result.EAN;
                Log.Info("got ean for {0}: {1}", artikel.Name, openEanResponse.Result.EAN);
            }

            // Description
            if (!TextUtils.HasContent(artikel.Beschreibung))
            {
                // The fetched text is HTML-encoded before it is stored; the response parser had
                // HTML-decoded it.
                artikel.Beschreibung = openEanResponse.Result.Beschreibung == null ? null : System.Net.WebUtility.HtmlEncode(openEanResponse.Result.Beschreibung);
                Log.Info("got new description data for {0}: {1}", artikel.Name, openEanResponse.Result.Beschreibung);
            }
            else if (!TextUtils.ConvertUmlaute(HtmlUtils.convertSonderzeichen(artikel.Beschreibung.ToLower().Trim()))
                .Contains(TextUtils.ConvertUmlaute(HtmlUtils.convertSonderzeichen((openEanResponse.Result.Beschreibung ?? string.Empty).ToLower().Trim()))))
            {
                // This branch is reached only when the normalized existing description does not
                // contain the normalized fetched one. Both are lower-cased and trimmed, and their
                // special characters and umlauts are converted. A null fetched description
                // normalizes to an empty string, which is always contained, so it is never
                // appended. The two texts are joined with two line breaks.
                artikel.Beschreibung += "<br><br>" + System.Net.WebUtility.HtmlEncode(openEanResponse.Result.Beschreibung);
                Log.Info("updated description data for {0}: {1}", artikel.Name, openEanResponse.Result.Beschreibung);
            }

            // attribute
            foreach (string attribut in openEanResponse.Result.Attribute)
            {
                // Each flag label from the response becomes an article attribute with the value
                // "ja". An exception from Add is swallowed, and that attribute is skipped.
                ArtikelAttribut a = new ArtikelAttribut();
                a.Titel = attribut;
                a.Wert = "ja";

                try
                {
                    artikel.ArtikelAttribute.Add(a);
                    Log.Info("got new attribute data for {0}: {1}", artikel.Name, attribut);
                }
                catch (Exception)
                {
                }
            }

            TArtikelAttribute attribute = null;
            try
            {
                // Looks up the last-use marker attribute of this connector. A query failure is
                // logged and treated like a missing row, so a new marker is inserted.
                attribute = wawi.Select<TArtikelAttribute>()
                .Where(TArtikelAttribute.Columns.Artikel, artikel.WawiId)
                .Where(TArtikelAttribute.Columns.Name, attributLastUse).ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            if (attribute == null)
            {
                attribute = new TArtikelAttribute();
                attribute.Artikel = Convert.ToInt32(artikel.WawiId);
                attribute.Name = attributLastUse;
                // The date is stored as dd.MM.yyyy, the exact format HasProduktDatenblatt parses;
                // both places must use the same format.
                attribute.Value = DateTime.Now.ToString("dd.MM.yyyy");

                wawi.Insert(attribute);
            }
            else
            {
                attribute.Value = DateTime.Now.ToString("dd.MM.yyyy");
                wawi.Update(attribute).Execute();
            }

            if (TextUtils.HasContent(openEanResponse.Result.Kategorie))
            {
                // Category and subcategory are appended to the search terms with their commas
                // removed and a space as separator. Example: terms "Tee" and category "Getränke,
                // Heiß" give "Tee Getränke Heiß". With empty terms, the category alone is used.
                artikel.Suchbegriffe += (TextUtils.HasContent(artikel.Suchbegriffe) ? " " + openEanResponse.Result.Kategorie.Replace(",", string.Empty) : openEanResponse.Result.Kategorie.Replace(",", string.Empty));
            }

            if (TextUtils.HasContent(openEanResponse.Result.SubKategorie))
            {
                artikel.Suchbegriffe += (TextUtils.HasContent(artikel.Suchbegriffe) ? " " + openEanResponse.Result.SubKategorie.Replace(",", string.Empty) : openEanResponse.Result.SubKategorie.Replace(",", string.Empty));
            }

            // The marker is written before this return, so it is stamped even when SendToWawi
            // later fails to save the article.
            return artikel;
        }

        /// <summary>
        /// Sends to wawi.
        /// </summary>
        /// <param name="wawi">the wawi params</param>
        /// <param name="artikel">the artikel params</param>
        private void SendToWawi(Common.Database.DatabaseConnector wawi, Draderel.Interface.Artikel artikel)
        {
            // Stays null when the lookup fails or finds no row, which skips the article update.
            TArtikel wArtikel = null;

            try
            {
                wArtikel = wawi.Select<TArtikel>()
                    .Where(TArtikel.Columns.ID, artikel.WawiId)
                    .ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            if (wArtikel != null)
            {
                // Reuses the article's existing description row or starts a new one; either way
                // the row is tied to the article id before saving.
                TArtikelBeschreibung beschreibung = wawi.Select<TArtikelBeschreibung>()
                                                        .Where(TArtikelBeschreibung.Columns.Artikel, wArtikel.Id)
                                                        .ExecuteFirst() ?? new TArtikelBeschreibung();

                beschreibung.Artikel = wArtikel.Id;
                beschreibung.Name = artikel.Name;

                // Copies the enriched EAN, search terms and ASIN onto the article row and stamps
                // its modification time.
                wArtikel.Barcode = artikel.Ean;
                wArtikel.Suchbegriffe = artikel.Suchbegriffe;
                wArtikel.ASIN = artikel.Asin;
                beschreibung.Beschreibung = artikel.Beschreibung;
                wArtikel.Mod = DateTime.Now;

                try
                {
                    // Article and description share one try block. A failure while saving the
                    // article skips the description save and the change log entry.
                    wawi.Save(wArtikel);
                    wawi.Save(beschreibung);
                    TLog.ArticleChanged(wawi, artikel, "(Katalogdaten)");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex.Message);
                }
            }

            // If the manufacturer query throws, h keeps this empty non-null instance. No
            // manufacturer row is created then, and LinkHersteller receives this instance.
            THersteller h = new THersteller();
            try
            {
                // artikel.Hersteller is non-null here because verarbeiteResponse creates one when
                // it is missing.
                h = wawi.Select<THersteller>().Where(THersteller.Columns.Name, artikel.Hersteller.Name).ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            // Creates a manufacturer row named after the article's manufacturer when none with
            // that name exists and the name has content; an article without one is linked to it.
            if (h == null && TextUtils.HasContent(artikel.Hersteller.Name))
            {
                h = new THersteller();
                h.Name = artikel.Hersteller.Name;
                try
                {
                    wawi.Save(h);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex.Message);
                }
            }
            // Runs after the manufacturer lookup or creation, whether or not the article row was
            // found above.
            LinkHersteller(wawi, wArtikel, h);

            foreach (ArtikelAttribut a in artikel.ArtikelAttribute)
            {
                // Titles are cut to 44 characters before the lookup and the save, so a lookup
                // matches the names stored by earlier runs. Example: a 50-character title is
                // searched and stored as its first 44 characters.
                a.Titel = a.Titel.Length > 44 ? a.Titel.Substring(0, 44) : a.Titel;

                TAttribut attribut = new TAttribut();
                try
                {
                    // Finds an existing attribute with this title on the article. When none is
                    // found, a new text value and a new attribute are created.
                    attribut = wawi.Select<TAttribut>()
                        .Where(TAttribut.Columns.Artikel, artikel.WawiId)
                        .Where(TAttribut.Columns.Name, a.Titel)
                        .ExecuteFirst();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex.Message);
                }

                if (attribut == null)
                {
                    // The text value row is saved first and then re-read by its Id. The attribute
                    // that links to it is created only when that read returns a row.
                    TTextattr attributValue = new TTextattr();
                    attributValue.Value = a.Wert;
                    try
                    {
                        wawi.Save(attributValue);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex.Message);
                    }

                    TTextattr attributValueExist = new TTextattr();
                    try
                    {
                        attributValueExist = wawi.Select<TTextattr>()
                            .Where(TTextattr.Columns.ID, attributValue.Id).ExecuteFirst();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex.Message);
                    }

                    if (attributValueExist != null)
                    {
                        TAttribut attributeNew = new TAttribut();
                        attributeNew.Artikel = artikel.WawiId;
                        attributeNew.Name = a.Titel;
                        attributeNew.Text = attributValueExist.Id;

                        try
                        {
                            wawi.Save(attributeNew);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex.Message);
                        }
                    }
                }
                else
                {
                    // The attribute already exists. Its text value is updated in place when the
                    // referenced row is found. Otherwise a new text row is saved, re-read by Id,
                    // and the attribute is pointed at it with String set to 0.
                    TTextattr attributValue = new TTextattr();
                    try
                    {
                        attributValue = wawi.Select<TTextattr>()
                            .Where(TTextattr.Columns.ID, attribut.Text).ExecuteFirst();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex.Message);
                    }

                    if (attributValue != null)
                    {
                        attributValue.Value = a.Wert;
                        try
                        {
                            wawi.Save(attributValue);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex.Message);
                        }
                    }
                    else
                    {
                        TTextattr attributValueNew = new TTextattr();
                        attributValueNew.Value = a.Wert;
                        try
                        {
                            wawi.Save(attributValueNew);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex.Message);
                        }

                        TTextattr attributValueExist = new TTextattr();
                        try
                        {
                            attributValueExist = wawi.Select<TTextattr>()
                                .Where(TTextattr.Columns.ID, attributValueNew.Id).ExecuteFirst();
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex.Message);
                        }

                        if (attributValueExist != null)
                        {
                            attribut.Text = attributValueExist.Id;
                            attribut.String = 0;

                            try
                            {
                                wawi.Save(attribut);
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks if the article has a product data sheet
        /// </summary>
        /// <param name="wawi">The wawi params</param>
        /// <param name="artikel">The artikel params</param>
        /// <returns>True or false</returns>
        private bool HasProduktDatenblatt(DatabaseConnector wawi, Interface.Artikel artikel)
        {
            TArtikelAttribute attribute = new TArtikelAttribute();
            try
            {
                attribute = wawi.Select<TArtikelAttribute>()
                .Where(TArtikelAttribute.Columns.Artikel, artikel.WawiId)
                .Where(TArtikelAttribute.Columns.Name, attributLastUse).ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            // With no marker, the article was never enriched, so the method returns false and the
            // article is fetched.
            if (attribute != null)
            {
                // An unparsable marker leaves lastUse at the current time, which every listed
                // interval treats as fresh.
                DateTime lastUse = DateTime.Now;
                try
                {
                    lastUse = DateTime.ParseExact(attribute.Value, "dd.MM.yyyy", null);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex.Message);
                }

                // Returns true, meaning skip, while the marker date plus the interval is at or
                // after now. Example with "month": a marker 20 days old gives a date about ten
                // days ahead, so true. A marker 40 days old gives a past date, so false, and the
                // article is fetched again. "never" skips for good once a marker exists. An
                // unrecognized interval falls through to false, so the article is fetched on every
                // run past the daily gate.
                switch (this.updateIntervall.ToLower())
                {
                    case "never":
                    case "einmalig":
                        return true;
                    case "day":
                    case "täglich":
                        return lastUse.AddDays(1) >= DateTime.Now;
                    case "week":
                    case "wöchentlich":
                        return lastUse.AddDays(7) >= DateTime.Now;
                    case "month":
                    case "monatlich":
                        return lastUse.AddMonths(1) >= DateTime.Now;
                    case "year":
                    case "jährlich":
                        return lastUse.AddYears(1) >= DateTime.Now;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends a request with individual ean.
        /// </summary>
        /// <param name="ean">the ean params</param>
        /// <returns>OpenEanResponse</returns>
        private OpenEanResponse Request(string ean)
        {
            // Looks the product up by EAN and decodes the reply as ISO-8859-1. The OpenEanResponse
            // string constructor then parses the text.
            return new OpenEanResponse(HttpUtils.Get(string.Format("http://openean.kaufkauf.net/?ean={0}&cmd=query&queryid={1}", ean, userID), System.Text.Encoding.GetEncoding("ISO-8859-1")));
        }

        /// <summary>
        /// Sends a request with individual artikel.
        /// </summary>
        /// <param name="artikel">the artikel params</param>
        /// <returns>OpenEanResponseEan</returns>
        private OpenEanResponseEan RequestEan(string artikel)
        {
            // Searches by product name. Control characters are stripped from the name, which is
            // then URL-encoded with the system default encoding and passed through FixEncode. The
            // reply is decoded as ISO-8859-1.
            return new OpenEanResponseEan(HttpUtils.Get(string.Format("http://www.opengtindb.org/rev.php?queryid={0}&cmd=search&product={1}", userID, HtmlUtils.FixEncode(HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(artikel), Encoding.Default))), System.Text.Encoding.GetEncoding("ISO-8859-1")));
        }
    }
}
