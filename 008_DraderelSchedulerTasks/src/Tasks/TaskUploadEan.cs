/*
 * Builds semicolon-separated CSV listings of articles and variants that carry the UploadEan flag
 * or an "item with ean" error, and sends them through the Hitmeister connector for every active
 * shop that has article sync on. DoWork walks the shops and loads items from the wawi database in
 * groups. Each item goes through CreateArtikel and Prepare, and items without an EAN are dropped.
 * CreateCsvHeader and ArtikelToCsv then build a header and rows whose columns match. Upload
 * callbacks either swap the UploadEan flag for EanUploaded, or set a shared stop flag when the
 * daily CSV limit is reached; after that, every fetched record is suppressed until the end of the
 * day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Shops;
using Draderel.Common.Upload;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Marketplace;
using Draderel.Marketplace.Hitmeister;
using Draderel.Utils;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;

namespace Draderel.Scheduler.Tasks.Tasks
{
    /// <summary>
    /// Runs as a scheduler task. DoWork returns 0 once it finishes, and failures inside the
    /// per-shop and per-group loops are logged rather than thrown to the executor.
    /// </summary>
    public class TaskUploadEan : Executor.Task
    {
        /// <summary>
        /// Caps images per article: Prepare examines only the first 100 images, and both
        /// CreateCsvHeader and ArtikelToCsv clamp their picture count to this value.
        /// </summary>
        private const int MAXIMUMIMAGECOUNT = 100;
        /// <summary>
        /// Group size for splitting flagged items into CSV uploads. It defaults to 350 and DoWork
        /// lowers it to 35 when SlowUpstream is set. Because it is static and nothing here sets it
        /// back, a lowered value stays 35 for later runs in the same process.
        /// </summary>
        private static int CSVLIMIT = 350;

        /// <summary>
        /// Sets only the identifier name; all real work starts in DoWork.
        /// </summary>
        public TaskUploadEan()
        {
            // The assignment is wrapped in ExceptionUtils.DoCatched, the same wrapper this class
            // uses for other best-effort steps.
            ExceptionUtils.DoCatched(() =>
            {
                TaskIdentifierName = nameof(TaskUploadEan);
            });
        }

        /// <summary>
        /// Records a progress text for this task type through UTask.SetJob, together with the
        /// inherited lastExecutor. Any exception is logged as a warning and swallowed, so a failed
        /// status write never interrupts an upload. DoWork calls this before almost every step, so
        /// the stored text shows the current group and item counters.
        /// </summary>
        private void SetJob(DatabaseConnector unicorn, UShop shop, string job)
        {
            try
            {
                UTask.SetJob(unicorn, new UShop(), GetType(), null, -1, lastExecutor, job);
            }
            catch (Exception e)
            {
                Log.Warning("Could not save task job {0} to database", job);
                Log.Warning(e);
            }
        }

        /// <summary>
        /// Removes the stored task record for this task type from the unicorn database. Failures
        /// are logged and swallowed, so cleanup never throws to the caller.
        /// </summary>
        public override void DeleteJob()
        {
            try
            {
                DatabaseConnector.DoWithUnicorn(unicorn => UTask.Delete(unicorn, new UShop(), GetType(), null));
            }
            catch (Exception e)
            {
                Log.Warning("Could not delete task from database");
                Log.Warning(e);
            }
        }

        /// <summary>
        /// Flow: fetch the licence key, load application settings, then process each shop. For a
        /// Hitmeister shop it first handles all article groups and then all variant groups. Each
        /// group goes through load, prepare, EAN filter, property and image column discovery, CSV
        /// building and upload. Errors are contained per group, per shop and for the whole run, so
        /// one bad item or shop does not stop the rest.
        /// </summary>
        protected override int DoWork()
        {
            try
            {
                Log.Method();
                try
                {
                    // The licence key is fetched once per run and passed to Prepare, which needs
                    // it when it creates image upload tasks.
                    var licenceKey = DatabaseConnector.DoWith(licence => Draderel.Licence.Lic.GetLicence(licence), new LicenceLogin());

                    DatabaseConnector.DoWithUnicorn(unicorn =>
                    {
                        // Settings are loaded once per run; SlowUpstream and SortImages from them
                        // shape group size and image order for every shop.
                        var appSettings = SettingsConnector.LoadSettings(unicorn);

                        // A slow upstream gets tenfold smaller groups (35 instead of 350), which
                        // makes each CSV upload shorter at the cost of more uploads.
                        if (appSettings.SlowUpstream)
                            CSVLIMIT = 35;

                        // Each shop has its own try block, so an exception for one shop is logged
                        // and the loop continues with the next shop.
                        foreach (var uShop in UShop.GetShops(unicorn))
                        {
                            try
                            {
                                var shopSettings = ShopSettings.Load(unicorn, uShop);
                                // Shops that are inactive or do not sync articles are skipped
                                // before any connector is created.
                                if (!shopSettings.ShopAktiv || !shopSettings.SyncArtikel)
                                    continue;

                                // The "as" cast yields null for connectors that are not
                                // HitmeisterConnector, and such shops get no processing at all
                                // because there is no else branch.
                                var connector = MarketplaceConnectors.Create(uShop) as HitmeisterConnector;

                                // Upload CSV for Hitmeister
                                if (connector != null)
                                {
                                    // A Hitmeister shop with NoCsvListing set is skipped entirely,
                                    // and no job text is written for it.
                                    if (shopSettings.To<HitmeisterShopSettings>().NoCsvListing)
                                        continue;

                                    SetJob(unicorn, uShop, "Start uploading CSV for Hitmeister");

                                    // The connector is initialised before any upload call made
                                    // through it in this shop.
                                    connector.OnCreate();

                                    // Shared by both group loops and by the upload error callbacks
                                    // through closure capture. Once an upload reports
                                    // DailyCSVLimitReached, no further group of this shop is
                                    // started, and the suppression block at the end runs.
                                    var stopBecauseCsvLimitReached = false;

                                    // All item loading and CSV building for the shop happens
                                    // inside this wawi database scope. The unicorn connector stays
                                    // usable inside it for flags, errors and job texts.
                                    DatabaseConnector.DoWithWawi(unicorn, uShop, wawi =>
                                    {
                                        // Four sources are fetched: articles and variants with the
                                        // UploadEan flag, and articles and variants with an "item
                                        // with ean" error. Split(CSVLIMIT) turns each source into
                                        // a list of groups, and each group becomes at most one CSV
                                        // upload.
                                        var uArtikelListList = UArtikel.WithFlag(unicorn, uShop, UArtikel.Flag.UploadEan).Split(CSVLIMIT);
                                        var uArtikelListList2 = UArtikel.WithError(unicorn, uShop, "item with ean").Split(CSVLIMIT);
                                        var uVariantListList = UVariant.WithFlag(unicorn, uShop, UVariant.Flag.UploadEan).Split(CSVLIMIT);
                                        var uVariantListList2 = UVariant.WithError(unicorn, uShop, "item with ean").Split(CSVLIMIT);

                                        // The error groups are appended to the flag groups only
                                        // when they are not null. AddRange runs inside DoCatched,
                                        // so a failure here leaves only the flag groups to
                                        // process.
                                        if (uArtikelListList2 != null)
                                            ExceptionUtils.DoCatched(() => uArtikelListList.AddRange(uArtikelListList2));

                                        if (uVariantListList2 != null)
                                            ExceptionUtils.DoCatched(() => uVariantListList.AddRange(uVariantListList2));

                                        // The count reported here is the number of groups, not of
                                        // articles.
                                        SetJob(unicorn, uShop, $"Found {uArtikelListList.Count} articleLists to upload");
                                        int counter1 = 1;

                                        // The total is taken before the loop, so progress texts
                                        // read "n / total" with n counted from 1.
                                        var articleScanLimit = uArtikelListList.Count;
                                        foreach (var uArtikelList in uArtikelListList)
                                        {
                                            // The stop flag is checked only between groups, so a
                                            // group already in progress finishes building its CSV.
                                            if (stopBecauseCsvLimitReached)
                                                break;

                                            // The per-group try means an exception while building
                                            // or uploading one group logs a warning and moves on
                                            // to the next group.
                                            try
                                            {
                                                SetJob(unicorn, uShop, $"Create artikelListPre {counter1++} / {articleScanLimit}");

                                                var artikelListPre = new List<Artikel>();
                                                var uArtikelContin = uArtikelList.Count;
                                                var uArtikelSoFar = 1;

                                                // The wawi version decides the table model: below
                                                // JtlConnector.MinVersion, rows are read as
                                                // TArtikel2 and built without a picture limit;
                                                // otherwise rows are read as TArtikel and
                                                // CreateArtikel receives the connector's
                                                // MaxPicturesOnMarketplace.
                                                if (TVersion.GetVersion(wawi, uShop) < JtlConnector.MinVersion)
                                                {
                                                    foreach (var uArtikel in uArtikelList)
                                                    {
                                                        SetJob(unicorn, uShop, $"Create artikelListPre {counter1} / {articleScanLimit}, Artikel {uArtikelSoFar++} / {uArtikelContin}");
                                                        // Articles are looked up by WawiArtId. A missing
                                                        // row, or a CreateArtikel result of null (an
                                                        // ArgumentException), just skips that item.
                                                        var tArtikel2 = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, uArtikel.WawiArtId).ExecuteFirst();
                                                        if (tArtikel2 == null)
                                                            continue;

                                                        var artikel = CreateArtikel(wawi, unicorn, uShop, tArtikel2);
                                                        if (artikel == null)
                                                            continue;

                                                        // Prepare loads and sorts images and schedules
                                                        // uploads for images that have data but no URL. The
                                                        // same object is then added to the list.
                                                        Prepare(wawi, shopSettings, licenceKey, artikel, uShop, appSettings);
                                                        artikelListPre.Add(artikel);
                                                    }
                                                }
                                                else
                                                {
                                                    foreach (var uArtikel in uArtikelList)
                                                    {
                                                        SetJob(unicorn, uShop, $"Create artikelListPre {counter1} / {articleScanLimit}, Artikel {uArtikelSoFar++} / {uArtikelContin}");
                                                        // Same lookup by WawiArtId as the branch above,
                                                        // against the TArtikel table.
                                                        var tArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, uArtikel.WawiArtId).ExecuteFirst();
                                                        if (tArtikel == null)
                                                            continue;

                                                        var artikel = CreateArtikel(wawi, unicorn, uShop, tArtikel, connector.MaxPicturesOnMarketplace);
                                                        if (artikel == null)
                                                            continue;

                                                        Prepare(wawi, shopSettings, licenceKey, artikel, uShop, appSettings);
                                                        artikelListPre.Add(artikel);
                                                    }
                                                }

                                                // Checks the articleListPre for the required ean number.
                                                if (artikelListPre != null && artikelListPre.Count > 0)
                                                {
                                                    // Items without an EAN cannot be listed, so each of
                                                    // them gets an ArticleHasNoEan error in the unicorn
                                                    // database instead of a CSV row.
                                                    SetJob(unicorn, uShop, $"Check EAN on artikelListPre {counter1}");

                                                    var artikelList = new List<Artikel>();
                                                    foreach (var artikel in artikelListPre)
                                                    {
                                                        if (artikel.Ean.HasContent())
                                                        {
                                                            artikelList.Add(artikel);
                                                        }
                                                        else
                                                        {
                                                            UArtikel.Error(unicorn, uShop, artikel, ItemError.Artikel.Allgemeines.ArticleHasNoEan.ToList());
                                                        }
                                                    }

                                                    // Creates a list of attributes
                                                    SetJob(unicorn, uShop, $"Create propertiesPre {counter1}");

                                                    // Property columns are the union of the titles of
                                                    // all ArtikelAttribute and ArtikelMerkmale entries
                                                    // of the remaining articles in this group, so
                                                    // articles lacking a property get an empty value in
                                                    // that column.
                                                    var attributes = artikelList.Select(artikel => artikel.ArtikelAttribute.Concat(artikel.ArtikelMerkmale).ToList()).SelectMany(i => i).Select(attribut => attribut.Titel);
                                                    // Titles whose attribute mapping equals
                                                    // Constants.NoMapping are excluded, and ToHashSet
                                                    // removes duplicate titles across articles.
                                                    var _propertiesArray = attributes.Where(titel => !Equals(shopSettings.AttributMapping.Get(titel, null), Constants.NoMapping)).ToHashSet();
                                                    var properties = new HashSet<string>();
                                                    // Copies the titles into the set that is handed to
                                                    // both CreateCsvHeader and ArtikelToCsv, so header
                                                    // and rows use the same property names.
                                                    foreach (var s in _propertiesArray)
                                                    {
                                                        if (!properties.Contains(s))
                                                            properties.Add(s);
                                                    }

                                                    SetJob(unicorn, uShop, $"Create CSV body {counter1}");
                                                    // Turns a field list into one CSV line. It
                                                    // HTML-decodes each field, turns null into empty
                                                    // text, replaces ";" with "," so values cannot split
                                                    // columns, turns "\n" into "<br>", drops "\r", and
                                                    // joins with ";". Empty fields stay as empty
                                                    // columns, which keeps rows aligned with the header.
                                                    // Example: ["A;B", null, "x\r\ny"] gives
                                                    // "A,B;;x<br>y".
                                                    Func<IEnumerable<string>, string> implodeOnlyNotEmptyElements = i => i.Select(s => HttpUtility.HtmlDecode(s ?? string.Empty).Replace(";", ",").Replace("\n", "<br>").Replace("\r", string.Empty)).ToList().Implode(";");

                                                    // Check images
                                                    SetJob(unicorn, uShop, $"Check images {counter1}");
                                                    // The dummy image URL is used as a marker: images
                                                    // with this URL are not counted as real pictures
                                                    // here and are not written by ArtikelToCsv.
                                                    var dummyImageLink = ArtikelBild.CreateDummyImage();
                                                    var maximumImageCount = 0;
                                                    foreach (var artikel in artikelList)
                                                    {
                                                        // With SortImages on, the images are sorted again
                                                        // before counting, so the picture order seen here
                                                        // matches what ArtikelToCsv writes.
                                                        if (appSettings.SortImages)
                                                            artikel.ArtikelBilder = TArtikelBildContent.SortImages(wawi, uShop, shopSettings, artikel.ArtikelBilder, artikel);

                                                        var imageCount = 0;

                                                        foreach (var image in artikel.ArtikelBilder)
                                                        {
                                                            // Only non-empty URLs that differ from the dummy
                                                            // image count. The group's highest count sets the
                                                            // number of "picture" columns; for example, articles
                                                            // with 2, 5 and 0 real images give 5 columns.
                                                            if (image.Url.HasContent(true) && image.Url != dummyImageLink.Url)
                                                                imageCount++;
                                                        }

                                                        if (imageCount > maximumImageCount)
                                                            maximumImageCount = imageCount;
                                                    }

                                                    // Write CSV Header
                                                    SetJob(unicorn, uShop, $"Write CSV header {counter1}");
                                                    // The header is built once per group, from this
                                                    // group's properties and maximum image count, so
                                                    // different groups can produce CSVs with different
                                                    // columns.
                                                    var csvHeader = implodeOnlyNotEmptyElements(CreateCsvHeader(properties, maximumImageCount));

                                                    var lineList = new List<string>();

                                                    // Create lines for CSV
                                                    SetJob(unicorn, uShop, $"Write CSV {counter1}");
                                                    var articleListCount = artikelList.Count;
                                                    var artikelCount = 1;
                                                    foreach (var artikel in artikelList)
                                                    {
                                                        SetJob(unicorn, uShop, $"Write artikel {artikelCount++} / {articleListCount} to CSV {counter1}");
                                                        // ArtikelToCsv returns an empty list when the EAN is
                                                        // blank; such rows are skipped by the Any() check
                                                        // below.
                                                        var csvList = ArtikelToCsv(artikel, properties, shopSettings, maximumImageCount);

                                                        if (csvList != null && csvList.Any())
                                                        {
                                                            var existOnCsv = false;

                                                            // Duplicate guard: if any line already written in
                                                            // this CSV contains this EAN as a substring, the
                                                            // article is left out, so each EAN appears at most
                                                            // once per upload. The check covers only the current
                                                            // group.
                                                            if (artikel.Ean.HasContent())
                                                            {
                                                                foreach (var line in lineList)
                                                                {
                                                                    if (line.Contains(artikel.Ean))
                                                                    {
                                                                        existOnCsv = true;
                                                                        break;
                                                                    }
                                                                }
                                                            }

                                                            if (!existOnCsv)
                                                            {
                                                                // A line is added only if it has content; an empty
                                                                // line would produce a blank CSV record.
                                                                var line = implodeOnlyNotEmptyElements(csvList);

                                                                if (line != null && line.HasContent())
                                                                    lineList.Add(line);
                                                            }
                                                            else
                                                            {
                                                                SetJob(unicorn, uShop, $"artikel already exist {artikelCount} / {articleListCount} on CSV {counter1}");
                                                            }
                                                        }
                                                    }

                                                    // check that the list has entries
                                                    if (lineList.Any())
                                                    {

                                                        // Uploads CSV and send URL to marketplace
                                                        SetJob(unicorn, uShop, $"Upload CSV and send URL to marketplace {counter1}");
                                                        // The body is the header, one "\n", and the rows
                                                        // joined by "\r\n". The connector receives the text
                                                        // plus a success callback taking a URL and an error
                                                        // callback taking a list of errors.
                                                        connector.UploadEan(csvHeader + "\n" + lineList.Implode("\r\n"),
                                                            url =>
                                                            {
                                                                Log.Info("Successfully uploaded CSV to marketplace: {0}", url);
                                                                SetJob(unicorn, uShop, $"Successfully uploaded CSV to marketplace: {url}");

                                                                // When the daily limit has already been reported,
                                                                // the flags are left unchanged, so these articles
                                                                // stay pending.
                                                                if (!stopBecauseCsvLimitReached)
                                                                {
                                                                    // remove upload flag
                                                                    SetJob(unicorn, uShop, $"Remove upload flag {counter1}");
                                                                    // Every article in the filtered list gets UploadEan
                                                                    // replaced by EanUploaded, with a time one hour
                                                                    // ahead passed to ReplaceFlag. This includes
                                                                    // articles left out as duplicate EANs, since the
                                                                    // loop runs over artikelList, not over the written
                                                                    // lines.
                                                                    artikelList.ForEach(artikel => UArtikel.ReplaceFlag(unicorn, uShop, artikel, UArtikel.Flag.UploadEan, UArtikel.Flag.EanUploaded, DateTime.Now.AddHours(1)));
                                                                }
                                                            },
                                                            errorList =>
                                                            {
                                                                // DailyCSVLimitReached only sets the stop flag and
                                                                // is not logged. Any other error is logged and
                                                                // written as the job text, and the loop continues.
                                                                errorList.ForEach(error =>
                                                                {
                                                                    if (error.Equals(ItemError.Sonstiges.Kommunikation.DailyCSVLimitReached))
                                                                    {
                                                                        stopBecauseCsvLimitReached = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        Log.Warning("Error occured on uploading CSV to marketplace: {0}", error.Message);
                                                                        SetJob(unicorn, uShop, $"Error occured on uploading CSV to marketplace: {error.Message}");
                                                                    }
                                                                });
                                                            });
                                                    }
                                                    else  // linelist was empty
                                                    {
                                                        // This happens when every article lacked an EAN or
                                                        // produced an empty row; nothing is uploaded and the
                                                        // flags stay unchanged.
                                                        SetJob(unicorn, uShop, $"linelist was empty, skip {string.Format("CSV")}");
                                                        Log.ReleaseVerbose($"linelist was empty, skip {string.Format("CSV")}");
                                                    }
                                                }
                                                else // artikelListPre was null or empty
                                                {
                                                    // Reached when no item in the group resolved to a
                                                    // wawi row or CreateArtikel returned null for each
                                                    // one.
                                                    SetJob(unicorn, uShop, "artikelListPre was null or empty");
                                                    Log.ReleaseVerbose("artikelListPre was null or empty");
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Log.Warning(e);
                                            }
                                        }

                                        // Variant groups follow the same pipeline as article
                                        // groups, but they differ in which wawi id they use, in
                                        // how errors are recorded, and in how flags are found
                                        // again after upload.
                                        SetJob(unicorn, uShop, $"Found {uVariantListList.Count} variantLists to upload");
                                        int counter2 = 1;

                                        var variationScanLimit = uVariantListList.Count;
                                        foreach (var uVariantList in uVariantListList)
                                        {
                                            // A daily limit hit during the article phase also
                                            // prevents every variant group from running.
                                            if (stopBecauseCsvLimitReached)
                                                break;
                                            try
                                            {
                                                SetJob(unicorn, uShop, $"Create variantListPre {counter2++} / {variationScanLimit}");

                                                var artikelListPre = new List<Artikel>();
                                                var uVariationCCount = uVariantList.Count;
                                                var uVariationCSoFar = 1;

                                                // Same version switch as the article path, choosing
                                                // between the TArtikel2 and TArtikel models.
                                                if (TVersion.GetVersion(wawi, uShop) < JtlConnector.MinVersion)
                                                {
                                                    foreach (var uVariation in uVariantList)
                                                    {
                                                        SetJob(unicorn, uShop, $"Create variantListPre {counter2} / {variationScanLimit}, Artikel {uVariationCSoFar++} / {uVariationCCount}");
                                                        // The id to load is chosen by priority: SubWawiArtId
                                                        // if it is above 0, else SubSubWawiArtId if it is
                                                        // above 0, else WawiArtId. For example, Sub=0,
                                                        // SubSub=42, WawiArtId=7 loads row 42.
                                                        var tArtikel2 = wawi.Select<TArtikel2>().Where(TArtikel2.Columns.ID, uVariation.SubWawiArtId > 0 ? uVariation.SubWawiArtId : (uVariation.SubSubWawiArtId > 0 ? uVariation.SubSubWawiArtId : uVariation.WawiArtId)).ExecuteFirst();
                                                        if (tArtikel2 != null)
                                                        {
                                                            var artikel = CreateArtikel(wawi, unicorn, uShop, tArtikel2);
                                                            if (artikel != null)
                                                            {
                                                                Prepare(wawi, shopSettings, licenceKey, artikel, uShop, appSettings);
                                                                artikelListPre.Add(artikel);
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    foreach (var uVariation in uVariantList)
                                                    {
                                                        SetJob(unicorn, uShop, $"Create variantListPre {counter2} / {variationScanLimit}, Artikel {uVariationCSoFar++} / {uVariationCCount}");
                                                        // Same id priority as in the branch above, applied
                                                        // to the TArtikel table.
                                                        var tArtikel = wawi.Select<TArtikel>().Where(TArtikel.Columns.ID, uVariation.SubWawiArtId > 0
                                                                ? uVariation.SubWawiArtId
                                                                : (uVariation.SubSubWawiArtId > 0 ? uVariation.SubSubWawiArtId : uVariation.WawiArtId)).ExecuteFirst();
                                                        if (tArtikel != null)
                                                        {
                                                            var artikel = CreateArtikel(wawi, unicorn, uShop, tArtikel, connector.MaxPicturesOnMarketplace);
                                                            if (artikel != null)
                                                            {
                                                                Prepare(wawi, shopSettings, licenceKey, artikel, uShop, appSettings);
                                                                artikelListPre.Add(artikel);
                                                            }
                                                        }
                                                    }
                                                }

                                                // Checks the artikelVariationListPre for the required ean number.
                                                if (artikelListPre != null && artikelListPre.Count > 0)
                                                {
                                                    SetJob(unicorn, uShop, $"Check EAN on variantListPre {counter2}");

                                                    var artikelList = new List<Artikel>();
                                                    foreach (var artikel in artikelListPre)
                                                    {
                                                        if (artikel.Ean.HasContent())
                                                        {
                                                            artikelList.Add(artikel);
                                                        }
                                                        else
                                                        {
                                                            // Variants without an EAN are recorded through
                                                            // UVariant.Error. The article is cast to
                                                            // VakoArtikel, so this line throws for a plain
                                                            // Artikel, and the group's catch then logs it.
                                                            UVariant.Error(unicorn, uShop, (VakoArtikel)artikel, ItemError.Artikel.Allgemeines.ArticleHasNoEan.ToList(), false);
                                                        }
                                                    }

                                                    SetJob(unicorn, uShop, $"Create propertiesPre {counter2}");

                                                    // Property columns are built the same way as for
                                                    // articles: the union of attribute and Merkmal
                                                    // titles, minus those mapped to NoMapping.
                                                    var attributes = artikelList.Select(artikel => artikel.ArtikelAttribute.Concat(artikel.ArtikelMerkmale).ToList()).SelectMany(i => i).Select(attribut => attribut.Titel);
                                                    var _propertiesArray = attributes.Where(titel => !Equals(shopSettings.AttributMapping.Get(titel, null), Constants.NoMapping)).ToHashSet();
                                                    var properties = new HashSet<string>();
                                                    foreach (var s in _propertiesArray)
                                                    {
                                                        if (!properties.Contains(s))
                                                            properties.Add(s);
                                                    }

                                                    SetJob(unicorn, uShop, $"Create CSV body {counter2}");
                                                    // Same line builder as in the article path: null
                                                    // becomes empty, ";" becomes ",", newlines become
                                                    // "<br>", and fields are joined with ";".
                                                    Func<IEnumerable<string>, string> implodeOnlyNotEmptyElements = i => i.Select(s => HttpUtility.HtmlDecode(s ?? string.Empty).Replace(";", ",").Replace("\n", "<br>").Replace("\r", string.Empty)).ToList().Implode(";");

                                                    SetJob(unicorn, uShop, $"Check images {counter2}");
                                                    // Unlike the article path, images are not re-sorted
                                                    // here and the dummy image URL is not excluded from
                                                    // the count, so the picture column count can be
                                                    // higher than the number of URLs ArtikelToCsv
                                                    // writes.
                                                    var maximumImageCount = 0;
                                                    foreach (var artikel in artikelList)
                                                    {
                                                        var imageCount = 0;
                                                        foreach (var image in artikel.ArtikelBilder)
                                                        {
                                                            if (image.Url.HasContent(true))
                                                                imageCount++;
                                                        }
                                                        if (imageCount > maximumImageCount)
                                                            maximumImageCount = imageCount;
                                                    }

                                                    SetJob(unicorn, uShop, $"Write CSV header {counter2}");
                                                    // Header for this variant group, from its own
                                                    // properties and image count.
                                                    var csvHeader = implodeOnlyNotEmptyElements(CreateCsvHeader(properties, maximumImageCount));

                                                    var lineList = new List<string>();
                                                    SetJob(unicorn, uShop, $"Write CSV {counter2}");
                                                    var articleListCount = artikelList.Count;
                                                    var artikelCount = 1;
                                                    foreach (var artikel in artikelList)
                                                    {
                                                        SetJob(unicorn, uShop, $"Write artikel {artikelCount++} / {articleListCount} to CSV {counter2}");
                                                        var csvList = ArtikelToCsv(artikel, properties, shopSettings, maximumImageCount);

                                                        if (csvList != null && csvList.Any())
                                                        {
                                                            var existOnCsv = false;

                                                            // Same per-CSV EAN substring check as in the article
                                                            // path, so each EAN appears at most once per upload.
                                                            if (artikel.Ean.HasContent())
                                                            {
                                                                foreach (var line in lineList)
                                                                {
                                                                    if (line.Contains(artikel.Ean))
                                                                    {
                                                                        existOnCsv = true;
                                                                        break;
                                                                    }
                                                                }
                                                            }

                                                            if (!existOnCsv)
                                                            {
                                                                var line = implodeOnlyNotEmptyElements(csvList);

                                                                if (line != null && line.HasContent())
                                                                    lineList.Add(line);
                                                            }
                                                            else
                                                            {
                                                                SetJob(unicorn, uShop, $"artikel already exist {artikelCount} / {articleListCount} on CSV {counter2}");
                                                            }
                                                        }
                                                    }

                                                    if (lineList.Any())
                                                    {
                                                        SetJob(unicorn, uShop, $"Upload CSV and send URL to marketplace {counter2}");
                                                        // Uploaded with the same body layout as articles:
                                                        // header, "\n", then rows joined by "\r\n".
                                                        connector.UploadEan(csvHeader + "\n" + lineList.Implode("\r\n"),
                                                            url =>
                                                            {
                                                                Log.Info("Successfully uploaded CSV to marketplace: {0}", url);
                                                                SetJob(unicorn, uShop, $"Successfully uploaded CSV to marketplace: {url}");

                                                                if (!stopBecauseCsvLimitReached)
                                                                {
                                                                    // remove upload flag
                                                                    SetJob(unicorn, uShop, $"Remove upload flag {counter2}");

                                                                    // The CSV was built from Artikel objects, so the
                                                                    // matching UVariant record has to be found again by
                                                                    // the article's WawiId. Each article has its own try
                                                                    // block, so one failed lookup does not stop the
                                                                    // others.
                                                                    foreach (var artikel in artikelList)
                                                                    {
                                                                        try
                                                                        {
                                                                            UVariant uVariation = null;
                                                                            // The first lookup matches SubWawiArtId within this
                                                                            // shop and is used only if exactly one record
                                                                            // matches.
                                                                            var uVariationList = unicorn.Select<UVariant>().Where(UVariant.Columns.ShopId, uShop.Id).Where(UVariant.Columns.SubWawiArtId, artikel.WawiId).Execute();

                                                                            if (uVariationList != null && uVariationList.Count == 1)
                                                                                uVariation = uVariationList[0];

                                                                            if (uVariation == null)
                                                                            {
                                                                                // The second lookup matches SubSubWawiArtId, again
                                                                                // only on a single match.
                                                                                uVariationList = unicorn.Select<UVariant>().Where(UVariant.Columns.ShopId, uShop.Id).Where(UVariant.Columns.SubSubWawiArtId, artikel.WawiId).Execute();
                                                                                if (uVariationList != null && uVariationList.Count == 1)
                                                                                    uVariation = uVariationList[0];
                                                                            }

                                                                            if (uVariation == null)
                                                                            {
                                                                                // The last lookup matches WawiArtId and takes the
                                                                                // first record even if several match.
                                                                                uVariationList = unicorn.Select<UVariant>().Where(UVariant.Columns.ShopId, uShop.Id).Where(UVariant.Columns.WawiArtId, artikel.WawiId).Execute();
                                                                                if (uVariationList != null && uVariationList.Count > 0)
                                                                                    uVariation = uVariationList[0];
                                                                            }

                                                                            if (uVariation != null)
                                                                            {
                                                                                try
                                                                                {
                                                                                    // The flag is replaced on the found record converted
                                                                                    // with ToVakoArtikel, with a time one hour ahead,
                                                                                    // just like articles. Failures are logged per
                                                                                    // variant.
                                                                                    UVariant.ReplaceFlag(unicorn, uShop, uVariation.ToVakoArtikel(artikel), UVariant.Flag.UploadEan, UVariant.Flag.EanUploaded, DateTime.Now.AddHours(1));
                                                                                }
                                                                                catch (Exception e)
                                                                                {
                                                                                    Log.Warning(e);
                                                                                }
                                                                            }
                                                                        }
                                                                        catch (Exception e)
                                                                        {
                                                                            Log.Warning(e);
                                                                        }
                                                                    }

                                                                }
                                                            },
                                                            errorList =>
                                                            {
                                                                // Same error handling as for articles: the daily
                                                                // limit sets the shared stop flag, and every other
                                                                // error is logged and written as job text.
                                                                errorList.ForEach(error =>
                                                                {
                                                                    if (error.Equals(ItemError.Sonstiges.Kommunikation.DailyCSVLimitReached))
                                                                    {
                                                                        stopBecauseCsvLimitReached = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        Log.Warning("Error occured on uploading CSV to marketplace: {0}", error.Message);
                                                                        SetJob(unicorn, uShop, $"Error occured on uploading CSV to marketplace: {error.Message}");
                                                                    }
                                                                });
                                                            });
                                                    }
                                                    else  // linelist was empty
                                                    {
                                                        SetJob(unicorn, uShop, $"linelist was empty, skip {string.Format("CSV")}");
                                                        Log.ReleaseVerbose($"linelist was empty, skip {string.Format("CSV")}");
                                                    }
                                                }
                                                else // artikelListPre was null or empty
                                                {
                                                    SetJob(unicorn, uShop, "artikelListPre was null or empty");
                                                    Log.ReleaseVerbose("artikelListPre was null or empty");
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Log.Warning(e);
                                            }
                                        }

                                        // After a daily-limit error, every record fetched for this
                                        // shop is marked, including groups that were already
                                        // uploaded, not yet processed, or taken from the error
                                        // lists.
                                        if (stopBecauseCsvLimitReached)
                                        {
                                            foreach (var uArtikel in uArtikelListList)
                                            {
                                                foreach (var execution in uArtikel)
                                                {
                                                    // SuppressUntil becomes 23:59:59 of the current
                                                    // local day; for a run at 14:05, the records are
                                                    // suppressed until 23:59:59 that same day.
                                                    execution.SuppressUntil = DateTime.Now.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                                                    unicorn.Save(execution);
                                                }
                                            }

                                            foreach (var uVariable in uVariantListList)
                                            {
                                                foreach (var execution in uVariable)
                                                {
                                                    // Variant records get the same end-of-day
                                                    // suppression as articles and are saved one by one.
                                                    execution.SuppressUntil = DateTime.Now.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                                                    unicorn.Save(execution);
                                                }
                                            }
                                        }
                                    });
                                }
                            }
                            catch (System.ArgumentException)
                            {
                            }
                            catch (Exception e)
                            {
                                // Logged per shop, and the loop then goes on with the next shop.
                                // An ArgumentException for a shop is swallowed without logging by
                                // the catch above.
                                Log.Error("Inner error during backup");
                                Log.Error(e);
                            }
                        }
                    });
                }
                catch (ArgumentException)
                {
                }
                catch (Exception e)
                {
                    // Catches failures outside the shop loop, such as the licence lookup or
                    // settings load. Like the shop level, ArgumentException is swallowed silently.
                    Log.Error("Outer error during backup");
                    Log.Error(e);
                }

            }
            catch (ThreadAbortException)
            {
                // Thread.ResetAbort cancels the pending abort, so the thread is not torn down at
                // the end of the catch and DoWork returns normally.
                Thread.ResetAbort();
            }

            // Returns 0 after every handled outcome, whether uploads succeeded, failed or were
            // stopped by the limit.
            return 0;
        }

        /// <summary>
        /// Builds an Artikel from a TArtikel row with empty language and feature lists, passing the
        /// marketplace picture limit. An ArgumentException yields null, which callers treat as
        /// "skip this item"; other exceptions reach the caller's group-level catch.
        /// </summary>
        public static Artikel CreateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TArtikel tArtikel, int maxPictures)
        {
            try
            {
                return TArtikel.CreateArtikel(wawi, unicorn, shop, tArtikel, new List<Sprache>(), new List<Interface.Features>(), maxPictures);
            }
            catch (ArgumentException)
            {
            }

            return null;
        }

        /// <summary>
        /// Builds an Artikel from a TArtikel2 row through the row's own CreateArtikel, with empty
        /// language and feature lists and no picture limit. An ArgumentException again yields null.
        /// </summary>
        public static Artikel CreateArtikel(DatabaseConnector wawi, DatabaseConnector unicorn, UShop shop, TArtikel2 tArtikel)
        {
            try
            {
                return tArtikel.CreateArtikel(wawi, unicorn, shop, new List<Sprache>(), new List<Interface.Features>());
            }
            catch (ArgumentException)
            {
            }

            return null;
        }


        /// <summary>
        /// Ensures image data is loaded (and optionally sorted) once per article, then walks the
        /// first 100 images, skipping repeats by content hash or URL. It schedules an
        /// ArtikelBildUploadTask for images that have data but no URL. It changes the passed
        /// article in place and returns that same object; the callers here do not use the return
        /// value.
        /// </summary>
        private static Artikel Prepare(DatabaseConnector wawi, ShopSettings shopSettings, string licenceKey, Artikel artikel, UShop uShop, ApplicationSettings appSettings)
        {
            // PicturesLoaded guards the loading step, so a second call on the same article skips
            // reloading and re-sorting and runs only the duplicate walk.
            if (!artikel.PicturesLoaded)
            {
                // Each image is loaded in its own DoCatched, so a failed image does not stop the
                // others. The transparency setting comes from the shop settings.
                ExceptionUtils.DoCatched(() => artikel.ArtikelBilder.ForEach(b => ExceptionUtils.DoCatched(() => TArtikelBildContent.LoadImageData(wawi, uShop, b, true, shopSettings.RemoveTransparency))));
                ExceptionUtils.DoCatched(() => artikel.VakoArtikel.ForEach(vakoArtikel =>
                {
                    try
                    {
                        // Variant images are loaded in the same way, and the variant is marked
                        // loaded only if its loop finishes without an exception reaching the try.
                        vakoArtikel.ArtikelBilder.ForEach(b => ExceptionUtils.DoCatched(() => TArtikelBildContent.LoadImageData(wawi, uShop, b, true, shopSettings.RemoveTransparency)));
                        vakoArtikel.PicturesLoaded = true;
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                    }
                }));

                // Main and variant image lists are replaced with sorted lists, each in its own
                // DoCatched, so a failed sort keeps the previous order.
                if (appSettings.SortImages)
                {
                    ExceptionUtils.DoCatched(() => artikel.ArtikelBilder = TArtikelBildContent.SortImages(wawi, uShop, shopSettings, artikel.ArtikelBilder, artikel));
                    ExceptionUtils.DoCatched(() => artikel.VakoArtikel.ForEach(vakoArtikel => ExceptionUtils.DoCatched(() => vakoArtikel.ArtikelBilder = TArtikelBildContent.SortImages(wawi, uShop, shopSettings, vakoArtikel.ArtikelBilder, vakoArtikel))));
                }

                // The article is marked loaded even if some loads or sorts failed, so they are not
                // retried in a later call on the same object.
                artikel.PicturesLoaded = true;
            }

            // Both lists live only for this call, so duplicates are detected within one article,
            // not across articles.
            var uploadedImgHash = new List<string>();
            var uploadedImgUrl = new List<string>();
            int counter = 0;
            foreach (var img in artikel.ArtikelBilder)
            {
                // The counter grows for every image, but only the first 100 enter the body; for
                // example, with 120 images, the last 20 are neither hashed nor scheduled.
                if (counter++ < MAXIMUMIMAGECOUNT)
                {
                    var imgHash = string.Empty;

                    if (img.Image != null && img.Image.Length != 0)
                    {
                        // The identity hash uses a fallback chain: a file hash of the image bytes,
                        // else an MD5 of the URL, else an MD5 of the WawiId text. Every image
                        // therefore gets some hash.
                        imgHash = MediaUploadTask.GetFileHash(img.Image);
                    }

                    if (!imgHash.HasContent() && img.Url.HasContent())
                        imgHash = img.Url.CalculateMd5Hash();

                    if (!imgHash.HasContent())
                        imgHash = img.WawiId.ToString().CalculateMd5Hash();

                    // An image whose hash was already seen is only logged, and no upload task is
                    // created for it.
                    if (imgHash.HasContent() && uploadedImgHash.Contains(imgHash))
                    {
                        Log.Info("Bild was already uploaded.");
                    }
                    else
                    {
                        // The second guard catches images with a new hash but an already seen URL,
                        // for example the same URL with different loaded bytes.
                        if (img.Url.HasContent() && uploadedImgUrl.Contains(img.Url))
                        {
                            Log.Info("Bild was already uploaded.");
                        }
                        else
                        {
                            // Create task which will be executed by the scheduler
                            if (img.Image != null && !img.Url.HasContent())
                            {
                                ((LinkedUploadTask)new ArtikelBildUploadTask(img, licenceKey)).OnCreate();
                            }

                            try
                            {
                                // The hash and the URL are recorded after the task is created, so
                                // later images with the same identity in this article are skipped.
                                if (imgHash.HasContent() && !uploadedImgHash.Contains(imgHash))
                                {
                                    uploadedImgHash.Add(imgHash);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }

                            try
                            {
                                if (img.Url.HasContent() && !uploadedImgUrl.Contains(img.Url))
                                    uploadedImgUrl.Add(img.Url);
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }
                        }
                    }
                }
            }

            return artikel;
        }

        /// <summary>
        /// Returns the header fields: 14 fixed columns, then the property names without condition
        /// ones, then "picture" repeated min(imageCount, 100) times. For example, properties
        /// {"Farbe", "Zustand"} with imageCount 3 give 14 + 1 + 3 = 18 columns.
        /// </summary>
        private static IEnumerable<string> CreateCsvHeader(HashSet<string> properties, int imageCount)
        {
            // The order of these fixed columns must match the first 14 fields built in
            // ArtikelToCsv, field for field.
            var fields = new List<string> {
                                                "id_category",
                                                "category",
                                                "ean",
                                                "title",
                                                "short_description",
                                                "description",
                                                "manufacturer",
                                                "mpn",
                                                "content_volume",
                                                "weight",
                                                "length",
                                                "width",
                                                "area",
                                                "quantity"
                                            };
            var _properties = new HashSet<string>();
            foreach (var property in properties)
            {
                // "zustand" and "condition" are compared after lowering case and trimming, so "
                // Zustand " is left out too. ArtikelToCsv applies the same filter to keep columns
                // aligned.
                if (!property.ToLower().Trim().Equals("zustand") && !property.ToLower().Trim().Equals("condition"))
                {
                    _properties.Add(property);
                }
            }

            // The cap keeps the header in step with the picture limit in ArtikelToCsv and Prepare.
            if (imageCount > MAXIMUMIMAGECOUNT)
                imageCount = MAXIMUMIMAGECOUNT;

            return fields.Concat(_properties).Concat(Enumerable.Repeat("picture", imageCount));
        }

        /// <summary>
        /// Builds one CSV row for an article as a field list in the same column order as
        /// CreateCsvHeader: the 14 fixed fields, then one value for each non-condition property,
        /// then the image URLs. It returns an empty list when the EAN is blank, and callers treat
        /// that as "no row".
        /// </summary>
        private static IEnumerable<string> ArtikelToCsv(Artikel artikel, HashSet<string> properties, ShopSettings shopSettings, int imageCount)
        {
            if (!artikel.Ean.HasContent(true))
                return new List<string>();

            // The first eight fields are portal id and name, EAN, title with the NameFolgt
            // placeholder removed, and short and long descriptions with placeholders and "xml"
            // tags removed. Next come the manufacturer ("Sonstige" if it is missing or blank) and
            // the MPN. The Grundpreis fields then go to one column by unit: volume (ml, l, fl oz,
            // gal), weight (g, kg, oz, lbs), length (mm, cm, m, km, yard), an always empty width,
            // area (m2, m3) and quantity (Stueck). The format "0.####" in the current culture
            // turns 1.5 Liter into "1.5l"; quantity is null without a Grundpreis.
            var fields = new List<string> {
                                            artikel.PortalId,
                                            artikel.PortalName,
                                            artikel.Ean,
                                            (artikel.Name ?? string.Empty).Replace(Constants.NameFolgt, string.Empty),
                                            HtmlUtils.StripTag((artikel.KurzBeschreibung ?? string.Empty).Replace(Constants.KurzBeschreibungFolgt, string.Empty).Replace(Constants.BeschreibungFolgt, string.Empty), "xml"),
                                            HtmlUtils.StripTag((artikel.Beschreibung ?? string.Empty).Replace(Constants.KurzBeschreibungFolgt, string.Empty).Replace(Constants.BeschreibungFolgt, string.Empty), "xml"),
                                            artikel.Hersteller != null ? (artikel.Hersteller.Name.Trim().HasContent() ? artikel.Hersteller.Name : "Sonstige") : "Sonstige",
                                            artikel.Mpn,
                                            artikel.Grundpreis==null? string.Empty:(artikel.Grundpreis.Unit==Unit.Milliliter ? artikel.Grundpreis.Volume.ToString("0.####")+"ml" : (artikel.Grundpreis.Unit==Unit.Liter ? artikel.Grundpreis.Volume.ToString("0.####")+"l":(artikel.Grundpreis.Unit==Unit.FluidOunces ? artikel.Grundpreis.Volume.ToString("0.####")+" fl oz":(artikel.Grundpreis.Unit==Unit.Gallons ? artikel.Grundpreis.Volume.ToString("0.####")+"gal" :string.Empty)))),
                                            artikel.Grundpreis==null? string.Empty:(artikel.Grundpreis.Unit==Unit.Gramm ? artikel.Grundpreis.Volume.ToString("0.####")+"g":(artikel.Grundpreis.Unit==Unit.Kilogramm ? artikel.Grundpreis.Volume.ToString("0.####")+"kg":(artikel.Grundpreis.Unit==Unit.Ounces ? artikel.Grundpreis.Volume.ToString("0.####")+"oz":(artikel.Grundpreis.Unit==Unit.Pfund ? artikel.Grundpreis.Volume.ToString("0.####")+"lbs" :string.Empty)))),
                                            artikel.Grundpreis==null? string.Empty:(artikel.Grundpreis.Unit==Unit.Millimeter ? artikel.Grundpreis.Volume.ToString("0.####")+"mm": (artikel.Grundpreis.Unit==Unit.Centimeter ? artikel.Grundpreis.Volume.ToString("0.####")+"cm":(artikel.Grundpreis.Unit==Unit.Meter ? artikel.Grundpreis.Volume.ToString("0.####")+"m":(artikel.Grundpreis.Unit==Unit.Kilometer ? artikel.Grundpreis.Volume.ToString("0.####")+"km":(artikel.Grundpreis.Unit==Unit.Yard ? artikel.Grundpreis.Volume.ToString("0.####")+" yard" :string.Empty))))),
                                            string.Empty,
                                            artikel.Grundpreis==null? string.Empty:(artikel.Grundpreis.Unit==Unit.Quadratmeter ? artikel.Grundpreis.Volume.ToString("0.####")+"m2": (artikel.Grundpreis.Unit==Unit.Kubikmeter ? artikel.Grundpreis.Volume.ToString("0.####")+"m3" :string.Empty)),
                                            artikel.Grundpreis==null? (string)null: (artikel.Grundpreis.Unit==Unit.Stueck ? artikel.Grundpreis.Volume.ToString("0.####") : string.Empty),
                                        }
        .ToList()
            .Concat(new List<string>())
            .Concat(properties.ToDictionary(property => property, property => shopSettings.AttributMapping.Get(artikel.FindAttribute(property), artikel.FindAttribute(property)))
            .Where(pair => !pair.Key.ToLower().Trim().Equals("zustand") && !pair.Key.ToLower().Trim().Equals("condition"))
            .Select(pair =>
            {
                // Condition properties are left out above, just as in the header, so they get no
                // field.
                if (!pair.Key.ToLower().Trim().Equals("zustand") && !pair.Key.ToLower().Trim().Equals("condition"))
                {
                    // Property values come from the attribute mapping applied to the article's
                    // value, falling back to the raw value when there is no mapping.
                    switch (pair.Key.ToLower())
                    {
                        case "fsk":
                        case "usk":
                            // For fsk and usk, the first digit run in the value is parsed and put
                            // into FreigegebenAbFormat; for example, "ab 16 Jahren" yields 16. A
                            // missing or digit-free value gives the Option's default.
                            return string.Format(Constants.FreigegebenAbFormat, Option<string>.Create(pair.Value)
                                                                                        .Map(s => Regex.Match(s, @"\d+").Value)
                                                                                        .ParseInt32()
                                                                                        .GetOrDefault());
                        default:
                            // All other properties are written as mapped, and the line builder
                            // later turns null into an empty column.
                            return pair.Value;
                    }
                }

                // This cannot be reached after the Where filter above, since condition keys are
                // already removed.
                return null;
            })
            .ToList())
            .ToList()
            .Concat(new List<string>());

            // The image fields are appended last, matching the "picture" columns at the end of the
            // header.
            var imageArray = new List<string>();

            // imageCount is the group maximum from DoWork, clamped to 100 just like in
            // CreateCsvHeader.
            if (imageCount > MAXIMUMIMAGECOUNT)
                imageCount = MAXIMUMIMAGECOUNT;

            // Only URLs that are non-empty, differ from the dummy image URL and pass
            // HtmlUtils.checkURL become picture fields, in the article's current image order;
            // imageCount bounds how many are taken.
            foreach (var image in artikel.ArtikelBilder)
            {
                if (image.Url.HasContent(true) && image.Url != ArtikelBild.CreateDummyImage().Url)
                {
                    if (HtmlUtils.checkURL(image.Url))
                    {
                        if (imageArray.Count <= imageCount)
                        {
                            imageArray.Add(image.Url);
                        }
                    }
                }
            }

            // An article with fewer images than the group maximum yields a shorter row; the
            // missing trailing picture columns are simply absent from that line.
            return fields.Concat(imageArray);
        }
    }
}
