/*
 * Timer-driven handlers that queue background tasks on separate executors and run periodic
 * per-shop maintenance. Most handlers do nothing unless LicenceActive is set; the licence check is
 * gated only by awaitingStop. Work that needs a database connector is handed as a callback either
 * to DatabaseConnector.DoWith with a new UnicornLogin or to ForEachShop for per-shop work, and
 * each callback delegate is created once and kept in a field for reuse. Per-shop handlers change
 * the shop's settings and save them, so failure counters and next-run times carry over between
 * ticks. Pending mod tasks wait in two shared lists that are locked while they are drained.
 */
namespace Draderel.Core.Service
{
    using Common.Database;
    using Common.Database.Unicorn;
    using Common.Logging;
    using Common.Settings;
    using Common.Utils;
    using Interface;
    using Scheduler.Executor;
    using Scheduler.Tasks;
    using Scheduler.Tasks.Tasks;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Draderel.Utils;
    using Utils;
    using Wawi.JTL.NewTable;

    public partial class CoreService : ServiceExpander
    {
        private sealed partial class k
        {
            /// <summary>
            /// Drains the serial list first and the parallel list second. Each list's lock is held
            /// for the whole DoWith call, so the enumeration and Clear inside the callback run
            /// under that lock whenever DoWith invokes the callback before returning. An empty list
            /// skips DoWith entirely, so no login is created for it.
            /// </summary>
            internal void ProcessLazyModTasks(object onFinished)
            {
                lock (serialModTasks)
                {
                    if (serialModTasks.Count > 0)
                    {
                        // Lists with one or two entries keep their current order; Shuffle is
                        // called only for three or more entries.
                        if (serialModTasks.Count > 2)
                        {
                            serialModTasks.Shuffle();
                        }
                        Log.Verbose("Found {0} articles for lazy mod serial", serialModTasks.Count);
                        // The ?? assignment creates the delegate on the first call and reuses the
                        // stored one on every later tick.
                        DatabaseConnector.DoWith(it ?? (it = AddSerialModTasks), new UnicornLogin());
                    }
                }

                lock (parallelModTasks)
                {
                    if (parallelModTasks.Count > 0)
                    {
                        if (parallelModTasks.Count > 2)
                        {
                            parallelModTasks.Shuffle();
                        }
                        Log.Verbose("Found {0} articles for lazy mod parallel", parallelModTasks.Count);
                        // Same caching pattern as the serial branch, with its own field so the two
                        // callbacks never overwrite each other.
                        DatabaseConnector.DoWith(iu ?? (iu = AddParallelModTasks), new UnicornLogin());
                    }
                }
            }

