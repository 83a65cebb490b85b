/*
 * Fills gaps in shop articles with catalogue data fetched by EAN from a remote service and writes
 * the result into the Wawi database and a local EAN table in the unicorn database. OnCreate reads
 * the shop settings once, and later calls depend on them: the interval string, the three feature
 * flags and the last-check time. For each article, Apply skips the lookup while
 * HasProduktDatenblatt finds a date stamp that is still fresh. Otherwise it sends the request, and
 * VerarbeiteResponse merges the answer into the Artikel and stamps the date. SendToWawi then
 * writes the article rows, description, attributes and manufacturer.
 */
using System;
using System.Collections.Generic;
using Draderel.Addon.Katalogdaten.unicornEAN.Communication;
using Draderel.Addon.Katalogdaten.unicornEAN.Response;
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
using UCrypter = Draderel.Common.Crypter;

namespace Draderel.Addon.Katalogdaten.unicornEAN
{
    /// <summary>
    /// Connector that must see OnCreate before Apply, because Apply and the helpers read the
    /// interval and flags that OnCreate sets.
    /// </summary>
    public class UnicornEanConnector : KatalogDatenConnector
    {
        /// <summary>
        /// Holds a value such as "month" or "wöchentlich". HasProduktDatenblatt compares it
        /// case-insensitively, and OnCreate leaves it non-null.
        /// </summary>
        string updateIntervall;

        /// <summary>
        /// Starts five days in the past, so with no stored check time Apply's one-day test passes
        /// and lookups run.
        /// </summary>
        public DateTime unicornEanLastCheck = DateTime.Now.AddDays(-5);
        public bool unicornEanActive;
        public bool unicornEanActiveDescription;
        public bool unicornEanActiveAttribute;

        #region Constante

        /// <summary>
        /// Name of the Wawi article attribute that stores the last catalogue fetch as dd.MM.yyyy.
        /// VerarbeiteResponse writes it and HasProduktDatenblatt reads it.
        /// </summary>
        private const string attributLastUse = "unicorn|Katalogdaten|last update U";
        private const string Url = "http://storage.example";
        private const string ApiKey = "YOUR_API_KEY";
        #endregion

