/*
 * Two periodic per-shop checks compare the running version, VersionUtils.Standardversion, with the
 * Wawi database of each shop, and they deactivate or reactivate shops only while the licence is
 * active. CheckUnhandledWawiVersionUpdates acts on a pending Wawi update record and the version
 * range that GetUnicornVersion reports for the installed Wawi version. CheckWawiVersions acts on
 * the boolean from CheckWawiVersion. Each method keeps its own failure counter and "was active
 * before" flag in shopSettings, and these form a small state machine across runs: the first
 * failure records the flag, the second may launch Updater.exe, and a threshold deactivates the
 * shop, posts a GUI notification and sends a warning mail. A compatible result resets the counter
 * and reactivates the shop only if it was active before and both credential checks pass, and
 * shopSettings is saved at the end of each shop's callback so the counters persist between runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Scheduler.Tasks;
using Draderel.Utils;
using Draderel.Wawi.JTL.Table;
using Draderel.Wawi.JTL.Views;

namespace Draderel.Core.Service
{
    public partial class CoreService : ServiceExpander
    {
        /// <summary>
        /// Runs one pass over all shops. The APIWawiVersionFailureCount and
        /// APIVersionFailureShopWasActiveBefore settings carry the state from one call to the next,
        /// so each call advances a shop by at most one step. It uses its own fields, separate from
        /// those of CheckWawiVersions, so the two checks do not reset or advance each other's
        /// counters.
        /// </summary>
        private bool CheckUnhandledWawiVersionUpdates()
        {
            // Without an active licence no shop is read or changed, and the method still returns
            // true.
            if (this.LicenceActive)
            {
                // The lambda receives, for each shop, the unicorn handle, the shop and its mutable
                // shopSettings. Every change made to shopSettings below takes effect only through
                // the SaveSettings call at the end of the callback.
                this.ForEachShop("CheckUnhandledWawiVersionUpdates", (unicorn, shop, shopSettings) =>
                {
                    try
                    {
                        // Random.Next(1, 120) excludes its upper bound, so each shop waits a whole
                        // number of seconds from 1 to 119 before any database access. A pass over
                        // many shops can therefore take several minutes.
                        Thread.Sleep(new Random().Next(1, 120) * 1000);

                        // The bounds start as null and are filled only if the Wawi version can be
                        // read and mapped. While either bound is null, both branches below leave
                        // the shop and its counter unchanged.
                        Version minUniVersion = null;
                        Version maxUniVersion = null;
                        // The record is filled only in the monitoring branch. The recovery branch
                        // never reads it, and both the deactivation mail and the version
                        // comparison at the log lines depend on it.
                        VUnhandledWawiVersionUpdate unhandledWawiUpdate = null;
                        // This threshold is shared by two places: deactivation happens when the
                        // counter reaches exactly this value, and the recovery branch is entered
                        // when the counter is at least this value.
                        int repeatMailIfFailureCount = 8;

                        // This is the recovery branch. It covers a shop that this method
                        // deactivated earlier: the shop is inactive now, it was active when the
                        // failures began, and the counter reached the deactivation threshold. A
                        // shop that was switched off for other reasons has the flag false or a
                        // lower count, so it falls through to the monitoring branch, where
                        // inactive shops are never counted.
                        if (!shopSettings.ShopAktiv && shopSettings.APIVersionFailureShopWasActiveBefore && shopSettings.APIWawiVersionFailureCount >= repeatMailIfFailureCount)
                        {
                            // The read is wrapped separately from the outer try. If the database
                            // access or the mapping does not complete, the bounds simply stay
                            // null, and the range check below skips reactivation for this run.
                            ExceptionUtils.DoCatchedLogged(() =>
                            {
                                Version wawiVersion = null;

                                // DoWithWawi hands the shop's Wawi connection to the lambda. The
                                // result leaves the lambda only through the captured local
                                // wawiVersion.
                                DatabaseConnector.DoWithWawi(unicorn, shop, (wawi) =>
                                {
                                    wawiVersion = TVersion.GetVersion(wawi, shop);
                                });

                                if (wawiVersion != null)
                                {
                                    // The returned dictionary gives the range of Standardversion
                                    // values accepted for this Wawi version. A null result, or a
                                    // missing "minVersion" or "maxVersion" key, leaves the
                                    // matching bound null.
                                    Dictionary<string, Version> unicornVersions = VersionUtils.GetUnicornVersion(wawiVersion);

                                    if (unicornVersions != null)
                                    {
                                        if (unicornVersions.ContainsKey("minVersion"))
                                        {
                                            minUniVersion = unicornVersions["minVersion"];
                                        }

                                        if (unicornVersions.ContainsKey("maxVersion"))
                                        {
                                            maxUniVersion = unicornVersions["maxVersion"];
                                        }
                                    }
                                }
                            });

                            // check if we can activate shop automatically
                            if (minUniVersion != null && maxUniVersion != null && VersionUtils.Standardversion >= minUniVersion && VersionUtils.Standardversion <= maxUniVersion)
                            {
                                // The pending update is marked as handled before reactivation.
                                // Once it is handled, the monitoring branch only acts again if
                                // GetUnhandled returns a record.
                                ExceptionUtils.DoCatchedLogged(() =>
                                {
                                    DatabaseConnector.DoWithWawi(unicorn, shop, (wawi) =>
                                    {
                                        VUnhandledWawiVersionUpdate.SetHandled(wawi);
                                    });
                                });

                                // The && chain short-circuits. The market and Wawi credential
                                // checks run only when the counter is above zero and the shop was
                                // active before, and any one check returning false leaves the shop
                                // inactive even though its version now fits.
                                if (shopSettings.APIWawiVersionFailureCount > 0 && shopSettings.APIVersionFailureShopWasActiveBefore && CheckMarketCredentials(shop, shopSettings) && CheckWawiCredentials(shopSettings))
                                {
                                    shopSettings.ShopAktiv = true;
                                }

                                // Resetting the counter to 0 makes the next run skip the recovery
                                // branch, because the count is below 8. It also makes the next
                                // failure re-record the "was active before" flag. The counter is
                                // reset even if the credentials failed, so a shop that stays
                                // inactive here is no longer picked up by the recovery branch.
                                shopSettings.APIWawiVersionFailureCount = 0;
                            }
                        }
                        else
                        {
                            // This is the monitoring branch, used for every shop outside the
                            // recovery case. It only evaluates compatibility when the Wawi reports
                            // an update that has not yet been marked handled.
                            ExceptionUtils.DoCatchedLogged(() =>
                            {
                                Version wawiVersion = null;

                                DatabaseConnector.DoWithWawi(unicorn, shop, (wawi) =>
                                {
                                    wawiVersion = TVersion.GetVersion(wawi, shop);
                                    // Both values are read within the same DoWithWawi call, so
                                    // they come from one connection to this shop's Wawi.
                                    unhandledWawiUpdate = VUnhandledWawiVersionUpdate.GetUnhandled(wawi);
                                });

                                // The range is looked up only when there is a pending update.
                                // Without one, the bounds stay null and the shop is left untouched
                                // for this run.
                                if (unhandledWawiUpdate != null && wawiVersion != null)
                                {
                                    Dictionary<string, Version> unicornVersions = VersionUtils.GetUnicornVersion(wawiVersion);

                                    if (unicornVersions != null)
                                    {
                                        if (unicornVersions.ContainsKey("minVersion"))
                                        {
                                            minUniVersion = unicornVersions["minVersion"];
                                        }

                                        if (unicornVersions.ContainsKey("maxVersion"))
                                        {
                                            maxUniVersion = unicornVersions["maxVersion"];
                                        }
                                    }
                                }
                            });

                            // All three values must be present. If no pending update exists, or if
                            // either bound is unknown, the counter neither advances nor resets.
                            if (unhandledWawiUpdate != null && minUniVersion != null && maxUniVersion != null)
                            {
                                // The installation timestamp is logged as day.month.year with
                                // 24-hour time, using DateTime custom format strings.
                                Log.Info("Find wawi update to version {0} (installed on {1}) for shop {2}", unhandledWawiUpdate.Version, unhandledWawiUpdate.InstallationDate.ToString("dd.MM.yyyy HH:mm:ss"), shop);
                                Log.Info("Now check if unicorn 2 (version {0}) is ready for this wawi version", VersionUtils.Standardversion);

                                // Both bounds are inclusive, and System.Version compares component
                                // by component. For example, with min 1.4.0 and max 1.6.0, a
                                // Standardversion of 1.6.0 passes, while 1.6.1 fails as too new
                                // and 1.3.9 fails as too old.
                                if (minUniVersion <= VersionUtils.Standardversion && VersionUtils.Standardversion <= maxUniVersion)
                                {
                                    Log.Info("Good news! unicorn 2 version: {0} is ready for wawi version: {1}", VersionUtils.Standardversion, unhandledWawiUpdate.Version);
                                    // This mirrors the recovery branch: mark the update handled,
                                    // optionally reactivate, then reset the counter.
                                    ExceptionUtils.DoCatchedLogged(() =>
                                    {
                                        DatabaseConnector.DoWithWawi(unicorn, shop, (wawi) =>
                                        {
                                            VUnhandledWawiVersionUpdate.SetHandled(wawi);
                                        });
                                    });

                                    if (shopSettings.APIWawiVersionFailureCount > 0 && shopSettings.APIVersionFailureShopWasActiveBefore && CheckMarketCredentials(shop, shopSettings) && CheckWawiCredentials(shopSettings))
                                    {
                                        shopSettings.ShopAktiv = true;
                                    }

                                    shopSettings.APIWawiVersionFailureCount = 0;
                                }
                                else
                                {
                                    // Failures are counted only while the shop is active. An
                                    // inactive shop below the threshold keeps its counter frozen,
                                    // and once a shop is deactivated at the threshold, later runs
                                    // go to the recovery branch instead.
                                    if (shopSettings.ShopAktiv)
                                    {
                                        // save version info
                                        if (shopSettings.APIWawiVersionFailureCount == 0)
                                        {
                                            // Because ShopAktiv is true inside this block, the
                                            // flag becomes true on the first failure of a series.
                                            // The flag is left as it is on later failures.
                                            shopSettings.APIVersionFailureShopWasActiveBefore = shopSettings.ShopAktiv;
                                        }

                                        // This advances by one per run while the versions stay
                                        // incompatible. Trace: run 1 sets count 1 and the flag,
                                        // run 2 sets count 2 and may start the updater, runs 3 to
                                        // 7 only count, and run 8 deactivates the shop and sends
                                        // the mail.
                                        shopSettings.APIWawiVersionFailureCount++;


                                        // is failure count := 2?
                                        if (shopSettings.APIWawiVersionFailureCount == 2 && shopSettings.APIVersionFailureShopWasActiveBefore && VersionUtils.Standardversion < minUniVersion)
                                        {
                                            // The updater is launched only when the running
                                            // version is below minUniVersion, meaning the Wawi is
                                            // newer than supported. When Standardversion is above
                                            // maxUniVersion, this step is skipped and the counter
                                            // keeps rising toward deactivation.
                                            UnicornEnvironment.RunLocalTemp(true, "Updater.exe");
                                        }

                                        // is failure count := 8?
                                        if (shopSettings.APIWawiVersionFailureCount == repeatMailIfFailureCount && shopSettings.APIVersionFailureShopWasActiveBefore)
                                        {
                                            // Deactivation freezes the counter at 8, because only
                                            // active shops are counted. From the next run on, the
                                            // recovery branch decides whether the shop comes back.
                                            shopSettings.ShopAktiv = false;

                                            // The GUI notice names the shop and its marketplace,
                                            // and it is raised once per deactivation because the
                                            // counter equals 8 only on that run.
                                            ApplicationSettings.SetGuiNotification(
                                                string.Format("Shop {0}(Marktplatz: {1}) wurde deaktivert,\r\nda die Wawi Version unpassend ist.",
                                                    shop.Name,
                                                    shop.Marketplace
                                                )
                                            );

                                            // The plain-text mail body is assembled line by line.
                                            // It contains the shop and marketplace, the pending
                                            // update's version with its install date and time as
                                            // separate fields, the running version, and
                                            // maxUniVersion as the version to install.
                                            String plain = String.Empty;
                                            StringBuilder plainBuilder = new StringBuilder();
                                            plainBuilder.AppendLine(string.Format("Sehr geehrter Anwender, sehr geehrte Anwenderin,"));
                                            plainBuilder.AppendLine(string.Format(""));
                                            plainBuilder.AppendLine(string.Format("wir möchten Sie hiermit informieren, dass unicorn 2 den nachfolgenden Shop deaktiviert hat,"));
                                            plainBuilder.AppendLine(string.Format("da die Wawi Version zu alt, bzw. zu neu für unicorn 2 ist:"));
                                            plainBuilder.AppendLine(string.Format(""));
                                            plainBuilder.AppendLine(string.Format("Marktplatz: {0}, Shop: {1}", shop.Marketplace, shop.Name));
                                            plainBuilder.AppendLine(string.Format(""));
                                            plainBuilder.AppendLine(string.Format("Dies geschah aus Sicherheitsgründen in Folge Ihres Wawi Updates auf Version {0} am {1} um {2} Uhr,",
                                                        unhandledWawiUpdate.Version,
                                                        unhandledWawiUpdate.InstallationDate.ToString("dd.MM.yyyy"),
                                                        unhandledWawiUpdate.InstallationDate.ToString("HH:mm:ss")
                                                    )
                                            );
                                            plainBuilder.AppendLine(string.Format("da die derzeit installierte unicorn 2 Version ({0}) nicht für die Wawi Version ({1}) freigegeben ist.",
                                                        VersionUtils.Standardversion,
                                                        unhandledWawiUpdate.Version
                                                    )
                                            );
                                            plainBuilder.AppendLine(string.Format("Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können,"));
                                            // maxUniVersion is offered as the target version, the
                                            // highest version that GetUnicornVersion reported for
                                            // this Wawi version.
                                            plainBuilder.AppendLine(string.Format("installieren Sie bitte nach folgender Anleitung das benötigte unicorn 2 Update auf Version {0}:", maxUniVersion));
                                            plainBuilder.AppendLine(string.Format("http://uni2.example/manuellupdaten"));
                                            plainBuilder.AppendLine(string.Format("Da das automatische unicorn 2 Update innerhalb Ihrer unicorn 2 Einstellungen entweder deaktiviert wurde,"));
                                            plainBuilder.AppendLine(string.Format("oder aber aus Last- oder Fehlergründen innerhalb der letzten 2 Stunden nicht erfolgen konnte, ist das"));
                                            plainBuilder.AppendLine(string.Format("manuelle Updaten nach oben verlinkter Anleitung durch Sie oder Ihren ServicePartner erforderlich."));
                                            plainBuilder.AppendLine(string.Format(""));
                                            plainBuilder.AppendLine(string.Format("Hinweis: Wenn die Wawi Datenbank gehostet sein sollte, prüfen Sie bitte auch Ihre Internetverbindung,"));
                                            plainBuilder.AppendLine(string.Format("bzw. fragen Sie bei Ihrem Hoster nach ob es innerhalb der letzten 6 Stunden bekannte Probleme"));
                                            plainBuilder.AppendLine(string.Format("gegeben hat und leiten Sie ihm ggf. diese E-Mail weiter."));
                                            plainBuilder.AppendLine(string.Format(""));
                                            plainBuilder.AppendLine(string.Format("Mit freundlichen Grüßen"));
                                            plainBuilder.AppendLine(string.Format("und den besten Wünschen,"));
                                            plainBuilder.AppendLine(string.Format(""));
                                            plainBuilder.AppendLine(string.Format("telmevik software"));

                                            plain = plainBuilder.ToString();

                                            // The HTML body leaves out the salutation and the
                                            // closing. The salutation is passed separately to
                                            // GenerateHtmlFromTemplate below, while the plain-text
                                            // body carries both inline.
                                            String html = string.Empty;
                                            StringBuilder htmlBuilder = new StringBuilder();
                                            htmlBuilder.AppendLine(string.Format("wir möchten Sie hiermit informieren, dass unicorn 2 den nachfolgenden Shop deaktiviert hat, da die Wawi Version zu alt, bzw. zu neu für unicorn 2 ist:<br><br>"));
                                            htmlBuilder.AppendLine(string.Format("Marktplatz: {0}, Shop: {1}<br><br>", shop.Marketplace, shop.Name));
                                            htmlBuilder.AppendLine(string.Format("Dies geschah aus Sicherheitsgründen in Folge Ihres Wawi Updates auf Version {0} am {1} um {2} Uhr, da die derzeit installierte unicorn 2 Version ({3}) nicht für die Wawi Version ({4}) freigegeben ist.<br><br>",
                                                    unhandledWawiUpdate.Version,
                                                    unhandledWawiUpdate.InstallationDate.ToString("dd.MM.yyyy"),
                                                    unhandledWawiUpdate.InstallationDate.ToString("HH:mm:ss"),
                                                    VersionUtils.Standardversion,
                                                    unhandledWawiUpdate.Version
                                                )
                                            );
                                            htmlBuilder.AppendLine(string.Format("Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können, installieren Sie bitte nach folgender Anleitung das benötigte unicorn 2 Update auf Version {0}:<br><br>", maxUniVersion));
                                            htmlBuilder.AppendLine(string.Format("<a href=\"http://uni2.example/manuellupdaten\">uni2.example/manuellupdaten</a><br><br>"));
                                            htmlBuilder.AppendLine(string.Format("Da das automatische unicorn 2 Update innerhalb Ihrer unicorn 2 Einstellungen entweder deaktiviert wurde, oder aber aus Last- oder Fehlergründen innerhalb der letzten 2 Stunden nicht erfolgen konnte, ist das manuelle Updaten nach oben verlinkter Anleitung durch Sie oder Ihren ServicePartner erforderlich.<br><br>"));
                                            htmlBuilder.AppendLine(string.Format("Hinweis: Wenn die Wawi Datenbank gehostet sein sollte, prüfen Sie bitte auch Ihre Internetverbindung, bzw. fragen Sie bei Ihrem Hoster nach ob es innerhalb der letzten 6 Stunden bekannte Probleme gegeben hat und leiten Sie ihm ggf. diese E-Mail weiter."));
                                            html = htmlBuilder.ToString();

                                            // Recipient resolution order: the configured warning
                                            // addresses from appSettings.MailWarningMail are used
                                            // when usable, and otherwise LicenceMail is used.
                                            List<string> toMails = new List<string>();

                                            if (appSettings != null)
                                            {
                                                // A semicolon-separated list is split, and only
                                                // parts containing "@" are kept, trimmed. For
                                                // example, "x@a; y@b;" splits into "x@a", " y@b" and
                                                // "", which yields two recipients.
                                                if (appSettings.MailWarningMail.Contains(";"))
                                                {
                                                    foreach (String single in appSettings.MailWarningMail.Split(';'))
                                                    {
                                                        if (single.Contains("@"))
                                                        {
                                                            toMails.Add(single.Replace(";", string.Empty).Trim());
                                                        }
                                                    }
                                                }
                                                else if (appSettings.MailWarningMail.Trim().HasContent() && appSettings.MailWarningMail.Contains("@"))
                                                {
                                                    // A single address is used as stored, without
                                                    // trimming. It qualifies only if it has content
                                                    // after trimming and contains "@".
                                                    toMails.Add(appSettings.MailWarningMail);
                                                }
                                                else
                                                {
                                                    // This fallback applies when MailWarningMail has no
                                                    // semicolon and is blank or has no "@".
                                                    toMails.Add(LicenceMail);
                                                }
                                            }
                                            else
                                            {
                                                toMails.Add(LicenceMail);
                                            }

                                            // The list can be empty. This happens when
                                            // MailWarningMail contains a semicolon but none of its
                                            // parts has an "@"; the fallback is not used in that
                                            // case, so no mail is sent.
                                            if (toMails.Count > 0)
                                            {
                                                // The mailer is configured for SMTP submission on
                                                // port 587. The plain body goes into textPlain, and
                                                // the subject repeats the marketplace and shop name.
                                                var unicornMail = new Draderel.Utils.Mailer
                                                {
                                                    from = "noreply@vendor-mail.example",
                                                    to = toMails,
                                                    subject = string.Format("unicorn 2 - Wawi Version unpassend (zu alt / zu neu): {0}, Shop: {1}", shop.Marketplace, shop.Name),
                                                    textPlain = plain,
                                                    server = "mailout.vendor-mail.example",
                                                    port = 587,
                                                    login = "SMTP_LOGIN_PLACEHOLDER",
                                                    pass = "SMTP_PASSWORD_PLACEHOLDER"
                                                };

                                                // The salutation and the HTML body are handed to the
                                                // mailer, which builds the HTML part from its
                                                // template before sending.
                                                unicornMail.GenerateHtmlFromTemplate("Sehr geehrter Anwender, sehr geehrte Anwenderin,", html);

                                                // An exception from Send, or from anything earlier
                                                // in the callback, jumps to the catch below.
                                                // SaveSettings is then skipped, so this run's
                                                // changes to shopSettings are not saved.
                                                unicornMail.Send();
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The settings are saved on every run that reaches this point, even when
                        // nothing changed. The string names the caller for SettingsConnector.
                        SettingsConnector.SaveSettings(unicorn, "CoreService.UnhandledWawiUpdate()", shop, shopSettings, true);
                    }
                    catch (Exception exception)
                    {
                        // The exception is logged and stays inside this shop's callback, so it
                        // does not propagate out of the lambda to ForEachShop.
                        Log.Warning(exception);
                    }
                }, false);
            }

            // The method returns true in every case, whether or not the licence is active and
            // whatever happened per shop.
            return true;
        }
        /// <summary>
        /// This is the second per-shop check. It uses CheckWawiVersion's boolean as the
        /// compatibility verdict and keeps WawiVersionFailureCount and
        /// VersionFailureShopWasActiveBefore as its state. The same escalation applies, but
        /// deactivation comes at count 6, and the pending update record is only read for the
        /// updater decision and the mail text.
        /// </summary>
        private bool CheckWawiVersions()
        {
            // Without an active licence, no shop is checked and the method still returns true.
            if (this.LicenceActive)
            {
                this.ForEachShop("CheckWawiVersion", (unicorn, shop, shopSettings) =>
                {
                    try
                    {
                        // A true result takes the recovery path, whether the shop is currently
                        // active or not. A false result counts a failure, but only for active
                        // shops.
                        if (CheckWawiVersion(unicorn, shopSettings))
                        {
                            // Reactivation needs a prior failure, the shop to have been active
                            // when failures began, and both credential checks to pass. The checks
                            // run left to right and stop at the first false.
                            if (shopSettings.WawiVersionFailureCount > 0 && shopSettings.VersionFailureShopWasActiveBefore && CheckMarketCredentials(shop, shopSettings) && CheckWawiCredentials(shopSettings))
                            {
                                shopSettings.ShopAktiv = true;
                            }

                            // The reset happens even if reactivation was refused, so the next
                            // failure series starts again at 1 and re-records the flag.
                            shopSettings.WawiVersionFailureCount = 0;
                        }
                        else
                        {
                            // Inactive shops are not counted. After deactivation at count 6, the
                            // counter stays at 6 until CheckWawiVersion returns true.
                            if (shopSettings.ShopAktiv)
                            {
                                // save version info
                                if (shopSettings.WawiVersionFailureCount == 0)
                                {
                                    // ShopAktiv is true here, so the first failure of a series
                                    // sets the flag to true. Later failures leave it unchanged.
                                    shopSettings.VersionFailureShopWasActiveBefore = shopSettings.ShopAktiv;
                                }

                                // Trace: run 1 sets count 1, run 2 may launch the updater, runs 3
                                // to 5 only count, and run 6 deactivates the shop and mails.
                                shopSettings.WawiVersionFailureCount++;

                                // The random delay and the Wawi reads happen only on this run and
                                // on the deactivation run, not on every failure.
                                if (shopSettings.WawiVersionFailureCount == 2 && shopSettings.VersionFailureShopWasActiveBefore)
                                {
                                    // The wait is 1 to 119 whole seconds, because Next excludes
                                    // its upper bound.
                                    Thread.Sleep(new Random().Next(1, 120) * 1000);

                                    Version minUniVersion = null;
                                    Version maxUniVersion = null;
                                    VUnhandledWawiVersionUpdate unhandledWawiUpdate = null;

                                    // A failed read leaves the version, the record and the bounds
                                    // null. The updater condition below then fails, and no launch
                                    // happens.
                                    ExceptionUtils.DoCatchedLogged(() =>
                                    {
                                        Version wawiVersion = null;

                                        DatabaseConnector.DoWithWawi(unicorn, shop, (wawi) =>
                                        {
                                            wawiVersion = TVersion.GetVersion(wawi, shop);
                                            unhandledWawiUpdate = VUnhandledWawiVersionUpdate.GetUnhandled(wawi);
                                        });

                                        if (wawiVersion != null)
                                        {
                                            Dictionary<string, Version> unicornVersions = VersionUtils.GetUnicornVersion(wawiVersion);

                                            if (unicornVersions != null)
                                            {
                                                if (unicornVersions.ContainsKey("minVersion"))
                                                {
                                                    minUniVersion = unicornVersions["minVersion"];
                                                }

                                                if (unicornVersions.ContainsKey("maxVersion"))
                                                {
                                                    maxUniVersion = unicornVersions["maxVersion"];
                                                }
                                            }
                                        }
                                    });

                                    // Three things are required: a pending update, a known
                                    // minimum, and a running version older than that minimum. A
                                    // Wawi that is too old, with Standardversion above the
                                    // maximum, does not trigger the updater.
                                    if (unhandledWawiUpdate != null && minUniVersion != null && VersionUtils.Standardversion < minUniVersion)
                                    {
                                        UnicornEnvironment.RunLocalTemp(true, "Updater.exe");
                                    }
                                }

                                // This is the deactivation step, reached only on the sixth
                                // consecutive counted failure of a shop that was active when the
                                // series began.
                                if (shopSettings.WawiVersionFailureCount == 6 && shopSettings.VersionFailureShopWasActiveBefore)
                                {
                                    // The same random 1 to 119 second delay comes before the reads
                                    // that supply the mail details.
                                    Thread.Sleep(new Random().Next(1, 120) * 1000);

                                    Version minUniVersion = null;
                                    Version maxUniVersion = null;
                                    VUnhandledWawiVersionUpdate unhandledWawiUpdate = null;

                                    // Only the details for the mail are read here. The shop is
                                    // deactivated below whether or not these reads succeed.
                                    ExceptionUtils.DoCatchedLogged(() =>
                                    {
                                        Version wawiVersion = null;

                                        DatabaseConnector.DoWithWawi(unicorn, shop, (wawi) =>
                                        {
                                            wawiVersion = TVersion.GetVersion(wawi, shop);
                                            unhandledWawiUpdate = VUnhandledWawiVersionUpdate.GetUnhandled(wawi);
                                        });

                                        if (wawiVersion != null)
                                        {
                                            Dictionary<string, Version> unicornVersions = VersionUtils.GetUnicornVersion(wawiVersion);

                                            if (unicornVersions != null)
                                            {
                                                if (unicornVersions.ContainsKey("minVersion"))
                                                {
                                                    minUniVersion = unicornVersions["minVersion"];
                                                }

                                                if (unicornVersions.ContainsKey("maxVersion"))
                                                {
                                                    maxUniVersion = unicornVersions["maxVersion"];
                                                }
                                            }
                                        }
                                    });

                                    // Deactivation does not depend on any of the values read
                                    // above. It rests only on the counter and the flag.
                                    shopSettings.ShopAktiv = false;

                                    // One GUI notice is raised per deactivation, because the
                                    // counter equals 6 on a single run only.
                                    ApplicationSettings.SetGuiNotification(
                                        string.Format("Shop {0}(Marktplatz: {1}) wurde deaktivert,\r\nda die Wawi Version unpassend ist.",
                                            shop.Name,
                                            shop.Marketplace
                                        )
                                    );

                                    // The plain-text body matches the one in
                                    // CheckUnhandledWawiVersionUpdates, except that the lines
                                    // about the update and the target version are optional,
                                    // because the reads above may have returned nothing.
                                    String plain = String.Empty;
                                    StringBuilder plainBuilder = new StringBuilder();
                                    plainBuilder.AppendLine(string.Format("Sehr geehrter Anwender, sehr geehrte Anwenderin,"));
                                    plainBuilder.AppendLine(string.Format(""));
                                    plainBuilder.AppendLine(string.Format("wir möchten Sie hiermit informieren, dass unicorn 2 den nachfolgenden Shop deaktiviert hat,"));
                                    plainBuilder.AppendLine(string.Format("da die Wawi Version zu alt, bzw. zu neu für unicorn 2 ist:"));
                                    plainBuilder.AppendLine(string.Format(""));
                                    plainBuilder.AppendLine(string.Format("Marktplatz: {0}, Shop: {1}", shop.Marketplace, shop.Name));
                                    plainBuilder.AppendLine(string.Format(""));
                                    // The sentence about the update's version and install time is
                                    // included only when a pending update record was found.
                                    if (unhandledWawiUpdate != null)
                                    {
                                        plainBuilder.AppendLine(string.Format("Dies geschah aus Sicherheitsgründen in Folge Ihres Wawi Updates auf Version {0} am {1} um {2} Uhr,",
                                                    unhandledWawiUpdate.Version,
                                                    unhandledWawiUpdate.InstallationDate.ToString("dd.MM.yyyy"),
                                                    unhandledWawiUpdate.InstallationDate.ToString("HH:mm:ss")
                                                )
                                        );
                                    }

                                    // Its continuation, naming the running version and the Wawi
                                    // version, is guarded by the same condition, so either both
                                    // halves appear or neither does.
                                    if (unhandledWawiUpdate != null)
                                    {
                                        plainBuilder.AppendLine(string.Format("da die derzeit installierte unicorn 2 Version ({0}) nicht für die Wawi Version ({1}) freigegeben ist.",
                                                    VersionUtils.Standardversion,
                                                    unhandledWawiUpdate.Version
                                                )
                                        );
                                    }

                                    plainBuilder.AppendLine(string.Format("Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können,"));
                                    // Exactly one of the two install-instruction lines is written.
                                    // The one with a target version is used when maxUniVersion is
                                    // known, and the generic one otherwise.
                                    if (maxUniVersion != null)
                                    {
                                        plainBuilder.AppendLine(string.Format("installieren Sie bitte nach folgender Anleitung das benötigte unicorn 2 Update auf Version {0}:", maxUniVersion));
                                    }

                                    if (maxUniVersion == null)
                                    {
                                        plainBuilder.AppendLine(string.Format("installieren Sie bitte nach folgender Anleitung das benötigte unicorn 2 Update:"));
                                    }

                                    plainBuilder.AppendLine(string.Format("http://uni2.example/manuellupdaten"));
                                    plainBuilder.AppendLine(string.Format("Da das automatische unicorn 2 Update innerhalb Ihrer unicorn 2 Einstellungen entweder deaktiviert wurde,"));
                                    // This mail's time window differs from the one in
                                    // CheckUnhandledWawiVersionUpdates, which is worth keeping in
                                    // mind when the thresholds or the check interval are changed.
                                    plainBuilder.AppendLine(string.Format("oder aber aus Last- oder Fehlergründen innerhalb der letzten 3 Stunden nicht erfolgen konnte, ist das"));
                                    plainBuilder.AppendLine(string.Format("manuelle Updaten nach oben verlinkter Anleitung durch Sie oder Ihren ServicePartner erforderlich."));
                                    plainBuilder.AppendLine(string.Format(""));
                                    plainBuilder.AppendLine(string.Format("Hinweis: Wenn die Wawi Datenbank gehostet sein sollte, prüfen Sie bitte auch Ihre Internetverbindung,"));
                                    plainBuilder.AppendLine(string.Format("bzw. fragen Sie bei Ihrem Hoster nach ob es innerhalb der letzten 6 Stunden bekannte Probleme"));
                                    plainBuilder.AppendLine(string.Format("gegeben hat und leiten Sie ihm ggf. diese E-Mail weiter."));
                                    plainBuilder.AppendLine(string.Format(""));
                                    plainBuilder.AppendLine(string.Format("Mit freundlichen Grüßen"));
                                    plainBuilder.AppendLine(string.Format("und den besten Wünschen,"));
                                    plainBuilder.AppendLine(string.Format(""));
                                    plainBuilder.AppendLine(string.Format("telmevik software"));

                                    plain = plainBuilder.ToString();

                                    // The HTML body again leaves out the salutation, which
                                    // GenerateHtmlFromTemplate receives separately.
                                    String html = string.Empty;
                                    StringBuilder htmlBuilder = new StringBuilder();
                                    htmlBuilder.AppendLine(string.Format("wir möchten Sie hiermit informieren, dass unicorn 2 den nachfolgenden Shop deaktiviert hat, da die Wawi Version zu alt, bzw. zu neu für unicorn 2 ist:<br><br>"));
                                    htmlBuilder.AppendLine(string.Format("Marktplatz: {0}, Shop: {1}<br><br>", shop.Marketplace, shop.Name));
                                    // The explanation paragraph is written only when the update
                                    // record is known. Without it, the mail goes straight from the
                                    // shop line to the install instructions.
                                    if (unhandledWawiUpdate != null)
                                    {
                                        htmlBuilder.AppendLine(string.Format("Dies geschah aus Sicherheitsgründen in Folge Ihres Wawi Updates auf Version {0} am {1} um {2} Uhr, da die derzeit installierte unicorn 2 Version ({3}) nicht für die Wawi Version ({4}) freigegeben ist.<br><br>",
                                                unhandledWawiUpdate.Version,
                                                unhandledWawiUpdate.InstallationDate.ToString("dd.MM.yyyy"),
                                                unhandledWawiUpdate.InstallationDate.ToString("HH:mm:ss"),
                                                VersionUtils.Standardversion,
                                                unhandledWawiUpdate.Version
                                            )
                                        );
                                    }

                                    // These mirror the plain-text choice: the target version is
                                    // shown only when maxUniVersion was read.
                                    if (maxUniVersion != null)
                                    {
                                        htmlBuilder.AppendLine(string.Format("Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können, installieren Sie bitte nach folgender Anleitung das benötigte unicorn 2 Update auf Version {0}:<br><br>", maxUniVersion));
                                    }

                                    if (maxUniVersion == null)
                                    {
                                        htmlBuilder.AppendLine(string.Format("Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können, installieren Sie bitte nach folgender Anleitung das benötigte unicorn 2 Update:<br><br>"));
                                    }

                                    htmlBuilder.AppendLine(string.Format("<a href=\"http://uni2.example/manuellupdaten\">uni2.example/manuellupdaten</a><br><br>"));
                                    htmlBuilder.AppendLine(string.Format("Da das automatische unicorn 2 Update innerhalb Ihrer unicorn 2 Einstellungen entweder deaktiviert wurde, oder aber aus Last- oder Fehlergründen innerhalb der letzten 3 Stunden nicht erfolgen konnte, ist das manuelle Updaten nach oben verlinkter Anleitung durch Sie oder Ihren ServicePartner erforderlich.<br><br>"));
                                    htmlBuilder.AppendLine(string.Format("Hinweis: Wenn die Wawi Datenbank gehostet sein sollte, prüfen Sie bitte auch Ihre Internetverbindung, bzw. fragen Sie bei Ihrem Hoster nach ob es innerhalb der letzten 6 Stunden bekannte Probleme gegeben hat und leiten Sie ihm ggf. diese E-Mail weiter."));
                                    html = htmlBuilder.ToString();

                                    // Recipient resolution is the same as in
                                    // CheckUnhandledWawiVersionUpdates: a semicolon list filtered
                                    // by "@", a single "@" address, or LicenceMail as the
                                    // fallback.
                                    List<string> toMails = new List<string>();

                                    if (appSettings != null)
                                    {
                                        if (appSettings.MailWarningMail.Contains(";"))
                                        {
                                            foreach (String single in appSettings.MailWarningMail.Split(';'))
                                            {
                                                if (single.Contains("@"))
                                                {
                                                    toMails.Add(single.Replace(";", string.Empty).Trim());
                                                }
                                            }
                                        }
                                        else if (appSettings.MailWarningMail.Trim().HasContent() && appSettings.MailWarningMail.Contains("@"))
                                        {
                                            toMails.Add(appSettings.MailWarningMail);
                                        }
                                        else
                                        {
                                            toMails.Add(LicenceMail);
                                        }
                                    }
                                    else
                                    {
                                        toMails.Add(LicenceMail);
                                    }

                                    // No mail is sent when a semicolon list contained no usable
                                    // address, because the fallback is not used in that case.
                                    if (toMails.Count > 0)
                                    {
                                        var unicornMail = new Draderel.Utils.Mailer
                                        {
                                            from = "noreply@vendor-mail.example",
                                            to = toMails,
                                            subject = string.Format("unicorn 2 - Wawi Version unpassend (zu alt / zu neu): {0}, Shop: {1}", shop.Marketplace, shop.Name),
                                            textPlain = plain,
                                            server = "mailout.vendor-mail.example",
                                            port = 587,
                                            login = "SMTP_LOGIN_PLACEHOLDER",
                                            pass = "SMTP_PASSWORD_PLACEHOLDER"
                                        };

                                        unicornMail.GenerateHtmlFromTemplate("Sehr geehrter Anwender, sehr geehrte Anwenderin,", html);

                                        // If sending throws, control goes to the catch, and
                                        // SaveSettings below is skipped for this run.
                                        unicornMail.Send();

                                    }
                                }
                            }
                        }

                        // Save is reached on every run that completes without an exception, so the
                        // counter and the active state persist.
                        SettingsConnector.SaveSettings(unicorn, "CoreService.CheckWawiVersions()", shop, shopSettings, true);
                    }
                    catch (Exception exception)
                    {
                        // Exceptions are logged as warnings and do not leave this shop's callback.
                        Log.Warning(exception);
                    }
                }, false);
            }

            // The method returns true unconditionally, like CheckUnhandledWawiVersionUpdates.
            return true;
        }
    }
}
