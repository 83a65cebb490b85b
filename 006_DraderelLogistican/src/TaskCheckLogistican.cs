/*
 * Runs the logistics-connector side of the scheduler for every shop that the unicorn database
 * lists as an active logistics shop. SetExportForWorkplace prepares export folders and, in each
 * shop's Wawi database, adds an export template once and links it to the shipping methods or
 * logistics entries whose logistiker is allowed in the shop settings. DoWork walks the same shops
 * and hands each to HandleLogistican. HandleLogistican feeds every pending shipping to that shop's
 * connector and turns reported errors into label error entries in unicorn. Both paths rewrite a
 * local Wawi host to the unicorn server's host before connecting, and both read the unicorn
 * database first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Scheduler.Executor;
using Draderel.Utils;
using Draderel.Wawi.JTL;
using Draderel.Wawi.JTL.NewTable;
using Draderel.Wawi.JTL.Table;
using Draderel.Wawi.JTL.Views;

namespace Draderel.Logistican
{
    /// <summary>
    /// Scheduled task; only DoWork and HandleLogistican run per task cycle, while
    /// SetExportForWorkplace is static and can be called without a task instance.
    /// </summary>
    public class TaskCheckLogistican : Task
    {
        /// <summary>
        /// Runs in two independent stages: folder setup, then per-shop template setup. A failure in
        /// the first stage is only logged, so the second stage still runs.
        /// </summary>
        public static void SetExportForWorkplace()
        {
            try
            {
                // The configured values are file paths, so the folder to create is their parent
                // directory.
                var awbDir = System.IO.Path.GetDirectoryName(TAdressExportVorlage.WawiExportPfad);
                var shippingDir = System.IO.Path.GetDirectoryName(TExportVorlage.WmsExportPfad);
                if (!System.IO.Directory.Exists(awbDir))
                {
                    System.IO.Directory.CreateDirectory(awbDir);
                }

                if (!System.IO.Directory.Exists(shippingDir))
                {
                    System.IO.Directory.CreateDirectory(shippingDir);
                }
                // Access is granted even when the folders already existed, so each call reapplies
                // the permissions.
                DirectoryUtils.GrantFullAccessToEveryone(awbDir);
                DirectoryUtils.GrantFullAccessToEveryone(shippingDir);
            }
            catch (Exception ex)
            {
                // Missing rights or a bad path only log a warning; the template setup below still
                // runs.
                Log.Warning(ex);
            }

            try
            {
                DatabaseConnector.DoWith(unicorn =>
                {
                    foreach (var shop in UShop.GetActiveLogistican(unicorn))
                    {
                        var shopSettings = ShopSettings.Load(unicorn, shop);

                        // Shops that do not take the workstation into account get no templates and
                        // keep their Wawi settings untouched.
                        if (!shopSettings.LogisticanConsiderWorkstation) continue;

                        // A Wawi instance given as a local host is rebased onto the unicorn
                        // server's host. Example: unicorn instance "dbsrv\UNICORN" becomes "dbsrv"
                        // after the cut below, and "localhost\JTLWAWI" becomes "dbsrv\JTLWAWI".
                        // Only the settings object in memory changes here; it is not saved.
                        if (shopSettings.JtlAccess.Instance.ToLower().Contains("localhost") ||
                            shopSettings.JtlAccess.Instance.ToLower().Contains("127.0.0.1"))
                        {
                            var instance = new UnicornLogin().Instance;
                            if (instance.Contains(@"\"))
                            {
                                // Drops the named-instance part after the first backslash, keeping
                                // just the host.
                                instance = instance.Substring(0, instance.IndexOf(@"\"));
                            }
                            shopSettings.JtlAccess.Instance = shopSettings.JtlAccess.Instance.Replace("localhost", instance);
                            shopSettings.JtlAccess.Instance = shopSettings.JtlAccess.Instance.Replace("127.0.0.1", instance);
                        }

                        DatabaseConnector.DoWith(wawi =>
                        {
                            // Errors inside this block are logged per shop and the loop moves on
                            // to the next shop. A failure to open the Wawi connection, or in
                            // ShopSettings.Load, happens outside it and reaches the outer catches,
                            // which ends the loop for all remaining shops.
                            try
                            {

                                // Older Wawi schemas keep the export templates on the Table types;
                                // newer ones use the NewTable shipping methods and
                                // TVersandExportVorlage.
                                if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
                                {
                                    // When no template needs adding, nothing in this shop is
                                    // changed.
                                    if (TAdressExportVorlage.IsVorlageNeedToAdd(wawi))
                                    {
                                        // The new template's id comes back as a long and is
                                        // narrowed to int when stored. Convert.ToInt32 throws
                                        // OverflowException past int range; that is caught below,
                                        // and rows saved before it stay saved.
                                        long addAwbVorlage = TAdressExportVorlage.AddVorlage(wawi);

                                        // Names from the settings that GetLogistiker cannot
                                        // resolve are dropped, so they allow nothing.
                                        var allowedLogistics = new List<ILogistiker>();
                                        foreach (var logistikername in shopSettings.LogisticanAllowedLogistiker)
                                        {
                                            var logistiker = LogistikerUtils.GetLogistiker(shop, logistikername);
                                            if (logistiker != null)
                                            {
                                                allowedLogistics.Add(logistiker);
                                            }
                                        }
                                        foreach (var tLogist in wawi.Select<TLogistik>().Execute())
                                        {
                                            var logistiker = LogistikerUtils.GetLogistiker(shop, tLogist.Name);
                                            // A logistics row counts as allowed only if its own
                                            // name resolves and the resolved Name equals,
                                            // case-sensitively, the Name of an allowed entry.
                                            if (logistiker != null && allowedLogistics.Any(p => p.Name.Equals(logistiker.Name)))
                                            {
                                                // Every shipping method whose Logistik column points
                                                // at this logistics row gets the new address export
                                                // template.
                                                foreach (var ver in wawi.Select<Draderel.Wawi.JTL.Table.TVersandart>().Where(Draderel.Wawi.JTL.Table.TVersandart.Columns.Logistik, tLogist.Id).Execute())
                                                {
                                                    ver.AdressExportVorlage = Convert.ToInt32(addAwbVorlage);
                                                    wawi.Save(ver);
                                                }
                                            }
                                        }

                                        // A second template, added after all address-template
                                        // assignments above; it goes on the logistics rows
                                        // themselves rather than on their shipping methods.
                                        long addShippingVorlage = TExportVorlage.AddVorlage(wawi);
                                        // Built the same way as allowedLogistics from the same
                                        // settings, so both loops accept the same logistiker
                                        // names.
                                        var allowedLogistics2 = new List<ILogistiker>();
                                        foreach (var logistikername in shopSettings.LogisticanAllowedLogistiker)
                                        {
                                            var logistiker = LogistikerUtils.GetLogistiker(shop, logistikername);
                                            if (logistiker != null)
                                            {
                                                allowedLogistics2.Add(logistiker);
                                            }
                                        }
                                        foreach (var tLogist in wawi.Select<TLogistik>().Execute())
                                        {
                                            var logistiker = LogistikerUtils.GetLogistiker(shop, tLogist.Name);
                                            if (logistiker != null && allowedLogistics2.Any(p => p.Name.Equals(logistiker.Name)))
                                            {
                                                tLogist.ExportVorlage = Convert.ToInt32(addShippingVorlage);
                                                wawi.Save(tLogist);

                                                // Called per matching logistics row, after its
                                                // template id has been saved.
                                                TExportVorlage.SetWmsExportXmlSetting(tLogist.Id);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (TVersandExportVorlage.IsVorlageNeedToAdd(wawi))
                                    {
                                        long addAwbVorlage = TVersandExportVorlage.AddVorlage(wawi);

                                        var allowedLogistics = new List<ILogistiker>();
                                        foreach (var logistikername in shopSettings.LogisticanAllowedLogistiker)
                                        {
                                            var logistiker = LogistikerUtils.GetLogistiker(shop, logistikername);
                                            if (logistiker != null)
                                            {
                                                allowedLogistics.Add(logistiker);
                                            }
                                        }

                                        // The null check lets an empty or failed select skip the
                                        // assignments without throwing.
                                        var versandarten = wawi.Select<Draderel.Wawi.JTL.NewTable.TVersandart>().Execute();
                                        if (versandarten != null)
                                        {
                                            foreach (var tLogist in versandarten)
                                            {
                                                // In the newer schema the logistiker is resolved
                                                // from the shipping method itself; methods that
                                                // resolve to none are left unchanged.
                                                ILogistiker iLogistiker = tLogist.GetLogistiker(shop);

                                                if (iLogistiker != null)
                                                {
                                                    if (allowedLogistics.Any(p => p.Name.Equals(iLogistiker.Name)))
                                                    {
                                                        {
                                                            tLogist.VersanddatenExportVorlage = Convert.ToInt32(addAwbVorlage);
                                                            wawi.Save(tLogist);
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning(ex);
                            }

                        }, shopSettings.JtlAccess);
                    }
                }, new UnicornLogin());
            }
            catch (ThreadAbortException)
            {
                // ResetAbort cancels the abort, so the method returns normally instead of ending
                // the thread.
                Thread.ResetAbort();
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (DatabaseException ex)
            {
                Log.Error("Could not connect to unicorn database");
                Log.Error(ex);
            }
            catch (Exception ex)
            {
                Log.Wtf("Could not connect to unicorn/licence database");
                Log.Wtf(ex);
            }
        }

        /// <summary>
        /// Always returns 0, whether the shops were processed, failed, or were interrupted.
        /// </summary>
        protected override int DoWork()
        {
            try
            {
                DatabaseConnector.DoWith(unicorn =>
                {
                    // Each shop is handled in turn. HandleLogistican logs its own database and
                    // general errors, so one failing shop does not stop the others. Thread abort
                    // and interrupt are rethrown there and land below, ending the loop.
                    foreach (var shop in UShop.GetActiveLogistican(unicorn))
                    {
                        Log.ReleaseVerbose("Handle logistican {0}", shop.Name);
                        HandleLogistican(unicorn, shop);
                    }
                }, new UnicornLogin());
            }
            catch (ThreadAbortException)
            {
                // Same handling as in SetExportForWorkplace: the abort is cancelled and DoWork
                // returns 0.
                Thread.ResetAbort();
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (DatabaseException ex)
            {
                Log.Error("Could not connect to unicorn database");
                Log.Error(ex);
            }
            catch (Exception ex)
            {
                Log.Wtf("Could not connect to unicorn/licence database");
                Log.Wtf(ex);
            }
            return 0;
        }

        /// <summary>
        /// Handles all pending shippings of one shop. It connects to the shop's Wawi database and
        /// lets a freshly created connector process each shipping. The result of each shipping
        /// decides whether its change-cache entry is removed and what error unicorn records.
        /// </summary>
        private void HandleLogistican(DatabaseConnector unicorn, UShop shop)
        {
            try
            {
                var shopSettings = ShopSettings.Load(unicorn, shop);

                // Same local-host rewrite as in SetExportForWorkplace, with logging of the unicorn
                // instance and the resulting Wawi instance.
                if (shopSettings.JtlAccess.Instance.ToLower().Contains("localhost") ||
                    shopSettings.JtlAccess.Instance.ToLower().Contains("127.0.0.1"))
                {
                    var instance = new UnicornLogin().Instance;
                    if (instance.Contains(@"\"))
                    {
                        instance = instance.Substring(0, instance.IndexOf(@"\"));
                    }

                    Log.ReleaseVerbose("logistican is local, unicorn instance is: {0}", instance);

                    shopSettings.JtlAccess.Instance = shopSettings.JtlAccess.Instance.Replace("localhost", instance);
                    shopSettings.JtlAccess.Instance = shopSettings.JtlAccess.Instance.Replace("127.0.0.1", instance);

                    Log.ReleaseVerbose("jtlaccess instance is: {0}", shopSettings.JtlAccess.Instance);
                }

                DatabaseConnector.DoWith(wawi =>
                {
                    // A new connector is created and initialised for every call, so no connector
                    // state carries over between task cycles.
                    var connector = LogisticanConnectors.Create(shop);
                    connector.OnCreate();
                    try
                    {
                        var shippingList = VVersand.GetAll(wawi);

                        Log.ReleaseVerbose("Found {0} new shippings waiting for label", shippingList.Count);

                        foreach (var versand in shippingList)
                        {
                            // Polls the task's interrupt state before each shipping, so earlier
                            // shippings stay processed when it stops the loop.
                            CheckForInterruptFlag();
                            // The first callback runs on success and removes the shipping from the
                            // change cache. The second receives the errors and writes them to
                            // unicorn.
                            connector.DoWork(versand.Key,
                                o => VChangeCache.Delete(wawi, versand.Key), errors =>
                                {
                                    // Errors are handled in list order. Each recognised error
                                    // writes a fixed German message for the shipping's WawiId,
                                    // UnknownLogisticanError writes a null message, and any other
                                    // error writes its own Message.
                                    foreach (var error in errors)
                                    {
                                        bool handled = false;
                                        if (error == ItemError.Logistican.BestellungNotFound)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, "Die Bestellung wurde nicht gefunden.");
                                            handled = true;
                                        }
                                        // Returns without touching the label and without deleting
                                        // the change-cache entry; errors later in the list are not
                                        // processed.
                                        if (error == ItemError.Logistican.LabelAlreadyInProcess)
                                        {
                                            return;
                                        }

                                        if (error == ItemError.Logistican.LieferadresseNotFound)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, "Die Lieferadresse wurde nicht gefunden.");
                                            handled = true;
                                        }
                                        if (error == ItemError.Logistican.LieferscheinNotFound)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, "Der Lieferschein wurde nicht gefunden.");
                                            handled = true;
                                        }
                                        if (error == ItemError.Logistican.LogistikerNotAllowed)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, "Der Logistiker ist für diesen Connector nicht freigeschaltet.");
                                            handled = true;
                                        }
                                        if (error == ItemError.Logistican.LogistikerNotFound)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, "Der Logistiker wird von unicorn 2 nicht unterstützt.");
                                            handled = true;
                                        }
                                        if (error == ItemError.Logistican.LogistikerNotSupported)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, "Der Logistiker wird von diesem Connector nicht unterstützt.");
                                            handled = true;
                                        }
                                        if (error == ItemError.Logistican.UnknownLogisticanError)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, null);
                                            handled = true;
                                        }
                                        if (error == ItemError.Logistican.VersandArtNotFound)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, "Die Versandart wurde nicht gefunden.");
                                            handled = true;
                                        }
                                        if (error == ItemError.Logistican.VersandNotFound)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, "Der Versand wurde nicht gefunden.");
                                            handled = true;
                                        }
                                        if (error == ItemError.Logistican.ParcelNotFound)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, "Es wurde keine Paketgröße definiert.");
                                            handled = true;
                                        }
                                        // Only the in-process mark is removed, and the return
                                        // keeps the change-cache entry. Example: errors
                                        // [VersandNotFound, WrongWorkstation] first set the
                                        // VersandNotFound message, then remove the in-process
                                        // mark, then leave the cache entry in place.
                                        if (error == ItemError.Logistican.WrongWorkstation)
                                        {
                                            ULabel.RemoveInProcess(unicorn, shop, versand.Key.WawiId, null);
                                            return;
                                        }

                                        // Tracks whether any named branch matched, so an error is
                                        // never reported twice and an unknown error still gets its
                                        // text.
                                        if (!handled)
                                        {
                                            ULabel.SetError(unicorn, shop, versand.Key.WawiId, error.Message);
                                        }
                                    }

                                    // Reached only when no error returned early; the shipping then
                                    // leaves the change cache just as on success.
                                    VChangeCache.Delete(wawi, versand.Key);
                                });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while processing the list, including one from the connector,
                        // stops the remaining shippings of this shop and is only logged. A
                        // ThreadInterruptedException raised in the loop is also an Exception, so
                        // it ends here and does not reach the rethrow below.
                        Log.Warning(ex);
                    }

                }, shopSettings.JtlAccess);
            }
            catch (ThreadAbortException)
            {
                // Thread abort and interrupt are passed on so DoWork's handlers end the whole run
                // instead of moving to the next shop.
                throw;
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (DatabaseException ex)
            {
                Log.Error("Could not connect to unicorn database");
                Log.Error(ex);
            }
            catch (Exception ex)
            {
                Log.Wtf("Could not connect to unicorn/licence database");
                Log.Wtf(ex);
            }
        }
    }
}