        public UnicornEanConnector(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {

        }

        public override void OnCreate(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            base.OnCreate(wawi, unicorn);
            // With no interval setting, articles are refetched at most monthly.
            updateIntervall = shopSettings.UnicornEanUpdateIntervall ?? "month";
            // All three flags come from the same setting, so descriptions and attributes are
            // switched on and off together with the connector.
            unicornEanActive = shopSettings.Katalogdaten;
            unicornEanActiveDescription = shopSettings.Katalogdaten;
            unicornEanActiveAttribute = shopSettings.Katalogdaten;
            string lc = shopSettings.UnicornEanLastCheck;
            if (TextUtils.HasContent(lc))
            {
                // DateTime.Parse uses the current culture, the same format that
                // DateTime.Now.ToString() produces when it is stored below.
                unicornEanLastCheck = DateTime.Parse(lc);
            }
            if (unicornEanActive)
            {
                // Only the stored settings get the new time. The field keeps its older value, so
                // Apply in this run still passes its own one-day check.
                if (unicornEanLastCheck <= DateTime.Now.AddDays(-1))
                {
                    // Settings are reloaded from the unicorn database before saving, so only the
                    // check time changes and the rest is kept as stored.
                    ShopSettings s = SettingsConnector.LoadSettings(unicorn, shop);
                    s.UnicornEanLastCheck = DateTime.Now.ToString();
                    SettingsConnector.SaveSettings(unicorn, typeof(UnicornEanConnector).Name, shop, s);
                }
            }
        }

        public override void Apply(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel)
        {
            // Both gates must hold: the connector is active and the last check is more than a day
            // old. Any article with a fresh date stamp is then skipped as well.
            if (unicornEanActive && unicornEanLastCheck < DateTime.Now.AddDays(-1))
            {
                if (!this.HasProduktDatenblatt(wawi, artikel))
                {
                    Request request = new Request(ApiKey, Url, "POST");
                    Dictionary<string, string> parameters = new Dictionary<string, string>();
                    Answer draderelData = null;

                    // Without an EAN no request is sent, draderelData stays null and the article
                    // is left unchanged.
                    if (TextUtils.HasContent(artikel.Ean))
                    {
                        Log.Info("Get draderel Data for Artikel: " + artikel.Name + " / EAN: " + artikel.Ean);
                        parameters.Add("ean", artikel.Ean);
                        draderelData = request.Send("getArtikeldetails", parameters);
                    }

                    // An answer counts only if it has a product name. An empty or name-less
                    // response writes nothing anywhere.
                    if (draderelData != null && draderelData.answer != null && TextUtils.HasContent(draderelData.answer.Produktbezeichnung))
                    {
                        Answers answer = draderelData.answer;
                        // VerarbeiteResponse must run before SendToWawi, because it fills the
                        // Artikel fields and the date-stamp attribute that SendToWawi writes out.
                        artikel = this.VerarbeiteResponse(wawi, artikel, answer);
                        this.SendToWawi(wawi, artikel);
                        // The lookup uses artikel.Ean after merging, which is the EAN that was
                        // sent in the request.
                        UEAN ean = unicorn.Select<UEAN>()
                            .Where(UEAN.Columns.EAN, artikel.Ean)
                            .ExecuteFirst();
                        // A known EAN is only flagged as synced. Its stored texts are not
                        // refreshed from this article.
                        if (ean != null)
                        {
                            ean.Sync = true;
                            unicorn.Save(ean);

                        }
                        else
                        {
                            // A new row holds a snapshot of the merged article and the raw,
                            // undecoded attribute string from the answer.
                            ean = new UEAN();

                            ean.EAN = artikel.Ean;
                            ean.Sync = true;
                            ean.Hersteller = artikel.Hersteller?.Name;
                            ean.Kurzbeschreibung = artikel.KurzBeschreibung;
                            ean.Langbeschreibung = artikel.Beschreibung;
                            ean.MPN = artikel.Mpn;
                            ean.Produktbezeichnung = artikel.Name;
                            ean.Attribute = answer.Attribute;
                            unicorn.Save(ean);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the article needs no fetch yet. That is the case when the date stamp
        /// exists and is still inside the interval, or when the interval is "never"/"einmalig".
        /// With no stamp or an unknown interval it returns false, so the article is fetched.
        /// </summary>
        private bool HasProduktDatenblatt(DatabaseConnector wawi, Artikel artikel)
        {
            TArtikelAttribute attribute = new TArtikelAttribute();
            try
            {
                // If this query throws, attribute keeps the default instance built above. That
                // instance is non-null, so control still reaches the date check.
                attribute = wawi.Select<TArtikelAttribute>()
                    .Where(TArtikelAttribute.Columns.Artikel, artikel.WawiId)
                    .Where(TArtikelAttribute.Columns.Name, UnicornEanConnector.attributLastUse)
                    .ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            if (attribute != null)
            {
                DateTime attributeDate = DateTime.Now;
                try
                {
                    // A value that does not parse leaves attributeDate at now, so every timed
                    // interval counts as fresh and the fetch is skipped.
                    attributeDate = DateTime.ParseExact(attribute.Value, "dd.MM.yyyy", null);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex.Message);
                }
                switch (this.updateIntervall.ToLower())
                {
                    case "never":
                    case "einmalig":
                        return true;

                    case "day":
                    case "täglich":
                        // Example: a stamp from 10 days ago with "week" gives stamp+7, which lies
                        // before now. The result is false and the article is fetched again.
                        return attributeDate.AddDays(1) >= DateTime.Now;

                    case "week":
                    case "wöchentlich":
                        return attributeDate.AddDays(7) >= DateTime.Now;

                    case "month":
                    case "monatlich":
                        // AddMonths keeps the day of month where it can, so "month" means one
                        // calendar month and not a fixed number of days.
                        return attributeDate.AddMonths(1) >= DateTime.Now;

                    case "year":
                    case "jährlich":
                        return attributeDate.AddYears(1) >= DateTime.Now;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the merged Artikel into the Wawi tables. The article row, its description, its
        /// attributes and finally the manufacturer link are handled in that order.
        /// </summary>
        private void SendToWawi(DatabaseConnector wawi, Artikel artikel)
        {
            TArtikel wartikel = null;
            try
            {
                wartikel = wawi.Select<TArtikel>()
                    .Where(TArtikel.Columns.ID, artikel.WawiId)
                    .ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            // Artikel
            if (wartikel != null)
            {

                // Takes the first description row of the article, or starts a new one when none
                // exists.
                TArtikelBeschreibung artikelBeschreibung = wawi.Select<TArtikelBeschreibung>()
                    .Where(TArtikelBeschreibung.Columns.Artikel, wartikel.Id)
                    .ExecuteFirst() ?? new TArtikelBeschreibung();

                artikelBeschreibung.Name = artikel.Name;
                wartikel.HAN = artikel.Mpn;
                wartikel.Barcode = artikel.Ean;
                wartikel.Mod = DateTime.Now;

                // Name, MPN and barcode are always written. Long and short descriptions are
                // written only when the description flag is set.
                if (this.unicornEanActiveDescription)
                {
                    artikelBeschreibung.Beschreibung = artikel.Beschreibung;
                    artikelBeschreibung.KurzBeschreibung = artikel.KurzBeschreibung;
                }

				// The article is saved before the description, which then takes its Artikel key
				// from wartikel.Id.
				wawi.Save(wartikel);

                artikelBeschreibung.Artikel = (int)wartikel.Id;
                wawi.Save(artikelBeschreibung);

                // Logs the change in the Wawi with the marker "(Katalogdaten)".
                TLog.ArticleChanged(wawi, artikel, "(Katalogdaten)");

                // Artikel Attribut
                foreach (ArtikelAttribut attribut in artikel.ArtikelAttribute)
                {
                    // The "last update U" entry passes even when attribute sync is off. Every
                    // other attribute needs the flag.
                    if (this.unicornEanActiveAttribute || attribut.Titel.Equals("last update U"))
                    {
                        TAttribut nAttribut = new TAttribut();
                        try
                        {
                            // Finds an existing attribute by article and title. A title with no
                            // match gives null and takes the insert path below.
                            nAttribut = wawi.Select<TAttribut>()
                                .Where(TAttribut.Columns.Artikel, artikel.WawiId)
                                .Where(TAttribut.Columns.Name, attribut.Titel)
                                .ExecuteFirst();
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex.Message);
                        }

                        if (nAttribut == null)
                        {
                            // A new attribute always stores its value as text. The text row is
                            // written first, and the attribute stores text.Id as its reference.
                            TTextattr text = new TTextattr();
                            text.Value = attribut.Wert;
                            wawi.Insert(text);

                            nAttribut = new TAttribut();
                            nAttribut.Artikel = artikel.WawiId;
                            nAttribut.Name = attribut.Titel;
                            nAttribut.Text = text.Id;
                            wawi.Save(nAttribut);
                        }
                        else
                        {
                            // An existing attribute may point at string, text, int or float value
                            // rows. Each non-zero reference has its row overwritten with the new
                            // value.
                            if (nAttribut.String != 0)
                            {
                                TString s = new TString();
                                try
                                {
                                    s = wawi.Select<TString>()
                                        .Where(TString.Columns.ID, nAttribut.String)
                                        .ExecuteFirst();
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning(ex.Message);
                                }
                                s.Value = attribut.Wert;
                                wawi.Save(s);
                            }
                            // Text is handled before Int and Float. A text row created by their
                            // fallback below is therefore not processed again in this pass.
                            if (nAttribut.Text != 0)
                            {
                                TTextattr t = new TTextattr();
                                try
                                {
                                    t = wawi.Select<TTextattr>()
                                        .Where(TTextattr.Columns.ID, nAttribut.Text)
                                        .ExecuteFirst();
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning(ex.Message);
                                }
                                t.Value = attribut.Wert;
                                wawi.Save(t);
                            }
                            if (nAttribut.Int != 0)
                            {
                                TInt t = new TInt();
                                try
                                {
                                    t = wawi.Select<TInt>()
                                        .Where(TInt.Columns.ID, nAttribut.Int)
                                        .ExecuteFirst();
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning(ex.Message);
                                }
                                try
                                {
                                    // A value such as "12 cm" fails Convert.ToInt64. The catch
                                    // then moves the attribute to a new text row and clears the
                                    // int reference.
                                    long tmp = Convert.ToInt64(attribut.Wert);
                                    t.Value = tmp;
                                    wawi.Save(t);
                                }
                                catch
                                {
                                    TTextattr text = new TTextattr();
                                    text.Value = attribut.Wert;
                                    wawi.Save(text);

                                    nAttribut.Text = text.Id;
                                    nAttribut.Int = 0;

                                    wawi.Save(nAttribut);
                                }
                            }
                            if (nAttribut.Float != 0)
                            {
                                TFloat f = new TFloat();
                                try
                                {
                                    f = wawi.Select<TFloat>()
                                        .Where(TFloat.Columns.ID, nAttribut.Float)
                                        .ExecuteFirst();
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning(ex.Message);
                                }
                                try
                                {
                                    float tmp = (float)Convert.ToDouble(attribut.Wert);
                                    f.Value = tmp;
                                    wawi.Save(f);
                                }
                                catch
                                {
                                    TTextattr text = new TTextattr();
                                    text.Value = attribut.Wert;
                                    wawi.Save(text);

                                    nAttribut.Text = text.Id;
                                    nAttribut.Float = 0;

                                    wawi.Save(nAttribut);
                                }
                            }
                        }
                    }
                }
            }
            // Hersteller
            THersteller h = new THersteller();
            try
            {
                // If this query throws, h keeps the empty instance built above, so no new
                // manufacturer is created below.
                h = wawi.Select<THersteller>()
                    .Where(THersteller.Columns.Name, artikel.Hersteller.Name)
                    .ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }
            // Hersteller speichern falls er nicht existiert, und einem Artikel ohne Hersteller zuordnen
            if (h == null && TextUtils.HasContent(artikel.Hersteller.Name))
            {
                THersteller neu = new THersteller();
                neu.Name = artikel.Hersteller.Name;
                // The assignment inside Save makes h refer to the saved row, which is then passed
                // on to LinkHersteller.
                wawi.Save(h = neu);
            }
            LinkHersteller(wawi, wartikel, h);
        }

        /// <summary>
        /// Merges the answer into the Artikel without replacing values that are already set. Name,
        /// manufacturer, MPN and EAN are filled only when empty. Descriptions are filled or
        /// appended, and attributes are updated or added. It also writes the date stamp straight to
        /// the Wawi and returns the same Artikel instance.
        /// </summary>
        private Artikel VerarbeiteResponse(DatabaseConnector wawi, Artikel artikel, Answers answer)
        {
            // name
            if (!TextUtils.HasContent(artikel.Name))
            {
                artikel.Name = answer.Produktbezeichnung;
                Log.Info("got new name data for {0}: {1}", artikel.Name, answer.Produktbezeichnung);
            }

            // hersteller
            string result = answer.Hersteller;
            if (result != null && result.Contains(","))
            {
                // Keeps only the text before the first comma, so "A, B" becomes "A".
                result = result.Substring(0, result.IndexOf(','));
            }

            if (result != null && !TextUtils.HasContent(artikel.Hersteller?.Name))
            {
                // Creates the Hersteller object when it is missing, so the name can be set.
                // SendToWawi reads artikel.Hersteller.Name directly.
                artikel.Hersteller = artikel.Hersteller ?? new Hersteller();
                artikel.Hersteller.Name = result;
                Log.Info("got new hersteller data for {0}: {1}", artikel.Name, result);
            }

            // mpn
            if (!TextUtils.HasContent(artikel.Mpn))
            {
                artikel.Mpn = answer.MPN;
                Log.Info("got new mpn data for {0}: {1}", artikel.Name, answer.MPN);
            }

            // ean
            if (!TextUtils.HasContent(artikel.Ean))
            {
                artikel.Ean = answer.EAN;
                Log.Info("got ean for {0}: {1}", artikel.Name, answer.EAN);
            }
            // ean ende

            if (this.unicornEanActiveDescription)
            {
                // Langbeschreibung
                if (TextUtils.HasContent(answer.Langbeschreibung) &&
                    !answer.Langbeschreibung.ToLower().Contains("jtl") &&
                    !answer.Langbeschreibung.Contains("siehe") &&
                    !answer.Langbeschreibung.Contains("hallo welt"))
                {
                    if (!TextUtils.HasContent(artikel.Beschreibung))
                    {
                        artikel.Beschreibung = answer.Langbeschreibung;
                        Log.Info("got new description data for {0}: {1}", artikel.Name, answer.Langbeschreibung);
                    }
                    else if (!artikel.Beschreibung.Contains(answer.Langbeschreibung))
                    {
                        // An existing description gets the new text appended after a double HTML
                        // line break, unless it already contains that text. This keeps repeated
                        // fetches from adding the same block twice.
                        artikel.Beschreibung = artikel.Beschreibung + "<br><br>" + answer.Langbeschreibung;
                        Log.Info("updated description data for {0}: {1}", artikel.Name, answer.Langbeschreibung);
                    }
                }
                // Langbeschreibung ende

                // Kurzbeschreibung
                if (TextUtils.HasContent(answer.Kurzbeschreibung) &&
                    !answer.Kurzbeschreibung.ToLower().Contains("jtl") &&
                    !answer.Kurzbeschreibung.Contains("siehe") &&
                    !answer.Kurzbeschreibung.Contains("hallo welt"))
                {
                    if (!TextUtils.HasContent(artikel.KurzBeschreibung))
                    {
                        artikel.KurzBeschreibung = answer.Kurzbeschreibung;
                        Log.Info("got new short description data for {0}: {1}", artikel.Name, answer.Kurzbeschreibung);
                    }
                    else if (!artikel.KurzBeschreibung.Contains(answer.Kurzbeschreibung))
                    {
                        // Same append rule as for the long description, applied to the short one.
                        artikel.KurzBeschreibung = artikel.KurzBeschreibung + "<br><br>" + answer.Kurzbeschreibung;
                        Log.Info("updated short description data for {0}: {1}", artikel.Name, answer.Kurzbeschreibung);
                    }
                }
                // Kurzbeschreibung ende
            }

            // Attribute
            if (TextUtils.HasContent(answer.Attribute))
            {
                // The attribute string is split as key=value pairs joined by '&', with each part
                // URL-decoded. Example: "Farbe=rot&Gr%C3%B6%C3%9Fe=XL" gives Farbe/rot and
                // Größe/XL.
                string[] attributes = answer.Attribute.Split('&');

                foreach (string att in attributes)
                {
                    string[] keyVal = att.Split('=');
                    // Parts without '=' are dropped. Split on '=' keeps only the text up to the
                    // second '=', so "a=b=c" stores "b".
                    if (keyVal.Length > 1)
                    {
                        string key = System.Web.HttpUtility.UrlDecode(keyVal[0]);
                        string val = System.Web.HttpUtility.UrlDecode(keyVal[1]);

                        ArtikelAttribut attribut = new ArtikelAttribut();
                        attribut.Titel = key;
                        attribut.Wert = val;
                        // When the article has no attribute list, the parsed pairs are dropped,
                        // because no list is created here.
                        if (artikel.ArtikelAttribute != null)
                        {
                            try
                            {
                                // FindIndex returns -1 when no title matches. Indexing with -1
                                // throws, and the catch turns that case into an append.
                                int i = artikel.ArtikelAttribute.FindIndex(x => x.Titel == key);
                                artikel.ArtikelAttribute[i].Wert = val;
                            }
                            catch
                            {
                                artikel.ArtikelAttribute.Add(attribut);
                            }
                        }
                    }
                }
            }
            // Attribute ende

            // save attribut last use
            TArtikelAttribute a = new TArtikelAttribute();
            try
            {
                // If this query throws, a keeps the new instance from above. That instance is
                // non-null, so it is saved without the article key and name being set.
                a = wawi.Select<TArtikelAttribute>()
                    .Where(TArtikelAttribute.Columns.Artikel, artikel.WawiId)
                    .Where(TArtikelAttribute.Columns.Name, UnicornEanConnector.attributLastUse)
                    .ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            if (a == null)
            {
                a = new TArtikelAttribute();
                // Convert.ToInt32 throws OverflowException when the WawiId is outside the int
                // range.
                a.Artikel = Convert.ToInt32(artikel.WawiId);
                a.Name = UnicornEanConnector.attributLastUse;
            }
            // Stamps today's date as dd.MM.yyyy, the exact format HasProduktDatenblatt parses. The
            // interval check therefore counts from this fetch.
            a.Value = DateTime.Now.ToString("dd.MM.yyyy");
            wawi.Save(a);
            // Attribut last use Ende

            return artikel;
        }
    }
}
