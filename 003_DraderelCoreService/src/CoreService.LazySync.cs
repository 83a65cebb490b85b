/*
 * Schedules lazy product-sync work and prunes old log files for the core service. HandleLazyAdd
 * and HandleLazyMod each walk the shops through ForEachShop. For every shop allowed to sync now,
 * they build a TaskSyncArtikel and sort it into a serial or a parallel list. The lists are class
 * fields, so they carry tasks from the per-shop callbacks to the completion step, which hands them
 * to the executors. LoadAppSettings refreshes the appSettings field that those tasks capture.
 * HandleLogFiles runs a chain of independent deletion passes, each in its own try block, with
 * stricter retention when the log folder grows too large.
 */
namespace Draderel.Core.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Common;
    using Common.Database;
    using Common.Database.Unicorn;
    using Common.Logging;
    using Common.Settings;
    using Common.Utils;
    using Interface;
    using Marketplace;
    using Scheduler.Tasks;
    using Utils;

    public partial class CoreService : ServiceExpander
    {
        #region Methods

        /// <summary>
        /// Loads the application settings into the appSettings field through the given connection
        /// and may shorten the automatic core restart interval. On any exception the field keeps
        /// whatever value it held before, because the assignment never completes.
        /// </summary>
        private void LoadAppSettings(DatabaseConnector unicorn)
        {
            try
            {
                // The tasks built in HandleLazyAdd and HandleLazyMod read this field, so it must
                // be loaded before they run, or they get null or stale settings.
                appSettings = SettingsConnector.LoadSettings(unicorn);
                // The restart interval is overridden only when the stored setting exceeds
                // coreParameter.ServicesRestartIntervall. Otherwise, or when no settings were
                // loaded, autoCoreRestartIntervall is left unchanged.
                if (appSettings != null &&
                    appSettings.AutoRestartCoreIntervall > coreParameter.ServicesRestartIntervall)
                {
                    // The effective interval is the stored value minus CoreParameter.Seconds(60),
                    // so the core restart comes that much earlier than configured.
                    autoCoreRestartIntervall = Convert.ToInt32(appSettings.AutoRestartCoreIntervall) -
                                               CoreParameter.Seconds(60);
                }
            }
            catch (DatabaseException e)
            {
                // Database failures are logged as errors and swallowed, so a broken connection
                // does not stop the caller.
                Log.Error(e);
            }
            catch (Exception e)
            {
                // Every other exception goes to Log.Wtf and is also swallowed.
                Log.Wtf(e);
            }
        }

        /// <summary>
        /// Collects full product-sync tasks for every eligible shop, then queues them on the serial
        /// or parallel add executor once all shops have been visited. Nothing happens while the
        /// licence is inactive.
        /// </summary>
        private void HandleLazyAdd()
        {
            if (LicenceActive)
            {
                // ForEachShop gets two callbacks. The first runs per shop, receiving an id, a
                // database connection, the shop and its settings. The second runs after the shops
                // are done. Tasks are only collected in the first callback and only dispatched in
                // the second.
                ForEachShop(@"Artikel", lazyShopModulo, ActionValue.Add, (id, unicorn, shop, shopSettings) =>
                                                                             {
                                                                                 // Shops with product sync switched off contribute no
                                                                                 // task at all.
                                                                                 if (shopSettings.SyncArtikel)
                                                                                 {
                                                                                     // Outside the shop's configured lazy time spans, the
                                                                                     // shop is skipped for this round and a verbose
                                                                                     // message records why.
                                                                                     if (!TimeUtils.IsInRange(shopSettings.LazyTimeSpans))
                                                                                     {
                                                                                         Log.Verbose(
                                                                                                     "Lazy sync was suppressed for shop {0}, because of runtime settings",
                                                                                                     shop.Name);
                                                                                         return;
                                                                                     }

                                                                                     // The split combines this shop's value from
                                                                                     // lazyShopModulo (with 21 passed alongside the shop)
                                                                                     // and the id supplied by ForEachShop. The task
                                                                                     // therefore covers only the slice of products that
                                                                                     // this split selects.
                                                                                     var modulo = new ModuloSplit(
                                                                                         lazyShopModulo.Get(shop, 21),
                                                                                         id);
                                                                                     // SyncType.All makes this a full sync task. It
                                                                                     // captures the current appSettings field, so a later
                                                                                     // settings reload does not change tasks already
                                                                                     // built.
                                                                                     var task = new TaskSyncArtikel(
                                                                                         SyncType.All,
                                                                                         shop,
                                                                                         shopSettings,
                                                                                         appSettings,
                                                                                         modulo);
                                                                                     // This defaults to false. If the feature lookup
                                                                                     // below throws, the task is routed by ForceSerial
                                                                                     // alone.
                                                                                     var supportsSetArtikel = false;
                                                                                     try
                                                                                     {
                                                                                         // supportedFeatures is a per-shop cache of connector
                                                                                         // capabilities. It is locked because it is read and
                                                                                         // written by every shop callback.
                                                                                         lock (supportedFeatures)
                                                                                         {
                                                                                             // The inner dictionary is created the first time a
                                                                                             // shop is seen, so the indexer below cannot hit a
                                                                                             // missing shop key.
                                                                                             if (!supportedFeatures.ContainsKey(shop))
                                                                                             {
                                                                                                 supportedFeatures.Add(
                                                                                                                       shop,
                                                                                                                       new Dictionary
                                                                                                                           <Features, bool>());
                                                                                             }

                                                                                             // MarketplaceConnectors.Supports is called only on a
                                                                                             // cache miss. If it throws, no value is stored, so
                                                                                             // the next round asks the connector again.
                                                                                             if (
                                                                                                 !supportedFeatures[shop].ContainsKey(
                                                                                                                                      Features
                                                                                                                                          .SupportsSetArtikel))
                                                                                             {
                                                                                                 supportedFeatures
                                                                                                     [shop][
                                                                                                            Features
                                                                                                                .SupportsSetArtikel] =
                                                                                                         MarketplaceConnectors
                                                                                                             .Supports(
                                                                                                                       shop,
                                                                                                                       Features
                                                                                                                           .SupportsSetArtikel);
                                                                                             }

                                                                                             // Read back from the cache, so both a fresh and a
                                                                                             // cached answer reach the routing step the same way.
                                                                                             supportsSetArtikel =
                                                                                                 supportedFeatures[shop][
                                                                                                                         Features
                                                                                                                             .SupportsSetArtikel];
                                                                                         }
                                                                                     }
                                                                                     catch (Exception ex)
                                                                                     {
                                                                                         // A failed capability check is only logged as a
                                                                                         // warning. The task is still queued, using the
                                                                                         // default of false.
                                                                                         Log.Warning(ex);
                                                                                     }

                                                                                     // Shops that force serial processing, or whose
                                                                                     // connector supports set articles, go to the serial
                                                                                     // list. All others go to the parallel list.
                                                                                     if (shopSettings.ForceSerial ||
                                                                                         supportsSetArtikel)
                                                                                     {
                                                                                         lock (serialAddTasks)
                                                                                         {
                                                                                             serialAddTasks.Add(task);
                                                                                         }
                                                                                     }
                                                                                     else
                                                                                     {
                                                                                         // The parallel list has its own lock, so the serial
                                                                                         // and parallel lists can be filled independently.
                                                                                         lock (parallelAddTasks)
                                                                                         {
                                                                                             parallelAddTasks.Add(task);
                                                                                         }
                                                                                     }
                                                                                 }
                                                                             },
                                     onFinished =>
                                         {
                                             // The serial list stays locked for the whole
                                             // hand-off. Any callback trying to add a task waits
                                             // until the list has been dispatched and cleared.
                                             lock (serialAddTasks)
                                             {
                                                 if (serialAddTasks.Count > 0)
                                                 {
                                                     // Lists with more than two tasks are shuffled before
                                                     // dispatch, so no fixed shop order decides who runs
                                                     // first.
                                                     if (serialAddTasks.Count > 2)
                                                     {
                                                         serialAddTasks.Shuffle();
                                                     }

                                                     Log.Verbose("Found {0} tasks for lazy add serial", serialAddTasks.Count);

                                                     // One shared connection, opened with a new
                                                     // UnicornLogin, is used to enqueue every task on the
                                                     // serial add executor.
                                                     DatabaseConnector.DoWith(unicorn =>
                                                                              {
                                                                                  try
                                                                                  {
                                                                                      foreach (var task in serialAddTasks)
                                                                                      {
                                                                                          // Each AddTask call is wrapped in
                                                                                          // ExceptionUtils.DoCatched, one task at a time,
                                                                                          // rather than enqueuing the whole list in one call.
                                                                                          ExceptionUtils.DoCatched(() => executorAddSerial.AddTask(unicorn, task));
                                                                                      }

                                                                                      // The list is cleared only after the loop finishes.
                                                                                      // If anything in the try block throws first, the
                                                                                      // empty catch swallows it and the tasks stay in the
                                                                                      // list for the next completion run.
                                                                                      serialAddTasks.Clear();

                                                                                  }
                                                                                  catch
                                                                                  {
                                                                                      //dismiss
                                                                                  }
                                                                              }, new UnicornLogin());
                                                 }
                                             }

                                             // The parallel list follows the same steps under its
                                             // own lock: shuffle above two tasks, enqueue each
                                             // task on executorAddParallel, then clear.
                                             lock (parallelAddTasks)
                                             {
                                                 if (parallelAddTasks.Count > 0)
                                                 {
                                                     if (parallelAddTasks.Count > 2)
                                                     {
                                                         parallelAddTasks.Shuffle();
                                                     }

                                                     Log.Verbose(
                                                                 "Found {0} tasks for lazy add parallel",
                                                                 parallelAddTasks.Count);

                                                     // Uses its own connection, independent of the serial
                                                     // dispatch above.
                                                     DatabaseConnector.DoWith(unicorn =>
                                                                              {
                                                                                  try
                                                                                  {
                                                                                      foreach (var task in parallelAddTasks)
                                                                                      {
                                                                                          ExceptionUtils.DoCatched(() => executorAddParallel.AddTask(unicorn, task));
                                                                                      }

                                                                                      // As with the serial list, clearing is skipped if
                                                                                      // the loop throws, and the leftover tasks are
                                                                                      // dispatched again next time.
                                                                                      parallelAddTasks.Clear();

                                                                                  }
                                                                                  catch
                                                                                  {
                                                                                      //dismiss
                                                                                  }
                                                                              }, new UnicornLogin());
                                                 }
                                             }
                                         });
            }
        }

        /// <summary>
        /// Collects modification-only sync tasks for each eligible shop, with the same licence,
        /// sync-flag and time-window gates as the add path. Dispatch is left to
        /// HandleLazyModFinished.
        /// </summary>
        private void HandleLazyMod()
        {
            if (LicenceActive)
            {
                // Uses ActionValue.Mod, and the serialModTasks and parallelModTasks lists, which
                // are separate from the lists used for adds.
                ForEachShop(@"Artikel", lazyShopModulo, ActionValue.Mod,
                            (id, unicorn, shop, shopSettings) =>
                                {
                                    if (shopSettings.SyncArtikel)
                                    {
                                        if (!TimeUtils.IsInRange(shopSettings.LazyTimeSpans))
                                        {
                                            Log.Verbose("Lazy sync was suppressed for shop {0}, because of runtime settings",
                                                        shop.Name);
                                            return;
                                        }

                                        // Built exactly as in the add path, from this shop's
                                        // lazyShopModulo value and the id given by ForEachShop.
                                        var modulo = new ModuloSplit(lazyShopModulo.Get(shop, 21), id);
                                        // SyncType.Mod limits the task to modifications instead of
                                        // a full sync.
                                        var task = new TaskSyncArtikel(SyncType.Mod, shop, shopSettings, appSettings, modulo);
                                        // Only ForceSerial picks the serial list here. Unlike the
                                        // add path, connector features are not consulted.
                                        if (shopSettings.ForceSerial)
                                        {
                                            lock (serialModTasks)
                                            {
                                                serialModTasks.Add(task);
                                            }
                                        }
                                        else
                                        {
                                            lock (parallelModTasks)
                                            {
                                                parallelModTasks.Add(task);
                                            }
                                        }
                                    }
                                },
                            HandleLazyModFinished);
            }
        }

        /// <summary>
        /// Deletes old log data in independent passes. The passes cover daily logs under the
        /// setting's retention, month folders, a fixed 35-day daily retention, instance files older
        /// than a month, and stricter 14-day and then 3-day retention while the log folder stays
        /// above the size limit. Each pass has its own try block, so one failing pass does not skip
        /// the rest.
        /// </summary>
        private void HandleLogFiles()
        {
            try
            {
                // Settings are loaded fresh through a dedicated connection. The local appSettings
                // hides the field of the same name, so this method never changes the field.
                DatabaseConnector.DoWith(unicorn =>
                                         {
                                             // If settings come back null, reading
                                             // LogTruncationLimit throws. That exception lands in
                                             // the general catch below and ends this pass
                                             // silently.
                                             var appSettings = SettingsConnector.LoadSettings(unicorn);
                                             // A limit of zero or less turns off the configurable
                                             // retention pass. The fixed passes further down still
                                             // run.
                                             if (appSettings.LogTruncationLimit > 0)
                                             {
                                                 // Visits each day from three months ago up to
                                                 // LogTruncationLimit days ago. With a limit of 10,
                                                 // for example, every day from three months back to
                                                 // ten days back has its five daily log files
                                                 // deleted.
                                                 foreach (var day in
                                                     DateTime.Now.AddMonths(-3).EachDay(DateTime.Now.AddDays(-1 * appSettings.LogTruncationLimit)))
                                                 {
                                                     FileUtils.DeleteIfExists(Path.Combine(
                                                                                           JsonTxtProvider.FileNameBase,
                                                                                           string.Format(
                                                                                                         @"{0}-Live.log",
                                                                                                         JsonTxtProvider.GetDatePath(day))));
                                                     FileUtils.DeleteIfExists(Path.Combine(
                                                                                           JsonTxtProvider.FileNameBase,
                                                                                           string.Format(
                                                                                                         @"{0}-Core.log",
                                                                                                         JsonTxtProvider.GetDatePath(day))));
                                                     FileUtils.DeleteIfExists(Path.Combine(
                                                                                           JsonTxtProvider.FileNameBase,
                                                                                           string.Format(
                                                                                                         @"{0}-Updater.log",
                                                                                                         JsonTxtProvider.GetDatePath(day))));
                                                     FileUtils.DeleteIfExists(Path.Combine(
                                                                                           JsonTxtProvider.FileNameBase,
                                                                                           string.Format(
                                                                                                         @"{0}-UserInterface.log",
                                                                                                         JsonTxtProvider.GetDatePath(day))));
                                                     FileUtils.DeleteIfExists(Path.Combine(
                                                                                           JsonTxtProvider.FileNameBase,
                                                                                           string.Format(
                                                                                                         @"{0}-Unknown.log",
                                                                                                         JsonTxtProvider.GetDatePath(day))));
                                                 }
                                             }
                                         },
                                         new UnicornLogin());
            }
            catch (KeyNotFoundException)
            {
                // A KeyNotFoundException while loading settings is reported as missing registry
                // data. The remaining passes still run.
                Log.Error("No registry data found");
            }
            catch (DatabaseException e)
            {
                Log.Error(e);
            }
            catch (Exception)
            {
                //dismiss
            }

            // Removes whole month folders, from January 2014 up to two months before now.
            try
            {
                // EachMonth walks month by month. GetMonthPath turns each month into its folder
                // under FileNameBase.
                foreach (DateTime date in DateTime.Parse(@"2014-01-01 00:00:00").EachMonth(DateTime.Now.AddMonths(-2)))
                {
                    DirectoryUtils.DeleteIfExists(
                                                  Path.Combine(
                                                               JsonTxtProvider.FileNameBase,
                                                               JsonTxtProvider.GetMonthPath(date)),
                                                  true);
                }
            }
            catch (Exception)
            {
                //dismiss
            }

            // Fixed retention that ignores the setting: the five daily log kinds are deleted for
            // each day from three months ago up to 35 days ago.
            try
            {
                // Days older than three months are not visited here. Those are left to the
                // month-folder pass above.
                foreach (
                    var date in DateTime.Now.AddMonths(-3).EachDay(DateTime.Now.AddDays(-35)))
                {
                    FileUtils.DeleteIfExists(Path.Combine(
                                                          JsonTxtProvider.FileNameBase,
                                                          string.Format(@"{0}-Live.log", JsonTxtProvider.GetDatePath(date))));
                    FileUtils.DeleteIfExists(Path.Combine(
                                                          JsonTxtProvider.FileNameBase,
                                                          string.Format(@"{0}-Core.log", JsonTxtProvider.GetDatePath(date))));
                    FileUtils.DeleteIfExists(Path.Combine(
                                                          JsonTxtProvider.FileNameBase,
                                                          string.Format(@"{0}-Updater.log", JsonTxtProvider.GetDatePath(date))));
                    FileUtils.DeleteIfExists(Path.Combine(
                                                          JsonTxtProvider.FileNameBase,
                                                          string.Format(@"{0}-UserInterface.log", JsonTxtProvider.GetDatePath(date))));
                    FileUtils.DeleteIfExists(Path.Combine(
                                                          JsonTxtProvider.FileNameBase,
                                                          string.Format(@"{0}-Unknown.log", JsonTxtProvider.GetDatePath(date))));
                }
            }
            catch (Exception)
            {
                //dismiss
            }

            // Removes files directly in the instance folder whose creation time is more than one
            // month old.
            try
            {
                var instanceBaseFiles = Directory.GetFiles(JsonTxtProvider.InstanceBase);
                foreach (var instanceBaseFile in instanceBaseFiles)
                {
                    try
                    {
                        // Each file has its own try block, so one locked or vanished file is
                        // logged and the loop moves on to the next.
                        var fileInfo = new FileInfo(instanceBaseFile);
                        var created = fileInfo.CreationTime;
                        // Files are aged by creation time, not by last write.
                        if (created < DateTime.Now.AddMonths(-1))
                            fileInfo.Delete();
                    }
                    catch (Exception e)
                    {
                        // Per-file failures are logged as warnings. A failure to list the folder
                        // is swallowed by the outer catch.
                        Log.Warning(e);
                    }
                }
            }
            catch (Exception)
            {
                //dismiss
            }

            // Size-based pruning runs after the age-based passes, so the size measured here
            // already reflects those deletions.
            try
            {
                // The size is in kilobytes, so 5*1024*1024 = 5,242,880 KB, which is 5 GiB. Above
                // that, the retention for daily logs and instance files is tightened to 14 days.
                if (DirectoryUtils.GetDirectorySizeInKb(JsonTxtProvider.FileNameBase) > 5*1024*1024)
                {
                    // above 5gb

                    // two weeks
                    try
                    {
                        // Same five daily log kinds as before, now deleted for each day from three
                        // months ago up to 14 days ago.
                        foreach (var date in
                            DateTime.Now.AddMonths(-3).EachDay(DateTime.Now.AddDays(-14)))
                        {
                            FileUtils.DeleteIfExists(Path.Combine(
                                                                  JsonTxtProvider.FileNameBase,
                                                                  string.Format(
                                                                                @"{0}-Live.log",
                                                                                JsonTxtProvider.GetDatePath(date))));
                            FileUtils.DeleteIfExists(Path.Combine(
                                                                  JsonTxtProvider.FileNameBase,
                                                                  string.Format(
                                                                                @"{0}-Core.log",
                                                                                JsonTxtProvider.GetDatePath(date))));
                            FileUtils.DeleteIfExists(Path.Combine(
                                                                  JsonTxtProvider.FileNameBase,
                                                                  string.Format(
                                                                                @"{0}-Updater.log",
                                                                                JsonTxtProvider.GetDatePath(date))));
                            FileUtils.DeleteIfExists(Path.Combine(
                                                                  JsonTxtProvider.FileNameBase,
                                                                  string.Format(
                                                                                @"{0}-UserInterface.log",
                                                                                JsonTxtProvider.GetDatePath(date))));
                            FileUtils.DeleteIfExists(Path.Combine(
                                                                  JsonTxtProvider.FileNameBase,
                                                                  string.Format(
                                                                                @"{0}-Unknown.log",
                                                                                JsonTxtProvider.GetDatePath(date))));
                        }
                    }
                    catch (Exception)
                    {
                        //dismiss
                    }

                    // Instance files created more than 14 days ago are deleted, one try block per
                    // file as in the monthly pass.
                    try
                    {
                        var instanceBaseFiles = Directory.GetFiles(JsonTxtProvider.InstanceBase);
                        foreach (var instanceBaseFile in instanceBaseFiles)
                        {
                            try
                            {
                                var fileInfo = new FileInfo(instanceBaseFile);
                                var created = fileInfo.CreationTime;
                                if (created < DateTime.Now.AddDays(-14))
                                    fileInfo.Delete();
                            }
                            catch (Exception e)
                            {
                                Log.Warning(e);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //dismiss
                    }

                    // The folder is measured again after the 14-day pruning. Only if it is still
                    // above 5,242,880 KB does the 3-day retention apply.
                    if (DirectoryUtils.GetDirectorySizeInKb(JsonTxtProvider.FileNameBase) > 5*1024*1024)
                    {
                        // above 5gb

                        // three days
                        try
                        {
                            // Last resort: daily logs are deleted for each day from three months
                            // ago up to three days ago.
                            foreach (var date in
                                DateTime.Now.AddMonths(-3).EachDay(DateTime.Now.AddDays(-3)))
                            {
                                FileUtils.DeleteIfExists(Path.Combine(
                                                                      JsonTxtProvider.FileNameBase,
                                                                      string.Format(
                                                                                    @"{0}-Live.log",
                                                                                    JsonTxtProvider.GetDatePath(date))));
                                FileUtils.DeleteIfExists(Path.Combine(
                                                                      JsonTxtProvider.FileNameBase,
                                                                      string.Format(
                                                                                    @"{0}-Core.log",
                                                                                    JsonTxtProvider.GetDatePath(date))));
                                FileUtils.DeleteIfExists(Path.Combine(
                                                                      JsonTxtProvider.FileNameBase,
                                                                      string.Format(
                                                                                    @"{0}-Updater.log",
                                                                                    JsonTxtProvider.GetDatePath(date))));
                                FileUtils.DeleteIfExists(Path.Combine(
                                                                      JsonTxtProvider.FileNameBase,
                                                                      string.Format(
                                                                                    @"{0}-UserInterface.log",
                                                                                    JsonTxtProvider.GetDatePath(date))));
                                FileUtils.DeleteIfExists(Path.Combine(
                                                                      JsonTxtProvider.FileNameBase,
                                                                      string.Format(
                                                                                    @"{0}-Unknown.log",
                                                                                    JsonTxtProvider.GetDatePath(date))));
                            }
                        }
                        catch (Exception)
                        {
                            //dismiss
                        }

                        // Instance files created more than three days ago are deleted under the
                        // same per-file error handling.
                        try
                        {
                            var instanceBaseFiles = Directory.GetFiles(JsonTxtProvider.InstanceBase);
                            foreach (var instanceBaseFile in instanceBaseFiles)
                            {
                                try
                                {
                                    var fileInfo = new FileInfo(instanceBaseFile);
                                    var created = fileInfo.CreationTime;
                                    if (created < DateTime.Now.AddDays(-3))
                                        fileInfo.Delete();
                                }
                                catch (Exception e)
                                {
                                    Log.Warning(e);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            //dismiss
                        }
                    }
                }
            }
            catch (Exception)
            {
                //dismiss
            }

            // Logged after every pass, even when some passes failed and swallowed their
            // exceptions.
            Log.Info("Truncated old logfiles");
        }

        #endregion
    }
}
