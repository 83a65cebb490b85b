/*
 * Fills an article with catalogue data fetched by EAN from an external product page and writes the
 * result into the Wawi database. OnCreate reads the shop settings and stores the current time as
 * the last check, at most once a day. Apply then decides per article whether to fetch: the
 * connector must be active, the settings check must be older than one day, the article's
 * date-stamp attribute must not be recent for the configured interval, and the article needs an
 * EAN. On a successful response, verarbeiteResponse merges the manufacturer and features into the
 * article and stamps today's date. SendToWawi then saves article fields, manufacturer and text
 * attributes.
 */
using System;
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

namespace Draderel.Addon.Katalogdaten.codecheck
{
    public class CodecheckConnector : KatalogDatenConnector
    {
        /// <summary>
        /// Name of the per-article attribute whose value holds the date of the last fetch as
        /// dd.MM.yyyy; HasProduktDatenblatt reads it and verarbeiteResponse writes it.
        /// </summary>
        private const string attributLastUse = "unicorn|Katalogdaten|last update C";
        /// <summary>
        /// Starts five days in the past, so that without a stored setting both the OnCreate check
        /// and the Apply check pass.
        /// </summary>
        public DateTime codecheckLastCheck = DateTime.Now.AddDays(-5);
        public bool codecheckActive;
        private string updateIntervall;

        public CodecheckConnector(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
        }

        public override void OnCreate(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            base.OnCreate(wawi, unicorn);
            this.codecheckActive = this.shopSettings.Katalogdaten;
            // A missing interval setting falls back to "month", one of the values
            // HasProduktDatenblatt recognises.
            this.updateIntervall = (this.shopSettings.CodecheckUpdateIntervall ?? "month");
            string text = this.shopSettings.CodecheckLastCheck;
            // The stored text is parsed with DateTime.Parse and the current culture; a value it
            // rejects throws out of OnCreate, since nothing catches it here.
            if (TextUtils.HasContent(text, false))
            {
                this.codecheckLastCheck = DateTime.Parse(text);
            }
            // Only the stored setting is set to now; this instance's field keeps the old value, so
            // it still fetches in this run. A later instance reads the fresh setting and skips
            // fetching until a day has passed. OnCreate compares with <=, while Apply uses <.
            if (this.codecheckActive && this.codecheckLastCheck <= DateTime.Now.AddDays(-1.0))
            {
                ShopSettings.Update(unicorn, this.shop, "CodecheckConnector", delegate (ShopSettings settings)
                {
                    settings.CodecheckLastCheck = Convert.ToString(DateTime.Now);
                });
            }
        }

        public override void Apply(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel)
        {
            // The cheap flag and date checks run first, so the database lookup in
            // HasProduktDatenblatt is made only for an active connector whose last check is more
            // than a day old.
            if (codecheckActive && codecheckLastCheck < DateTime.Now.AddDays(-1.0) && !this.HasProduktDatenblatt(wawi, artikel) && TextUtils.HasContent(artikel.Ean, false) && TextUtils.HasContent(artikel.Ean, false))
            {
                Log.Info("Get Data for Artikel: " + artikel.Name + " / EAN: " + artikel.Ean);
                CodecheckResponse data = this.Request(artikel.Ean);
                if (data.Success == SuccessValue.Success)
                {
                    // verarbeiteResponse must run first: it adds the manufacturer and attributes
                    // that SendToWawi writes, and it stamps the fetch date.
                    artikel = this.verarbeiteResponse(wawi, artikel, data);
                    this.SendToWawi(wawi, artikel);
                }
            }
        }