            /// <summary>
            /// Hands every queued serial task to executorSetSerial using the connector supplied by
            /// DoWith, then empties the list. It must run while the caller holds the lock on
            /// serialModTasks.
            /// </summary>
            internal void AddSerialModTasks(DatabaseConnector unicorn)
            {
                // The empty catch swallows anything that escapes the loop. In that case Clear is
                // skipped and the entries remain queued for the next pass.
                try
                {
                    foreach (Task task in serialModTasks)
                    {
                        // The lambda captures this local copy rather than the loop variable
                        // itself.
                        Task current = task;
                        // Each add gets its own DoCatched call at Warning level, so the handling
                        // of one task's add is kept separate from the others.
                        ExceptionUtils.DoCatched(() =>
                        {
                            executorSetSerial.AddTask(unicorn, current);
                        }, false, Log.LogLevel.Warning);
                    }
                    // Clear runs only after the loop finishes, so tasks are removed only after an
                    // add was attempted for each of them.
                    serialModTasks.Clear();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Parallel counterpart of AddSerialModTasks: same loop, per-task DoCatched and Clear,
            /// but it drains parallelModTasks into executorSetParallel.
            /// </summary>
            internal void AddParallelModTasks(DatabaseConnector unicorn)
            {
                try
                {
                    foreach (Task task in parallelModTasks)
                    {
                        Task current = task;
                        ExceptionUtils.DoCatched(() =>
                        {
                            executorSetParallel.AddTask(unicorn, current);
                        }, false, Log.LogLevel.Warning);
                    }
                    parallelModTasks.Clear();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Queues a fresh TaskDetectStatus without a connector. It is a no-op while the licence
            /// is inactive, and the two adders below follow the same pattern.
            /// </summary>
            internal void AddDetectStatusTask()
            {
                if (il.LicenceActive)
                {
                    executorDetectStatus.AddTask(new TaskDetectStatus());
                }
            }

            internal void AddUploadEanTask()
            {
                if (il.LicenceActive)
                {
                    executorUploadEan.AddTask(new TaskUploadEan());
                }
            }

            internal void AddSendReportTask()
            {
                if (il.LicenceActive)
                {
                    executorUploadReport.AddTask(new TaskSendReport());
                }
            }

            /// <summary>
            /// Not gated on LicenceActive, so a licence check is still queued while the licence is
            /// inactive. It is skipped only once awaitingStop is set.
            /// </summary>
            internal void AddCheckLicenceTask()
            {
                if (il.awaitingStop)
                {
                    return;
                }
                // An exception from AddTask is logged as two errors and goes no further, so a
                // failing executor does not break the timer callback.
                try
                {
                    executorParallel.AddTask(new TaskCheckLicence(il));
                }
                catch (Exception ex)
                {
                    Log.Error("Error on adding task to TaskExecutor");
                    Log.Error(ex);
                }
            }

            /// <summary>
            /// Loads the settings through a connector and queues a backup if one is due, and only
            /// while the licence is active.
            /// </summary>
            internal void CheckAutoBackup()
            {
                if (il.LicenceActive)
                {
                    try
                    {
                        DatabaseConnector.DoWith(iw ?? (iw = AddBackupTaskIfDue), new UnicornLogin());
                    }
                    catch (KeyNotFoundException)
                    {
                        // A missing key is reported with its own message. Every other exception is
                        // logged in the generic form below.
                        Log.Error("No registry data found");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error on adding task to TaskExecutor");
                        Log.Error(ex);
                    }
                }
            }

            /// <summary>
            /// Reads ApplicationSettings fresh through the given connector, so changes to the
            /// auto-backup settings take effect on the next tick.
            /// </summary>
            internal void AddBackupTaskIfDue(DatabaseConnector unicorn)
            {
                ApplicationSettings settings = SettingsConnector.LoadSettings(unicorn);
                if (settings.AutoBackupAktiv)
                {
                    // The interval is cast to int and added as hours. Example: LastAutoBackup at
                    // 08:00 with interval 24 makes the backup due once the clock passes 08:00 the
                    // next day; at exactly 08:00 the strict comparison still waits.
                    if (settings.LastAutoBackup.AddHours((int)settings.AutoBackupInterval) < DateTime.Now)
                    {
                        executorParallel.AddTask(unicorn, new TaskBackup());
                    }
                }
            }

            /// <summary>
            /// Same structure as CheckAutoBackup, but it goes through the generic
            /// DoWith&lt;bool&gt; because the callback returns a value.
            /// </summary>
            internal void DetectGhosts()
            {
                if (il.LicenceActive)
                {
                    try
                    {
                        DatabaseConnector.DoWith<bool>(ix ?? (ix = AddDetectGhostsTask), new UnicornLogin());
                    }
                    catch (KeyNotFoundException)
                    {
                        Log.Error("No registry data found");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error on adding task to TaskExecutor");
                        Log.Error(ex);
                    }
                }
            }

            /// <summary>
            /// The connector parameter only matches the callback signature and is not used; the
            /// task is queued without it and AddTask's result is returned.
            /// </summary>
            internal bool AddDetectGhostsTask(DatabaseConnector unicorn)
            {
                return executorParallel.AddTask(new TaskDetectGhosts());
            }

            /// <summary>
            /// Runs ScheduleCompleteUpdate for each shop through ForEachShop under the name
            /// CompleteUpdate, and only while the licence is active.
            /// </summary>
            internal void ScheduleCompleteUpdates()
            {
                if (il.LicenceActive)
                {
                    il.ForEachShop("CompleteUpdate", iy ?? (iy = ScheduleCompleteUpdate), true);
                }
            }

            /// <summary>
            /// Acts only for shops with article sync on and an interval other than Never. It first
            /// makes sure NextCompleteUpdate is set, then, once that time has passed, stores the
            /// following date and reschedules all articles of the shop for update.
            /// </summary>
            internal void ScheduleCompleteUpdate(DatabaseConnector unicorn, UShop shop, ShopSettings shopSettings)
            {
                if (shopSettings.SyncArtikel && shopSettings.CompleteUpdateIntervall != ShopSettings.CompleteUpdateIntervallEnum.Never)
                {
                    // First run for this shop: a start date is computed and saved so the due check
                    // below has a value to compare.
                    if (!shopSettings.NextCompleteUpdate.HasValue)
                    {
                        // One year ahead is the fallback. The branches below replace it only when
                        // their date helper returns normally.
                        DateTime nextCompleteUpdate = DateTime.Now.AddYears(1);
                        // The three interval values are tested with separate ifs, but they are
                        // distinct, so at most one assignment happens.
                        if (shopSettings.CompleteUpdateIntervall == ShopSettings.CompleteUpdateIntervallEnum.Weekly)
                        {
                            ExceptionUtils.DoCatched(() =>
                            {
                                // Weekly: the Saturday that DateTimeUtils.Next returns, plus 21
                                // hours. If Next returns that Saturday at midnight, the result is
                                // 21:00 that Saturday.
                                nextCompleteUpdate = DateTimeUtils.Next(DateTime.Now, DayOfWeek.Saturday).AddHours(21d);
                            }, false, Log.LogLevel.Warning);
                        }
                        if (shopSettings.CompleteUpdateIntervall == ShopSettings.CompleteUpdateIntervallEnum.Monthly)
                        {
                            ExceptionUtils.DoCatched(() =>
                            {
                                // Monthly and quarterly first move forward with NextMonth or
                                // NextQuarter, then take the following Saturday plus 21 hours in
                                // the same way.
                                nextCompleteUpdate = DateTimeUtils.Next(DateTimeUtils.NextMonth(DateTime.Now), DayOfWeek.Saturday).AddHours(21d);
                            }, false, Log.LogLevel.Warning);
                        }
                        if (shopSettings.CompleteUpdateIntervall == ShopSettings.CompleteUpdateIntervallEnum.Quarterly)
                        {
                            ExceptionUtils.DoCatched(() =>
                            {
                                nextCompleteUpdate = DateTimeUtils.Next(DateTimeUtils.NextQuarter(DateTime.Now), DayOfWeek.Saturday).AddHours(21d);
                            }, false, Log.LogLevel.Warning);
                        }
                        shopSettings.NextCompleteUpdate = nextCompleteUpdate;
                        // The save happens right away, so a restart before the due date does not
                        // compute the start date again.
                        SettingsConnector.SaveSettings(unicorn, "CoreService", shop, shopSettings, true);
                    }

                    // Comparing a nullable DateTime yields false for null, but after the block
                    // above the value is always set here.
                    if (shopSettings.NextCompleteUpdate <= DateTime.Now)
                    {
                        try
                        {
                            // The next date is worked out with the same rules as the first-time
                            // setup, always starting from the current time.
                            DateTime nextCompleteUpdate = DateTime.Now.AddYears(1);
                            if (shopSettings.CompleteUpdateIntervall == ShopSettings.CompleteUpdateIntervallEnum.Weekly)
                            {
                                ExceptionUtils.DoCatched(() =>
                                {
                                    nextCompleteUpdate = DateTimeUtils.Next(DateTime.Now, DayOfWeek.Saturday).AddHours(21d);
                                }, false, Log.LogLevel.Warning);
                            }
                            if (shopSettings.CompleteUpdateIntervall == ShopSettings.CompleteUpdateIntervallEnum.Monthly)
                            {
                                ExceptionUtils.DoCatched(() =>
                                {
                                    nextCompleteUpdate = DateTimeUtils.Next(DateTimeUtils.NextMonth(DateTime.Now), DayOfWeek.Saturday).AddHours(21d);
                                }, false, Log.LogLevel.Warning);
                            }
                            if (shopSettings.CompleteUpdateIntervall == ShopSettings.CompleteUpdateIntervallEnum.Quarterly)
                            {
                                ExceptionUtils.DoCatched(() =>
                                {
                                    nextCompleteUpdate = DateTimeUtils.Next(DateTimeUtils.NextQuarter(DateTime.Now), DayOfWeek.Saturday).AddHours(21d);
                                }, false, Log.LogLevel.Warning);
                            }
                            // The new date is saved before any rescheduling. If a reschedule step
                            // throws, the shop is still not found due again on the next tick.
                            shopSettings.NextCompleteUpdate = nextCompleteUpdate;
                            SettingsConnector.SaveSettings(unicorn, "CoreService", shop, shopSettings, true);

                            try
                            {
                                // Marks the shop's articles with ActionValue.Update. A failure is
                                // logged as a warning and does not stop the Wawi-side step below.
                                UArtikel.ReSchedule(unicorn, shop, ActionValue.Update, "CoreService.CompleteUpdate");
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex);
                            }

                            try
                            {
                                // The Wawi-side reschedule runs only when the application-wide
                                // switch is on and the shop has a positive ShopInsteadOfTrigger
                                // id.
                                if (appSettings.UseShopInsteadOfTrigger && shopSettings.ShopInsteadOfTrigger > 0L)
                                {
                                    // This step uses a second connector built from the shop's
                                    // JtlAccess rather than the unicorn connector passed in.
                                    DatabaseConnector.DoWith((DatabaseConnector wawi) =>
                                    {
                                        TArtikelShop.ReSheduleShopAllArtikel(wawi, new WawiShop(shopSettings.ShopInsteadOfTrigger));
                                    }, shopSettings.JtlAccess);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex);
                        }
                    }
                }
            }

            internal void CheckAllWawiCredentials()
            {
                if (il.LicenceActive)
                {
                    il.ForEachShop("CheckWawiCredentials", iz ?? (iz = CheckShopWawiCredentials), false);
                }
            }

            /// <summary>
            /// Tracks Wawi connection failures per shop. After twelve failed checks in a row on an
            /// active shop it deactivates the shop and sends warnings. When a later check succeeds
            /// it reactivates the shop, provided the market credentials and the Wawi version also
            /// pass.
            /// </summary>
            internal void CheckShopWawiCredentials(DatabaseConnector unicorn, UShop shop, ShopSettings shopSettings)
            {
                try
                {
                    if (CoreService.CheckWawiCredentials(shopSettings))
                    {
                        // Reactivation needs an earlier failure streak, the shop having been
                        // active when that streak began, and successful market credential and Wawi
                        // version checks. A shop that was switched off by hand stays off.
                        if (shopSettings.WawiCredentialFailureCount > 0L && shopSettings.CredentialFailureShopWasActiveBefore && CoreService.CheckMarketCredentials(shop, shopSettings) && CoreService.CheckWawiVersion(unicorn, shopSettings))
                        {
                            shopSettings.ShopAktiv = true;
                        }
                        // Any success resets the streak, whether or not the shop was reactivated.
                        shopSettings.WawiCredentialFailureCount = 0L;
                    }
                    else if (shopSettings.ShopAktiv)
                    {
                        // Failures are counted only while the shop is active. On the first failure
                        // the flag is recorded, and because ShopAktiv is true in this branch it is
                        // always set to true. The market check shares this flag.
                        if (shopSettings.WawiCredentialFailureCount == 0L)
                        {
                            shopSettings.CredentialFailureShopWasActiveBefore = shopSettings.ShopAktiv;
                        }
                        shopSettings.WawiCredentialFailureCount += 1L;
                        // The test uses == 12, so the shutdown and the messages happen once per
                        // streak. Trace: the 12th failure deactivates the shop; later failures
                        // skip this branch because ShopAktiv is now false, so the counter stays at
                        // 12 until a success resets it.
                        if (shopSettings.WawiCredentialFailureCount == 12L && shopSettings.CredentialFailureShopWasActiveBefore)
                        {
                            shopSettings.ShopAktiv = false;
                            // Shows a German notice in the GUI naming the shop and its
                            // marketplace.
                            ApplicationSettings.SetGuiNotification(string.Format("Shop {0}(Marktplatz: {1}) wurde deaktivert,\r\nda wiederholt keine Verbindung zur Wawi hergestellt werden konnte.", shop.Name, shop.Marketplace));

                            // The plain-text mail body is German and includes the greeting and
                            // signature. It says the connection failed during the last 6 hours;
                            // that figure is fixed text and is not computed from the counter.
                            StringBuilder text = new StringBuilder();
                            text.AppendLine("Sehr geehrter Anwender, sehr geehrte Anwenderin,");
                            text.AppendLine();
                            text.AppendLine("wir möchten Sie hiermit informieren, dass unicorn 2 innerhalb der letzten 6 Stunden");
                            text.AppendLine("für den nachfolgenden Marktplatzshop keine Verbindung zur Wawi Datenbank herstellen konnte:");
                            text.AppendLine();
                            text.AppendLine(string.Format("Marktplatz: {0}, Shop: {1}", shop.Marketplace, shop.Name));
                            text.AppendLine();
                            text.AppendLine("Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können,");
                            text.AppendLine("öffnen Sie die unicorn 2 Konfigurationsoberfläche, wählen den betroffenen Marktplatzshop links");
                            text.AppendLine("im Menü aus, klicken oben auf \"Wawi Zugang\" und geben die korrekten Wawi Datenbank Zugangsdaten ein.");
                            text.AppendLine();
                            text.AppendLine("Hinweis: Wenn die Wawi Datenbank gehostet sein sollte, prüfen Sie bitte auch Ihre Internetverbindung,");
                            text.AppendLine("bzw. fragen Sie bei Ihrem Hoster nach ob es innerhalb der letzten 6 Stunden bekannte Probleme");
                            text.AppendLine("gegeben hat und leiten Sie ihm ggf. diese E-Mail weiter.");
                            text.AppendLine();
                            text.AppendLine("Mit freundlichen Grüßen");
                            text.AppendLine("und den besten Wünschen,");
                            text.AppendLine();
                            text.AppendLine("telmevik software");
                            string textPlain = text.ToString();

                            // The HTML variant has no greeting or signature. The greeting is
                            // passed separately to GenerateHtmlFromTemplate below.
                            StringBuilder html = new StringBuilder();
                            html.AppendLine("wir möchten Sie hiermit informieren, dass unicorn 2 innerhalb der letzten 6 Stunden für den nachfolgenden Marktplatzshop keine Verbindung zur Wawi Datenbank herstellen konnte:<br><br>");
                            html.AppendLine(string.Format("Marktplatz: {0}, Shop: {1}<br><br>", shop.Marketplace, shop.Name));
                            html.AppendLine("Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können, öffnen Sie die unicorn 2 Konfigurationsoberfläche, wählen den betroffenen Marktplatzshop links im Menü aus, klicken oben auf \"Wawi Zugang\" und geben die korrekten Wawi Datenbank Zugangsdaten ein.<br><br>");
                            html.AppendLine("Hinweis: Wenn die Wawi Datenbank gehostet sein sollte, prüfen Sie bitte auch Ihre Internetverbindung, bzw. fragen Sie bei Ihrem Hoster nach ob es innerhalb der letzten 6 Stunden bekannte Probleme gegeben hat und leiten Sie ihm ggf. diese E-Mail weiter.");
                            string htmlBody = html.ToString();

                            // No mail is sent when the recipient list is empty, for example when a
                            // semicolon-separated setting contains no part with '@'.
                            List<string> recipients = GetWarningRecipients();
                            if (recipients.Count > 0)
                            {
                                Mailer mailer = new Mailer
                                {
                                    @from = "noreply@mailer.example",
                                    to = recipients,
                                    subject = string.Format("unicorn 2 - Datenbank-Zugangsdaten falsch für Wawi: {0}, Shop: {1}", shop.Marketplace, shop.Name),
                                    textPlain = textPlain,
                                    server = "mailout.mailer.example",
                                    port = 587,
                                    login = "<SMTP_LOGIN>",
                                    pass = "<SMTP_PASSWORD>"
                                };
                                mailer.GenerateHtmlFromTemplate("Sehr geehrter Anwender, sehr geehrte Anwenderin,", htmlBody);
                                mailer.Send();
                            }
                        }
                    }
                    // Saving happens on every pass where no exception occurs, including passes
                    // that changed nothing. An exception anywhere above skips the save, so counter
                    // changes from that pass are lost.
                    SettingsConnector.SaveSettings(unicorn, "CoreService.CheckWawiCredentials()", shop, shopSettings, true);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
            }

            internal void CheckAllMarketCredentials()
            {
                if (il.LicenceActive)
                {
                    il.ForEachShop("CheckMarketCredentials", ja ?? (ja = CheckShopMarketCredentials), false);
                }
            }

            /// <summary>
            /// Mirror of CheckShopWawiCredentials for the marketplace connection. It keeps
            /// MarketCredentialFailureCount, shares CredentialFailureShopWasActiveBefore, and for
            /// reactivation requires the Wawi credentials and Wawi version checks to pass.
            /// </summary>
            internal void CheckShopMarketCredentials(DatabaseConnector unicorn, UShop shop, ShopSettings shopSettings)
            {
                try
                {
                    if (CoreService.CheckMarketCredentials(shop, shopSettings))
                    {
                        if (shopSettings.MarketCredentialFailureCount > 0L && shopSettings.CredentialFailureShopWasActiveBefore && CoreService.CheckWawiCredentials(shopSettings) && CoreService.CheckWawiVersion(unicorn, shopSettings))
                        {
                            shopSettings.ShopAktiv = true;
                        }
                        shopSettings.MarketCredentialFailureCount = 0L;
                    }
                    else if (shopSettings.ShopAktiv)
                    {
                        if (shopSettings.MarketCredentialFailureCount == 0L)
                        {
                            shopSettings.CredentialFailureShopWasActiveBefore = shopSettings.ShopAktiv;
                        }
                        shopSettings.MarketCredentialFailureCount += 1L;
                        // Same once-per-streak threshold of exactly 12 failures while the shop
                        // stays active.
                        if (shopSettings.MarketCredentialFailureCount == 12L && shopSettings.CredentialFailureShopWasActiveBefore)
                        {
                            shopSettings.ShopAktiv = false;
                            ApplicationSettings.SetGuiNotification(string.Format("Shop {0}(Marktplatz: {1}) wurde deaktivert,\r\nda wiederholt keine Verbindung zum Marktplatz hergestellt werden konnte.", shop.Name, shop.Marketplace));

                            StringBuilder text = new StringBuilder();
                            text.AppendLine("Sehr geehrter Anwender, sehr geehrte Anwenderin,");
                            text.AppendLine();
                            text.AppendLine("wir möchten Sie hiermit informieren, dass unicorn 2 innerhalb der letzten 6 Stunden");
                            text.AppendLine("für den nachfolgenden Marktplatzshop keine Verbindung zum Marktplatz herstellen konnte:");
                            text.AppendLine();
                            text.AppendLine(string.Format("Marktplatz: {0}, Shop: {1}", shop.Marketplace, shop.Name));
                            text.AppendLine();
                            text.AppendLine("Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können,");
                            text.AppendLine("öffnen Sie die unicorn 2 Konfigurationsoberfläche, wählen den betroffenen Marktplatzshop links");
                            text.AppendLine("im Menü aus, klicken oben auf \"Marktplatz Zugang\" und geben die korrekten Marktplatz Zugangsdaten ein.");
                            text.AppendLine();
                            text.AppendLine("Hinweis: Bitte prüfen Sie auch Ihre Internetverbindung,");
                            text.AppendLine("bzw. Firewalleinstellungen im Router, Windows, etc. Evtl. benötigte Freigaben für die Firewall");
                            text.AppendLine("finden Sie unter help.example/firewall");
                            text.AppendLine();
                            text.AppendLine("Mit freundlichen Grüßen");
                            text.AppendLine("und den besten Wünschen,");
                            text.AppendLine();
                            text.AppendLine("telmevik software");
                            string textPlain = text.ToString();

                            StringBuilder html = new StringBuilder();
                            html.AppendLine("wir möchten Sie hiermit informieren, dass unicorn 2 innerhalb der letzten 6 Stunden für den nachfolgenden Marktplatzshop keine Verbindung zum Marktplatz herstellen konnte:<br><br>");
                            html.AppendLine(string.Format("Marktplatz: {0}, Shop: {1}<br><br>", shop.Marketplace, shop.Name));
                            html.AppendLine("Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können, öffnen Sie die unicorn 2 Konfigurationsoberfläche, wählen den betroffenen Marktplatzshop links im Menü aus, klicken oben auf \"Marktplatz Zugang\" und geben die korrekten Marktplatz Zugangsdaten ein.<br><br>");
                            // The HTML firewall hint turns the help address into a link; the
                            // plain-text version writes it out as text.
                            html.AppendLine("Hinweis: Bitte prüfen Sie auch Ihre Internetverbindung, bzw. Firewalleinstellungen im Router, Windows, etc.<br>");
                            html.AppendLine("Evtl. benötigte Freigaben für die Firewall finden Sie unter <a href=\"http://help.example/firewall\">help.example/firewall</a>");
                            string htmlBody = html.ToString();

                            List<string> recipients = GetWarningRecipients();
                            if (recipients.Count > 0)
                            {
                                Mailer mailer = new Mailer
                                {
                                    @from = "noreply@mailer.example",
                                    to = recipients,
                                    subject = string.Format("unicorn 2 - Zugangsdaten falsch für Marktplatz: {0}, Shop: {1}", shop.Marketplace, shop.Name),
                                    textPlain = textPlain,
                                    server = "mailout.mailer.example",
                                    port = 587,
                                    login = "<SMTP_LOGIN>",
                                    pass = "<SMTP_PASSWORD>"
                                };
                                mailer.GenerateHtmlFromTemplate("Sehr geehrter Anwender, sehr geehrte Anwenderin,", htmlBody);
                                mailer.Send();
                            }
                        }
                    }
                    // Saved on every pass that reaches this point, whatever the outcome.
                    SettingsConnector.SaveSettings(unicorn, "CoreService.CheckMarketCredentials()", shop, shopSettings, true);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }
            }

            /// <summary>
            /// Builds the warning recipients from MailWarningMail. It falls back to LicenceMail
            /// when appSettings is null or the single value is blank or has no '@'.
            /// </summary>
            private List<string> GetWarningRecipients()
            {
                List<string> recipients = new List<string>();
                if (appSettings != null)
                {
                    if (appSettings.MailWarningMail.Contains(";"))
                    {
                        // A value with two addresses and a trailing semicolon splits into three
                        // pieces. The empty last piece has no '@' and is dropped, and the other
                        // two are added trimmed.
                        foreach (string address in appSettings.MailWarningMail.Split(';'))
                        {
                            if (address.Contains("@"))
                            {
                                recipients.Add(address.Replace(";", string.Empty).Trim());
                            }
                        }
                    }
                    else if (TextUtils.HasContent(appSettings.MailWarningMail.Trim(), false) && appSettings.MailWarningMail.Contains("@"))
                    {
                        // A single address is added as stored, without trimming.
                        recipients.Add(appSettings.MailWarningMail);
                    }
                    else
                    {
                        // No fallback applies in the semicolon branch: if none of its pieces
                        // contain '@', the list stays empty.
                        recipients.Add(il.LicenceMail);
                    }
                }
                else
                {
                    recipients.Add(il.LicenceMail);
                }
                return recipients;
            }

            /// <summary>
            /// Runs the per-shop Wawi version check through ForEachShop under the name
            /// CheckWawiVersion, and only while the licence is active, using the same
            /// cached-delegate pattern as the other handlers.
            /// </summary>
            internal void CheckAllWawiVersions()
            {
                if (il.LicenceActive)
                {
                    il.ForEachShop("CheckWawiVersion", jb ?? (jb = kc), false);
                }
            }
        }
    }
}
