/*
 * Fills shop articles with catalogue data from the Icecat XML service and writes the result into
 * the Wawi database. OnCreate reads the shop settings and, when the stored last check is at least
 * a day old, saves a new last-check time. Apply then decides for each article whether a fetch is
 * due. It queries Icecat by EAN and then by MPN plus vendor, each in the preferred language with
 * an English retry. A successful response is merged into the Artikel by VerarbeiteResponse, which
 * also downloads pictures and stamps a per-article date attribute; SendToWawi then saves the
 * merged article, vendor, attributes and pictures. Request and HttpGet build the query URL and
 * download the response with credentials.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;
using Draderel.Wawi.JTL.Table;
using TAttribut = Draderel.Wawi.JTL.Table.TAttribut;
using THersteller = Draderel.Wawi.JTL.Table.THersteller;
using Draderel.Wawi.JTL.NewTable;
using System.IO;
using System.Net;
using Draderel.Common.Logging;

namespace Draderel.Addon.Katalogdaten.icecat
{
    /// <summary>
    /// Catalogue data connector for one shop. OnCreate must run before Apply, because Apply and its
    /// helpers read the language, interval and feature flags that OnCreate loads from the shop
    /// settings.
    /// </summary>
    public class IcecatConnector : KatalogDatenConnector
    {
        /// <summary>
        /// Optional full-account credentials from the shop settings. Request uses them only when
        /// both are non-empty; otherwise it falls back to the fixed pair below.
        /// </summary>
        private string fullUsername;
        private string fullPassword;
        /// <summary>
        /// Language code sent as the lang parameter. It defaults to "de", and the setting value
        /// "german" in any case is mapped to "de". When it is "en", Apply makes no English retry.
        /// </summary>
        private string preferedLanguage;
        /// <summary>
        /// Interval name, matched case-insensitively in hasProduktDatenblatt; defaults to "month".
        /// English and German spellings are accepted. Any other value makes every article due on
        /// each Apply.
        /// </summary>
        private string updateIntervall;

        /// <summary>
        /// Fallback credentials that Request uses when the full credentials are incomplete.
        /// </summary>
        private const string NormalUsername = "<ICECAT_USERNAME>";
        private const string NormalPassword = "<ICECAT_PASSWORD>";

        /// <summary>
        /// OnCreate sets all four switches from the single Katalogdaten setting, so they start out
        /// on or off together. icecatActive gates Apply; the other three gate pictures,
        /// descriptions and attributes in both VerarbeiteResponse and SendToWawi.
        /// </summary>
        public bool icecatActive = false;
        public bool icecatActiveDescription = false;
        public bool icecatActiveAttribute = false;
        public bool icecatActivePicture = false;

        /// <summary>
        /// Starts five days in the past, so without a stored last-check value the one-day gate in
        /// OnCreate and Apply is already passed.
        /// </summary>
        public DateTime icecatLastCheck = DateTime.Now.AddDays(-5);

        /// <summary>
        /// Name of the per-article attribute that holds the date of the last successful fetch as
        /// dd.MM.yyyy. VerarbeiteResponse writes it and hasProduktDatenblatt reads it.
        /// </summary>
        private const string attributLastUse = "unicorn|Katalogdaten|last update I";

        public IcecatConnector(UShop shop, ShopSettings shopSettings) : base(shop, shopSettings)
        {
        }

        public override void OnCreate(DatabaseConnector wawi, DatabaseConnector unicorn)
        {
            base.OnCreate(wawi, unicorn);
            this.fullUsername = this.shopSettings.IcecatFullUsername;
            this.fullPassword = this.shopSettings.IcecatFullPassword;
            this.preferedLanguage = this.shopSettings.IcecatPreferedLanguage ?? "de";
            if (this.preferedLanguage.ToLower().Equals("german"))
            {
                this.preferedLanguage = "de";
            }
            this.updateIntervall = this.shopSettings.IcecatUpdateIntervall ?? "month";

            this.icecatActive = this.shopSettings.Katalogdaten;
            this.icecatActiveDescription = this.shopSettings.Katalogdaten;
            this.icecatActiveAttribute = this.shopSettings.Katalogdaten;
            this.icecatActivePicture = this.shopSettings.Katalogdaten;

            // A stored last-check timestamp replaces the five-day-old default. DateTime.Parse
            // reads it with the current culture, the same culture DateTime.Now.ToString() uses
            // when the value is written below.
            String lastCheck = this.shopSettings.IcecatLastCheck;
            if (TextUtils.HasContent(lastCheck))
            {
                this.icecatLastCheck = DateTime.Parse(lastCheck);
            }

            if (this.icecatActive)
            {
                // When the last check is at least a day old, the current time is saved as the new
                // last check. The field icecatLastCheck keeps its old value, so this instance
                // still passes the gate in Apply. A later instance that reads the stored value
                // skips Apply until another day has passed. Example: a stored value 30 hours old
                // is replaced by now, and this run still fetches.
                if (this.icecatLastCheck <= DateTime.Now.AddDays(-1))
                {
                    // A fresh copy of the settings is loaded and saved instead of
                    // this.shopSettings; only its last-check value is changed.
                    ShopSettings shopSettings = SettingsConnector.LoadSettings(unicorn, this.shop);
                    shopSettings.IcecatLastCheck = DateTime.Now.ToString();
                    SettingsConnector.SaveSettings(unicorn, typeof(IcecatConnector).Name, this.shop, shopSettings);
                }
            }
        }

        public override void Apply(DatabaseConnector wawi, DatabaseConnector unicorn, Artikel artikel)
        {
            // Nothing happens when the connector is off or the last check is less than a day old.
            // With the default field value this gate is open.
            if (!this.icecatActive || this.icecatLastCheck >= DateTime.Now.AddDays(-1))
            {
                return;
            }
            // A fetch is tried only when hasProduktDatenblatt says the article's data is not
            // current and the article has either an EAN or an MPN together with a vendor object.
            if (!this.hasProduktDatenblatt(wawi, artikel) && (TextUtils.HasContent(artikel.Ean) || (TextUtils.HasContent(artikel.Mpn) && artikel.Hersteller != null)))
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();

                // The EAN lookup comes first. After a successful response the data is merged and
                // sent to Wawi and the method returns, so later lookups run only after failures.
                if (TextUtils.HasContent(artikel.Ean))
                {
                    Log.Info("Get icecat Data for Artikel: " + artikel.Name + " / EAN: " + artikel.Ean);
                    parameters["ean_upc"] = artikel.Ean;
                    parameters["lang"] = this.preferedLanguage;

                    // Request passes on WebExceptions other than 401 and 404. Such an exception
                    // leaves Apply without trying the remaining lookups.
                    IcecatResponse response = this.Request(parameters);
                    if (response.Success == SuccessValue.Success)
                    {
                        artikel = this.VerarbeiteResponse(wawi, artikel, response);
                        this.SendToWawi(wawi, artikel);
                        return;
                    }
                    else
                    {
                        // The English retry reuses the same parameters and replaces only lang. It
                        // is skipped when the preferred language already is "en".
                        if (!this.preferedLanguage.Equals("en"))
                        {
                            parameters["lang"] = "en";
                            response = this.Request(parameters);
                            if (response.Success == SuccessValue.Success)
                            {
                                artikel = this.VerarbeiteResponse(wawi, artikel, response);
                                this.SendToWawi(wawi, artikel);
                                return;
                            }
                        }
                    }

                    // A new dictionary drops ean_upc, so the MPN query carries only prod_id,
                    // vendor and lang.
                    parameters = new Dictionary<string, object>();
                }

                // Reached when the article has no EAN or both EAN attempts failed. The vendor name
                // is sent exactly as it stands in artikel.Hersteller.
                if (TextUtils.HasContent(artikel.Mpn) && artikel.Hersteller != null)
                {
                    System.Console.WriteLine("Get icecat Data for Artikel: " + artikel.Name + " / MPN: " + artikel.Mpn + " Producer: " + artikel.Hersteller.Name);
                    parameters["prod_id"] = artikel.Mpn;
                    parameters["vendor"] = artikel.Hersteller.Name;
                    parameters["lang"] = this.preferedLanguage;
                    
                    IcecatResponse response = this.Request(parameters);
                    if (response.Success == SuccessValue.Success)
                    {
                        artikel = this.VerarbeiteResponse(wawi, artikel, response);
                        this.SendToWawi(wawi, artikel);
                        return;
                    }
                    else
                    {
                        // Same English retry as for the EAN lookup.
                        if (!this.preferedLanguage.Equals("en"))
                        {
                            parameters["lang"] = "en";
                            response = this.Request(parameters);
                            if (response.Success == SuccessValue.Success)
                            {
                                artikel = this.VerarbeiteResponse(wawi, artikel, response);
                                this.SendToWawi(wawi, artikel);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the article's stored fetch date is still inside the configured
        /// interval, which makes Apply skip the article. Returns false when no date attribute
        /// exists or the interval name is not recognised, so such articles are fetched on every
        /// Apply.
        /// </summary>
        private bool hasProduktDatenblatt(DatabaseConnector wawi, Artikel artikel)
        {
            TArtikelAttribute attribute = new TArtikelAttribute();

            // If the query throws, attribute keeps the empty instance created above. That instance
            // is not null, so the interval check below still runs.
            try
            {
                attribute = wawi.Select<TArtikelAttribute>()
                        .Where(TArtikelAttribute.Columns.Artikel, artikel.WawiId)
                        .Where(TArtikelAttribute.Columns.Name, attributLastUse)
                        .ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            if (attribute != null)
            {
                // If the stored value cannot be parsed as dd.MM.yyyy, lastCheck stays at now.
                // Every recognised interval then counts the data as current.
                DateTime lastCheck = DateTime.Now;

                try
                {
                    lastCheck = DateTime.ParseExact(attribute.Value, "dd.MM.yyyy", null);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex.Message);
                }

                // ParseExact gives midnight of the stored day, so each window is counted from that
                // midnight. Example with "week": an article stamped on some day stays current
                // until midnight seven days later, and is fetched again after that.
                switch (this.updateIntervall.ToLower())
                {
                    // "never" and "einmalig" mean an article that has been stamped once is not
                    // fetched again.
                    case "never":
                    case "einmalig":
                        return true;
                    case "day":
                    case "täglich":
                        return lastCheck.AddDays(1) >= DateTime.Now;
                    case "week":
                    case "wöchentlich":
                        return lastCheck.AddDays(7) >= DateTime.Now;
                    case "month":
                    case "monatlich":
                        return lastCheck.AddMonths(1) >= DateTime.Now;
                    case "year":
                    case "jährlich":
                        return lastCheck.AddYears(1) >= DateTime.Now;
                    default:
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the merged article back to Wawi: article and description rows, vendor, text
        /// attributes and pictures, each part guarded by its feature flag. When a select fails, the
        /// error is logged and the variable keeps its initial value. That value is null for the
        /// article but a new, empty row for the vendor, attribute and text lookups.
        /// </summary>
        private void SendToWawi(DatabaseConnector wawi, Artikel artikel)
        {
            TArtikel wawi_artikel = null;
            try
            {   
                wawi_artikel = wawi.Select<TArtikel>()
                        .Where(TArtikel.Columns.ID, artikel.WawiId)
                        .ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }
            // The article's first description row is updated. A new row is created when none
            // exists or when the article itself was not found.
            TArtikelBeschreibung wawi_beschreibung = (wawi_artikel != null
                ? wawi.Select<TArtikelBeschreibung>()
                    .Where(TArtikelBeschreibung.Columns.Artikel, wawi_artikel.Id)
                    .ExecuteFirst()
                : null) ?? new TArtikelBeschreibung();

            // Article and description rows are written only when the Wawi article exists. Name,
            // HAN and barcode take the merged values; the description texts are copied only when
            // icecatActiveDescription is set.
            if (wawi_artikel != null)
            {
                wawi_beschreibung.Artikel = wawi_artikel.Id;
                wawi_beschreibung.Name = artikel.Name;
                wawi_artikel.HAN = artikel.Mpn;
                wawi_artikel.Barcode = artikel.Ean;
                wawi_artikel.Mod = DateTime.Now;
                if (this.icecatActiveDescription)
                {
                    wawi_beschreibung.Beschreibung = artikel.Beschreibung;
                    wawi_beschreibung.KurzBeschreibung = artikel.KurzBeschreibung;
                }

                wawi.Save(wawi_artikel);
                wawi.Save(wawi_beschreibung);

                TLog.ArticleChanged(wawi, artikel, "(Katalogdaten)");
            }

            // If this lookup throws, the new empty THersteller stays non-null. No vendor is then
            // created, and that empty row is passed to LinkHersteller.
            THersteller wawi_hersteller = new THersteller();
            try
            {
                wawi_hersteller = wawi.Select<THersteller>()
                        .Where(THersteller.Columns.Name, artikel.Hersteller.Name)
                        .ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }
            // A vendor with a name that is not yet known is created; an article without a vendor
            // is linked to it.
            if (wawi_hersteller == null && TextUtils.HasContent(artikel.Hersteller.Name))
            {
                THersteller hersteller = new THersteller();
                hersteller.Name = artikel.Hersteller.Name;
                wawi.Save(wawi_hersteller = hersteller);
            }
            LinkHersteller(wawi, wawi_artikel, wawi_hersteller);

            if (this.icecatActiveAttribute)
            {
                // Each merged attribute is mirrored to a TAttribut row, keyed by article and name.
                // Its value lives in a separate TTextattr row that the Text column references.
                foreach (ArtikelAttribut attribut in artikel.ArtikelAttribute)
                {
                    // Titles are cut to 44 characters before the lookup, and the cut title is
                    // written back into the Artikel object. Example: a 50-character title is
                    // matched and stored as its first 44 characters.
                    attribut.Titel = attribut.Titel.Length > 44 ? attribut.Titel.Substring(0, 44) : attribut.Titel;

                    TAttribut wawi_attribut = new TAttribut();
                    try
                    {   
                        wawi_attribut = wawi.Select<TAttribut>()
                            .Where(TAttribut.Columns.Artikel, artikel.WawiId)
                            .Where(TAttribut.Columns.Name, attribut.Titel)
                            .ExecuteFirst();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex.Message);
                    }

                    if (wawi_attribut == null)
                    {
                        // Attribute doesnt exist
                        
                        TTextattr textattr_wert = new TTextattr();
                        textattr_wert.Value = attribut.Wert;
                        // The value is saved first and then read back by its own Id for the
                        // attribute row.
                        wawi.Save(textattr_wert);
                        TTextattr textattr = new TTextattr();
                        try
                        {
                            textattr = wawi.Select<TTextattr>()
                                .Where(TTextattr.Columns.ID, textattr_wert.Id)
                                .ExecuteFirst();
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex.Message);
                        }
                        
                        // The attribute row is created only when the text row just saved could be
                        // read back by its Id.
                        if (textattr != null)
                        {
                            TAttribut new_wawi_attribut = new TAttribut();
                            new_wawi_attribut.Artikel = artikel.WawiId;
                            new_wawi_attribut.Name = attribut.Titel;
                            new_wawi_attribut.Text = textattr.Id;
                            wawi.Save(new_wawi_attribut);
                        }
                    }
                    else
                    {
                        // Attribute does exist
                        TTextattr textattr = new TTextattr();

                        try
                        {
                            textattr = wawi.Select<TTextattr>()
                                .Where(TTextattr.Columns.ID, wawi_attribut.Text)
                                .ExecuteFirst();
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex.Message);
                        }
                        
                        // An existing text row is overwritten in place. If the referenced row is
                        // gone, a new text row is saved and the attribute is pointed at it, with
                        // String set to 0.
                        if (textattr != null)
                        {
                            textattr.Value = attribut.Wert;
                            wawi.Save(textattr);
                        }
                        else
                        {
                            TTextattr textattr_wert = new TTextattr();
                            textattr_wert.Value = attribut.Wert;
                            wawi.Save(textattr_wert);
                            TTextattr new_textattr = new TTextattr();
                            
                            try
                            {
                                new_textattr = wawi.Select<TTextattr>()
                                    .Where(TTextattr.Columns.ID, textattr_wert.Id)
                                    .ExecuteFirst();
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex.Message);
                            }
                            
                            if (new_textattr != null)
                            {
                                wawi_attribut.Text = new_textattr.Id;
                                wawi_attribut.String = 0;
                                wawi.Save(wawi_attribut);
                            }
                        }
                    }
                }
            }
            // A picture is added only when it has bytes and the article has no picture with the
            // same Size value. Size comes from VerarbeiteResponse in units of 1024. So the same
            // download is not inserted twice on later runs, and a different picture with an equal
            // Size is skipped as well.
            if (this.icecatActivePicture)
            {
                foreach (ArtikelBild bild in artikel.ArtikelBilder)
                {
                    if (bild.Image != null && bild.Image.Length > 0 && wawi.Select<TArtikelBildFull>().Where(TArtikelBildFull.Columns.Artikel, artikel.WawiId).Where(TArtikelBildFull.Columns.Size, Convert.ToInt32(bild.Size)).ExecuteFirst() == null)
                    {
                        TArtikelBildFull artikelBildFull = new TArtikelBildFull();
                        artikelBildFull.Artikel = Convert.ToInt32(artikel.WawiId);
                        artikelBildFull.Path = String.Empty;
                        artikelBildFull.Pict = bild.Image;
                        artikelBildFull.Size = Convert.ToInt32(bild.Size);
                        artikelBildFull.DelInet = "N";
                        artikelBildFull.Inet = "N";
                        artikelBildFull.Mod = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        artikelBildFull.MainArtikelBild = 0;

                        // When the article already has pictures, the new one gets the number after
                        // the current maximum. Example: existing numbers 1 and 2 give Nr 3.
                        // Convert.ToByte throws OverflowException once that maximum is 255 or
                        // more.
                        if (wawi.Select<TArtikelBildFull>().Where(TArtikelBildFull.Columns.Artikel, artikel.WawiId).ExecuteFirst() != null)
                        {
                            long maxNr = wawi.AggregateFunction<TArtikelBildFull>().Max(TArtikelBildFull.Columns.Nr)
                                                                             .Where(TArtikelBildFull.Columns.Artikel, artikel.WawiId)
                                                                             .ExecuteInt64();

                            if (maxNr > 0)
                            {
                                artikelBildFull.Nr = Convert.ToByte(maxNr + 1);
                            }
                            else
                            {
                                artikelBildFull.Nr = 1;
                            }

                            // The internet slot is the first of "01", "02" and "03" that the
                            // article does not use yet. When all three are taken it is left empty.
                            if (wawi.Select<TArtikelBildFull>().Where(TArtikelBildFull.Columns.Artikel, artikel.WawiId).Where(TArtikelBildFull.Columns.InetPict, "01").ExecuteFirst() == null)
                            {
                                artikelBildFull.InetPict = "01";
                            }
                            else if (wawi.Select<TArtikelBildFull>().Where(TArtikelBildFull.Columns.Artikel, artikel.WawiId).Where(TArtikelBildFull.Columns.InetPict, "02").ExecuteFirst() == null)
                            {
                                artikelBildFull.InetPict = "02";
                            }
                            else if (wawi.Select<TArtikelBildFull>().Where(TArtikelBildFull.Columns.Artikel, artikel.WawiId).Where(TArtikelBildFull.Columns.InetPict, "03").ExecuteFirst() == null)
                            {
                                artikelBildFull.InetPict = "03";
                            }
                            else
                            {
                                artikelBildFull.InetPict = String.Empty;
                            }
                        }
                        else
                        {
                            // The first picture of an article gets number 1 and slot "01".
                            artikelBildFull.Nr = 1;
                            artikelBildFull.InetPict = "01";
                        }

                        wawi.Insert(artikelBildFull);
                    }
                }
            }
        }

        /// <summary>
        /// Downloads a picture through the default proxy and returns its bytes. It returns null
        /// when the request throws, the status is not 200, 301 or 302, or the content type does not
        /// start with "image". Callers keep the null Image, and SendToWawi later skips such
        /// pictures.
        /// </summary>
        private byte[] DownloadRemoteImageFile(string uri)
        {
            System.Console.WriteLine("Download Artikelbild from " + uri);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);

            request.Proxy = ProxyUtils.DefaultProxy;

            HttpWebResponse response;

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception)
            {
                System.Console.WriteLine("No Picture found on " + uri);
                return null;
            }


            if ((response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.MovedPermanently || response.StatusCode == HttpStatusCode.Found) &&
                response.ContentType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
            {
                // if the remote file was found, download it
                byte[] test = new byte[16 * 1024];
                // The body is copied into memory in 16 KiB chunks until Read returns 0.
                using (Stream inputStream = response.GetResponseStream())
                using (MemoryStream outputStream = new MemoryStream())
                {
                    int bytesRead;
                    while ((bytesRead = inputStream.Read(test, 0, test.Length)) > 0)
                    {
                        outputStream.Write(test, 0, bytesRead);
                    }
                    System.Console.WriteLine("Download finished");
                    return outputStream.ToArray();
                }
            }
            else
            {
                response.Close();
                System.Console.WriteLine("No Picture found on " + uri);
                return null;
            }
        }

        /// <summary>
        /// Merges one successful Icecat response into the article and returns the same object. Name
        /// and vendor name are filled only when empty. Descriptions are filled when empty and
        /// otherwise extended, and MPN and EAN are replaced whenever they differ. Pictures and
        /// features are added to the article's lists. Last, the per-article date attribute is set
        /// to today even when nothing else changed; hasProduktDatenblatt reads that value later.
        /// </summary>
        private Artikel VerarbeiteResponse(DatabaseConnector wawi, Artikel artikel, IcecatResponse icecatResponse)
        {
            if (!TextUtils.HasContent(artikel.Name))
            {
                artikel.Name = icecatResponse.Result.Name;
                Log.Info("got new name data for {0}: {1}", artikel.Name, icecatResponse.Result.Name);
            }

            if (!TextUtils.HasContent(artikel.Hersteller?.Name))
            {
                artikel.Hersteller = artikel.Hersteller ?? new Hersteller();
                // The vendor name is the title with every occurrence of the product name removed.
                // Example: title "Foo Bar 10" with name "Bar 10" gives "Foo ", trailing space
                // included.
                artikel.Hersteller.Name = icecatResponse.Result.Title.Replace(icecatResponse.Result.Name, String.Empty);
                Log.Info("got new hersteller data for {0}: {1}", artikel.Name, icecatResponse.Result.Title.Replace(icecatResponse.Result.Name, String.Empty));
            }

            // Icecat's MPN and EAN take precedence: any article value that differs from the
            // response is replaced.
            if (artikel.Mpn == null || !artikel.Mpn.Equals(icecatResponse.Result.ProdId))
            {
                artikel.Mpn = icecatResponse.Result.ProdId;
                Log.Info("got new mpn data for {0}: {1}", artikel.Name, icecatResponse.Result.ProdId);
            }

            if (artikel.Ean == null || !artikel.Ean.Equals(icecatResponse.Result.EAN))
            {
                artikel.Ean = icecatResponse.Result.EAN;
                Log.Info("got new ean data for {0}: {1}", artikel.Name, icecatResponse.Result.EAN);
            }

            // At most one main picture is taken: the first of HighPic, Pic500x500, LowPic and
            // ThumbPic whose URL is set, is not "0", and whose size value is above 0 and below
            // 2936013. Size is stored as that value divided by 1024 with integer division, so
            // 1048576 gives 1024 and 1000 gives 0.
            if (this.icecatActivePicture)
            {
                if (TextUtils.HasContent(icecatResponse.Result.HighPic) && !icecatResponse.Result.HighPic.Equals("0") &&
                    Convert.ToInt64(icecatResponse.Result.HighPicSize) > 0 && Convert.ToInt64(icecatResponse.Result.HighPicSize) < 2936013)
                {
                    Log.Info("got new picture for {0}", artikel.Name);
                    ArtikelBild artikelBild = new ArtikelBild();
                    // Only a picture added to an empty list is marked auto-visible and default;
                    // later pictures keep their defaults.
                    if (artikel.ArtikelBilder == null || artikel.ArtikelBilder.Count == 0)
                    {
                        artikelBild.AutoVisible = true;
                        artikelBild.DefaultImage = true;
                    }
                    artikelBild.Size = Convert.ToInt64(icecatResponse.Result.HighPicSize) / 1024;
                    artikelBild.LastChange = DateTime.Now;
                    // The download happens here. A failed download still adds a picture, with a
                    // null Image and its URL set.
                    artikelBild.Image = this.DownloadRemoteImageFile(icecatResponse.Result.HighPic);
                    artikelBild.Url = icecatResponse.Result.HighPic;

                    artikel.ArtikelBilder.Add(artikelBild);
                }
                else if (TextUtils.HasContent(icecatResponse.Result.Pic500x500) && !icecatResponse.Result.Pic500x500.Equals("0") &&
                         Convert.ToInt64(icecatResponse.Result.Pic500x500Size) > 0 && Convert.ToInt64(icecatResponse.Result.Pic500x500Size) < 2936013)
                {
                    Log.Info("got new picture for {0}", artikel.Name);
                    ArtikelBild artikelBild = new ArtikelBild();
                    if (artikel.ArtikelBilder == null || artikel.ArtikelBilder.Count == 0)
                    {
                        artikelBild.AutoVisible = true;
                        artikelBild.DefaultImage = true;
                    }
                    artikelBild.Size = Convert.ToInt64(icecatResponse.Result.Pic500x500Size) / 1024;
                    artikelBild.LastChange = DateTime.Now;
                    artikelBild.Image = this.DownloadRemoteImageFile(icecatResponse.Result.Pic500x500);
                    artikelBild.Url = icecatResponse.Result.Pic500x500;

                    artikel.ArtikelBilder.Add(artikelBild);
                }
                else if (TextUtils.HasContent(icecatResponse.Result.LowPic) && !icecatResponse.Result.LowPic.Equals("0") &&
                         Convert.ToInt64(icecatResponse.Result.LowPicSize) > 0 && Convert.ToInt64(icecatResponse.Result.LowPicSize) < 2936013)
                {
                    Log.Info("got new picture for {0}", artikel.Name);
                    ArtikelBild artikelBild = new ArtikelBild();
                    if (artikel.ArtikelBilder == null || artikel.ArtikelBilder.Count == 0)
                    {
                        artikelBild.AutoVisible = true;
                        artikelBild.DefaultImage = true;
                    }
                    artikelBild.Size = Convert.ToInt64(icecatResponse.Result.LowPicSize) / 1024;
                    artikelBild.LastChange = DateTime.Now;
                    artikelBild.Image = this.DownloadRemoteImageFile(icecatResponse.Result.LowPic);
                    artikelBild.Url = icecatResponse.Result.LowPic;

                    artikel.ArtikelBilder.Add(artikelBild);
                }
                else if (TextUtils.HasContent(icecatResponse.Result.ThumbPic) && !icecatResponse.Result.ThumbPic.Equals("0") &&
                         Convert.ToInt64(icecatResponse.Result.ThumbPicSize) > 0 && Convert.ToInt64(icecatResponse.Result.ThumbPicSize) < 2936013)
                {
                    Log.Info("got new picture for {0}", artikel.Name);
                    ArtikelBild artikelBild = new ArtikelBild();
                    if (artikel.ArtikelBilder == null || artikel.ArtikelBilder.Count == 0)
                    {
                        artikelBild.AutoVisible = true;
                        artikelBild.DefaultImage = true;
                    }
                    artikelBild.Size = Convert.ToInt64(icecatResponse.Result.ThumbPicSize) / 1024;
                    artikelBild.LastChange = DateTime.Now;
                    artikelBild.Image = this.DownloadRemoteImageFile(icecatResponse.Result.ThumbPic);
                    artikelBild.Url = icecatResponse.Result.ThumbPic;

                    artikel.ArtikelBilder.Add(artikelBild);
                }

                // Each gallery entry adds at most one picture, chosen with the same order and size
                // limits as the main picture. Entries that match no variant are skipped.
                foreach (Gallery picture in icecatResponse.Result.ProductGallery)
                {
                    if (TextUtils.HasContent(picture.Pic) && !picture.Pic.Equals("0") &&
                        Convert.ToInt64(picture.Size) > 0 && Convert.ToInt64(picture.Size) < 2936013)
                    {
                        Log.Info("got new picture for {0}", artikel.Name);
                        ArtikelBild artikelBild = new ArtikelBild();
                        if (artikel.ArtikelBilder == null || artikel.ArtikelBilder.Count == 0)
                        {
                            artikelBild.AutoVisible = true;
                            artikelBild.DefaultImage = true;
                        }
                        artikelBild.Size = Convert.ToInt64(picture.Size) / 1024;
                        artikelBild.LastChange = DateTime.Now;
                        artikelBild.Image = this.DownloadRemoteImageFile(picture.Pic);
                        artikelBild.Url = picture.Pic;

                        artikel.ArtikelBilder.Add(artikelBild);
                    }
                    else if (TextUtils.HasContent(picture.Pic500x500) && !picture.Pic500x500.Equals("0") &&
                             Convert.ToInt64(picture.Pic500x500Size) > 0 && Convert.ToInt64(picture.Pic500x500Size) < 2936013)
                    {
                        Log.Info("got new picture for {0}", artikel.Name);
                        ArtikelBild artikelBild = new ArtikelBild();
                        if (artikel.ArtikelBilder == null || artikel.ArtikelBilder.Count == 0)
                        {
                            artikelBild.AutoVisible = true;
                            artikelBild.DefaultImage = true;
                        }
                        artikelBild.Size = Convert.ToInt64(picture.Pic500x500Size) / 1024;
                        artikelBild.LastChange = DateTime.Now;
                        artikelBild.Image = this.DownloadRemoteImageFile(picture.Pic500x500);
                        artikelBild.Url = picture.Pic500x500;

                        artikel.ArtikelBilder.Add(artikelBild);
                    }
                    else if (TextUtils.HasContent(picture.LowPic) && !picture.LowPic.Equals("0") &&
                             Convert.ToInt64(picture.LowSize) > 0 && Convert.ToInt64(picture.LowSize) < 2936013)
                    {
                        Log.Info("got new picture for {0}", artikel.Name);
                        ArtikelBild artikelBild = new ArtikelBild();
                        if (artikel.ArtikelBilder == null || artikel.ArtikelBilder.Count == 0)
                        {
                            artikelBild.AutoVisible = true;
                            artikelBild.DefaultImage = true;
                        }
                        artikelBild.Size = Convert.ToInt64(picture.LowSize) / 1024;
                        artikelBild.LastChange = DateTime.Now;
                        artikelBild.Image = this.DownloadRemoteImageFile(picture.LowPic);
                        artikelBild.Url = picture.LowPic;

                        artikel.ArtikelBilder.Add(artikelBild);
                    }
                    else if (TextUtils.HasContent(picture.ThumbPic) && !picture.ThumbPic.Equals("0") &&
                             Convert.ToInt64(picture.ThumbSize) > 0 && Convert.ToInt64(picture.ThumbSize) < 2936013)
                    {
                        Log.Info("got new picture for {0}", artikel.Name);
                        ArtikelBild artikelBild = new ArtikelBild();
                        if (artikel.ArtikelBilder == null || artikel.ArtikelBilder.Count == 0)
                        {
                            artikelBild.AutoVisible = true;
                            artikelBild.DefaultImage = true;
                        }
                        artikelBild.Size = Convert.ToInt64(picture.ThumbSize) / 1024;
                        artikelBild.LastChange = DateTime.Now;
                        artikelBild.Image = this.DownloadRemoteImageFile(picture.ThumbPic);
                        artikelBild.Url = picture.ThumbPic;

                        artikel.ArtikelBilder.Add(artikelBild);
                    }
                }
            }

            // An existing description gets the Icecat text appended after "<br><br>" only when it
            // does not already contain that text, so repeated fetches do not add it twice.
            if (this.icecatActiveDescription)
            {
                if (!TextUtils.HasContent(artikel.Beschreibung))
                {
                    artikel.Beschreibung = icecatResponse.Result.LongDesc;
                    Log.Info("got new description data for {0}: {1}", artikel.Name, icecatResponse.Result.LongDesc);
                }
                else if (!artikel.Beschreibung.Contains(icecatResponse.Result.LongDesc))
                {
                    artikel.Beschreibung += "<br><br>" + icecatResponse.Result.LongDesc;
                    Log.Info("updated description data for {0}: {1}", artikel.Name, icecatResponse.Result.LongDesc);
                }

                if (!TextUtils.HasContent(artikel.KurzBeschreibung))
                {
                    artikel.KurzBeschreibung = icecatResponse.Result.ShortDesc;
                    Log.Info("got new short description data for {0}: {1}", artikel.Name, icecatResponse.Result.ShortDesc);
                }
                else if (!artikel.KurzBeschreibung.Contains(icecatResponse.Result.ShortDesc))
                {
                    artikel.KurzBeschreibung += "<br><br>" + icecatResponse.Result.ShortDesc;
                    Log.Info("updated short description data for {0}: {1}", artikel.Name, icecatResponse.Result.ShortDesc);
                }
            }

            // Each feature becomes a new ArtikelAttribut without checking existing entries.
            // SendToWawi later matches them to Wawi rows by their truncated title.
            if (icecatActiveAttribute)
            {
                foreach (Feature feature in icecatResponse.Result.ProductFeature)
                {
                    ArtikelAttribut artikelAttribut = new ArtikelAttribut();
                    artikelAttribut.Titel = feature.Key;
                    artikelAttribut.Wert = feature.Value;
                    artikel.ArtikelAttribute.Add(artikelAttribut);
                    Log.Info("got new attribute data for {0}: {1}", artikel.Name, string.Format("{0}: {1}", artikelAttribut.Titel, artikelAttribut.Wert));
                }
            }

            TArtikelAttribute attribute = new TArtikelAttribute();

            try
            {
                attribute = wawi.Select<TArtikelAttribute>()
                        .Where(TArtikelAttribute.Columns.Artikel, artikel.WawiId)
                        .Where(TArtikelAttribute.Columns.Name, attributLastUse)
                        .ExecuteFirst();
            }
            catch (Exception ex)
            {
                Log.Warning(ex.Message);
            }

            // A missing date attribute is created for this article. The value is today's date as
            // dd.MM.yyyy, the format hasProduktDatenblatt parses.
            if (attribute == null)
            {
                attribute = new TArtikelAttribute();
                attribute.Artikel = Convert.ToInt32(artikel.WawiId);
                attribute.Name = attributLastUse;
            }
            attribute.Value = DateTime.Now.ToString("dd.MM.yyyy");
            wawi.Save(attribute);

            return artikel;
        }

        /// <summary>
        /// Downloads the URI as a string through the default proxy and sends credentials only when
        /// both are non-empty. A 401 or 404 answer yields null. Any other WebException is logged
        /// and rethrown, and other exception types pass through unlogged.
        /// </summary>
        private string HttpGet(string uri, string username, string password)
        {
            string content;
            WebClient wc = new WebClient();
            wc.Proxy = ProxyUtils.DefaultProxy;

            using (wc)
            {
                // Need to authenticate
                if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
                {
                    wc.Credentials = new NetworkCredential(username, password);
                }


                try
                {
                    // The whole response body is read into one string.
                    using (var stream = wc.OpenRead(uri))
                    content = new StreamReader(stream).ReadToEnd();
                }
                catch (WebException ex)
                {
                    // Ignore unauthorized and not found responses from server
                    HttpWebResponse response;
                    // WebExceptions without an HTTP response, such as connection failures, are
                    // logged and rethrown.
                    if ((response = ex.Response as HttpWebResponse) != null)
                    {
                        HttpStatusCode status = response.StatusCode;
                        if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.NotFound)
                        {
                            content = null;
                        }
                        else
                        {
                            Log.Warning(ex);
                            throw;
                        }
                    }
                    else
                    {
                        Log.Warning(ex);
                        throw;
                    }
                }
            }

            return content;
        }

        /// <summary>
        /// Builds the Icecat query as key=value pairs joined by ";", with each value URI-escaped,
        /// and appends output=productxml. Example: ean_upc=123 and lang=de give
        /// "ean_upc=123;lang=de;output=productxml". The full credentials are used only when both
        /// are set, otherwise the fixed pair. The downloaded text, which is null after a 401 or
        /// 404, is passed to IcecatResponse.
        /// </summary>
        private IcecatResponse Request(Dictionary<string, object> parameters)
        {
            StringBuilder parameterBuilder = new StringBuilder();
            bool separatorNeeded = false;
            foreach (string key in parameters.Keys)
            {
                if (separatorNeeded)
                {
                    parameterBuilder.Append(string.Format(";{0}={1}", key, Uri.EscapeDataString(Convert.ToString(parameters[key]))));
                }
                else
                {
                    parameterBuilder.Append(string.Format("{0}={1}", key, Uri.EscapeDataString(Convert.ToString(parameters[key]))));
                    separatorNeeded = true;
                }
            }
            parameterBuilder.Append(";output=productxml");

            string uri = "https://data.Icecat.biz/xml_s3/xml_server3.cgi?" + parameterBuilder;
            bool full = TextUtils.HasContent(this.fullUsername) && TextUtils.HasContent(this.fullPassword);
            string username = full ? this.fullUsername : NormalUsername;
            string password = full ? this.fullPassword : NormalPassword;

            return new IcecatResponse(this.HttpGet(uri, username, password));
        }
    }
}