        /// <summary>
        /// Returns true when the article has a date stamp that is still fresh for the update
        /// interval, so no fetch is needed. It returns false when there is no stamp or the interval
        /// text is unknown. Example with "day": a stamp three days old plus one day lies before
        /// now, so the method returns false and the data is fetched. With "week", the same stamp
        /// plus seven days lies four days ahead, so it returns true.
        /// </summary>
        private bool HasProduktDatenblatt(DatabaseConnector wawi, Artikel artikel)
        {
            TArtikelAttribute tArtikelAttribute = new TArtikelAttribute();
            try
            {
                tArtikelAttribute = wawi.Select<TArtikelAttribute>().Where(TArtikelAttribute.Columns.Artikel, artikel.WawiId).Where(TArtikelAttribute.Columns.Name, attributLastUse).ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }
            if (tArtikelAttribute != null)
            {
                DateTime dateTime = DateTime.Now;
                try
                {
                    // If the stored value does not match dd.MM.yyyy, dateTime stays at now, so
                    // every timed interval counts as fresh and no fetch happens.
                    dateTime = DateTime.ParseExact(tArtikelAttribute.Value, "dd.MM.yyyy", null);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex.Message);
                }
                // The comparison is case-insensitive and accepts English or German names;
                // "never"/"einmalig" means any existing stamp blocks further fetches.
                string text = this.updateIntervall.ToLower();
                switch (text)
                {
                    case "einmalig":
                    case "never":
                        return true;
                    case "day":
                    case "täglich":
                        return dateTime.AddDays(1.0) >= DateTime.Now;
                    case "week":
                    case "wöchentlich":
                        return dateTime.AddDays(7.0) >= DateTime.Now;
                    case "month":
                    case "monatlich":
                        return dateTime.AddMonths(1) >= DateTime.Now;
                    case "year":
                    case "jährlich":
                        return dateTime.AddYears(1) >= DateTime.Now;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the merged article back to Wawi in this order: article row and description, then
        /// manufacturer, then one text attribute per feature. Lookup failures are logged and
        /// treated as not found.
        /// </summary>
        private void SendToWawi(DatabaseConnector wawi, Artikel artikel)
        {
            TArtikel tArtikel = null;
            try
            {
                tArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, artikel.WawiId).ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }
            // If the article row is not found, its fields and description are skipped, but the
            // manufacturer and attributes below are still processed.
            if (tArtikel != null)
            {
                // HAN takes the article's Mpn and Barcode takes its Ean; Mod marks the row as
                // changed now.
                tArtikel.HAN = artikel.Mpn;
                tArtikel.Barcode = artikel.Ean;
                tArtikel.Mod = DateTime.Now;
                wawi.Save(tArtikel);
                // When no description row exists, a new one is saved for the article.
                TArtikelBeschreibung tArtikelBeschreibung = wawi.Select<TArtikelBeschreibung>().Where(TArtikelBeschreibung.Columns.Artikel, tArtikel.Id).ExecuteFirst() ?? new TArtikelBeschreibung();
                tArtikelBeschreibung.Artikel = tArtikel.Id;
                tArtikelBeschreibung.Name = artikel.Name;
                wawi.Save(tArtikelBeschreibung);
                TLog.ArticleChanged(wawi, artikel, "(Katalogdaten)");
            }
            // Manufacturers are matched by exact name. A new one is created only when no row with
            // that name exists and the name has content; an article without one is linked to it.
            THersteller tHersteller = new THersteller();
            try
            {
                tHersteller = wawi.Select<THersteller>().Where(THersteller.Columns.Name, artikel.Hersteller.Name).ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }
            if (tHersteller == null && TextUtils.HasContent(artikel.Hersteller.Name, false))
            {
                wawi.Save(tHersteller = new THersteller
                {
                    Name = artikel.Hersteller.Name
                });
            }
            // Runs whether or not the article row was found above.
            LinkHersteller(wawi, tArtikel, tHersteller);
            foreach (ArtikelAttribut artikelAttribut in artikel.ArtikelAttribute)
            {
                // Titles are cut to 44 characters before lookup and storage; a 50-character title
                // keeps its first 44. Two titles that share those 44 characters therefore map to
                // the same attribute.
                artikelAttribut.Titel = ((artikelAttribut.Titel.Length > 44) ? artikelAttribut.Titel.Substring(0, 44) : artikelAttribut.Titel);
                TAttribut tAttribut = new TAttribut();
                try
                {
                    tAttribut = wawi.Select<TAttribut>().Where(TAttribut.Columns.Artikel, artikel.WawiId).Where(TAttribut.Columns.Name, artikelAttribut.Titel).ExecuteFirst();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex.Message);
                }
                // No attribute with this title exists yet for the article, so a text row is
                // created and a new attribute points to it through Text.
                if (tAttribut == null)
                {
                    // Inserts the text value first, then reads the new row back by its id.
                    TTextattr neuerTextattr = new TTextattr
                    {
                        Value = artikelAttribut.Wert
                    };
                    wawi.Save(neuerTextattr);
                    TTextattr tTextattr = new TTextattr();
                    try
                    {
                        tTextattr = wawi.Select<TTextattr>().Where(TTextattr.Columns.ID, neuerTextattr.Id).ExecuteFirst();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex.Message);
                    }
                    if (tTextattr != null)
                    {
                        wawi.Save(new TAttribut
                        {
                            Artikel = artikel.WawiId,
                            Name = artikelAttribut.Titel,
                            Text = tTextattr.Id
                        });
                    }
                }
                else
                {
                    // The attribute exists: its referenced text row is updated in place with the
                    // new value.
                    TTextattr vorhandenerTextattr = new TTextattr();
                    try
                    {
                        vorhandenerTextattr = wawi.Select<TTextattr>().Where(TTextattr.Columns.ID, tAttribut.Text).ExecuteFirst();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex.Message);
                    }
                    if (vorhandenerTextattr != null)
                    {
                        vorhandenerTextattr.Value = artikelAttribut.Wert;
                        wawi.Save(vorhandenerTextattr);
                    }
                    else
                    {
                        // The attribute points to a text row that cannot be found, so a new text
                        // row is created. The attribute is repointed to it, and String is set to
                        // 0.
                        TTextattr neuerTextattr = new TTextattr
                        {
                            Value = artikelAttribut.Wert
                        };
                        wawi.Save(neuerTextattr);
                        TTextattr gespeicherterTextattr = new TTextattr();
                        try
                        {
                            gespeicherterTextattr = wawi.Select<TTextattr>().Where(TTextattr.Columns.ID, neuerTextattr.Id).ExecuteFirst();
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex.Message);
                        }
                        if (gespeicherterTextattr != null)
                        {
                            tAttribut.Text = gespeicherterTextattr.Id;
                            tAttribut.String = 0L;
                            wawi.Save(tAttribut);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the response data to the article and records today's date in the stamp attribute.
        /// Features are always appended; the manufacturer is set only when it is missing.
        /// </summary>
        private Artikel verarbeiteResponse(DatabaseConnector wawi, Artikel artikel, CodecheckResponse codecheckResponse)
        {
            if (!TextUtils.HasContent(artikel.Hersteller?.Name, false))
            {
                artikel.Hersteller = artikel.Hersteller ?? new Hersteller();
                // If the response has no manufacturer, the name becomes an empty string, and
                // SendToWawi will then not create a manufacturer row.
                artikel.Hersteller.Name = (codecheckResponse.Result.Hersteller ?? string.Empty);
                Log.Info("got new hersteller data for {0}: {1}", new object[]
                {
                    artikel.Name,
                    codecheckResponse.Result.Hersteller
                });
            }
            foreach (Feature current in codecheckResponse.Result.ProductFeature)
            {
                ArtikelAttribut item = new ArtikelAttribut
                {
                    Titel = current.Key,
                    Wert = current.Value
                };
                try
                {
                    // An exception from Add is swallowed, so one failing entry does not stop the
                    // remaining features.
                    artikel.ArtikelAttribute.Add(item);
                    Log.Info("got new attribute data for {0}: {1}", new object[]
                    {
                        artikel.Name,
                        string.Format("{0}: {1}", current.Key, current.Value)
                    });
                }
                catch (Exception)
                {
                }
            }
            TArtikelAttribute tArtikelAttribute = new TArtikelAttribute();
            try
            {
                tArtikelAttribute = wawi.Select<TArtikelAttribute>().Where(TArtikelAttribute.Columns.Artikel, artikel.WawiId).Where(TArtikelAttribute.Columns.Name, attributLastUse).ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }
            // A new stamp row is created only when none exists; otherwise the existing row's value
            // is overwritten.
            if (tArtikelAttribute == null)
            {
                tArtikelAttribute = new TArtikelAttribute();
                tArtikelAttribute.Artikel = Convert.ToInt32(artikel.WawiId);
                tArtikelAttribute.Name = attributLastUse;
            }
            // The format must match the ParseExact pattern in HasProduktDatenblatt, or later
            // freshness checks will treat the stamp as now.
            tArtikelAttribute.Value = DateTime.Now.ToString("dd.MM.yyyy");
            wawi.Save(tArtikelAttribute);
            return artikel;
        }

        /// <summary>
        /// Fetches the search page for the EAN as UTF-8 text and passes the raw page to
        /// CodecheckResponse for parsing.
        /// </summary>
        private CodecheckResponse Request(string ean)
        {
            return new CodecheckResponse(HttpUtils.Get("http://www.codecheck.info/product.search?q=" + ean, System.Text.Encoding.UTF8));
        }
    }
}
