/*
 * Synchronizes one shop's articles between the wawi database and a marketplace connector as a
 * scheduled task. The SyncType chooses the kind of work, and the ModuloSplit chooses which share
 * of the articles this task handles. OnCreate must run before DoWork: it builds the JTL connector,
 * the licence connection, the marketplace connector and the addon list, and it raises the
 * ArticleSyncActive counter in application settings. OnDestroy releases these and lowers the
 * counter under the same lock. CheckScheduledArtikel and CheckScheduledVakos receive articles from
 * the wawi through callbacks and pass each one to a handler. Save, SetJob, DeleteJob and Delete
 * store the task's status under the key shop, type, sync type and split id, and they log failures
 * instead of throwing them.
 */
namespace Draderel.Scheduler.Tasks
{
    using Common;
    using Common.Database;
    using Common.Database.Licence;
    using Common.Database.Unicorn;
    using Common.Logging;
    using Common.Settings;
    using Marketplace;
    using Draderel.Wawi.JTL.Table;
    using Utils;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Diagnostics.CodeAnalysis;
    using System.Text;
    using JTL = Draderel.Wawi.JTL.JtlConnector;
    using Draderel.Interface;
    using Draderel.Interface.Exceptions;
    using Draderel.Addon;
    using Draderel.Wawi.JTL;
    using Draderel.Common.Exchange;
    using Exceptions = Interface.Exceptions;
    using IEnumerable = System.Collections.IEnumerable;
    using IDictionary = System.Collections.IDictionary;
    using Draderel.Common.Utils;

    /// <summary>
    /// Gleicht die mit UShop.Id verknüpften Artikel ab
    /// </summary>
    public partial class TaskSyncArtikel : TaskArtikel
    {
        /// <summary>
        /// Chooses which ActionValue or values DoWork checks. It is also part of the UTask key and
        /// of TaskIdentifierName, so two tasks for the same shop and split are told apart only by
        /// this value.
        /// </summary>
        private readonly SyncType syncType;

        /// <summary>
        /// Set in OnCreate by JTL.Create. If that call throws, the field stays unset and the wawi
        /// version check runs instead.
        /// </summary>
        private JTL jtl;

        /// <summary>
        /// Created and initialised in OnCreate. It supplies languages, features and the picture
        /// limit to the article queries, and it receives the Flush, Finish and OnArtikelFinished
        /// calls during processing. OnDestroy tolerates a null value.
        /// </summary>
        private MarketplaceConnector marketplace;

        /// <summary>
        /// Filled in OnCreate from the marketplace shop and the shop settings. OnDestroy treats
        /// null as an empty list.
        /// </summary>
        private List<AddonConnector> addons;

        private Template template;

        private static Dictionary<UShop, MarketplaceConnector> batchMarketplaceConnectors;

        /// <summary>
        /// Chains to the split-aware constructor with new ModuloSplit(1, 0) and then assigns Group
        /// again. The chained constructor has already set Group to the same shop.
        /// </summary>
        public TaskSyncArtikel(SyncType syncType, UShop shop, ShopSettings shopSettings, ApplicationSettings appSettings)
            : this(syncType, shop, shopSettings, appSettings, new ModuloSplit(1, 0))
        {
            this.Group = shop;
        }

        /// <summary>
        /// Connection to the licence database. OnCreate opens it with LicenceLogin and only logs a
        /// failure; OnDestroy disconnects it.
        /// </summary>
        private readonly DatabaseConnector licence = new DatabaseConnector();

        public TaskSyncArtikel(SyncType syncType, UShop shop, ShopSettings shopSettings, ApplicationSettings appSettings, ModuloSplit split)
            : base(shop, shopSettings, appSettings, split)
        {
            this.syncType = syncType;
            this.Group = shop;

            // The log call goes through ExceptionUtils.DoCatched so that formatting shop or split
            // for the message is kept apart from the rest of construction.
            ExceptionUtils.DoCatched(() => Log.Verbose($"Created new instance of TaskSyncArtikel with syncType = {syncType}, moduloSplit = (mod: {split.Modulo} / id: {split.Id}) for shop {shop}"));

            ExceptionUtils.DoCatched(() =>
            {
                // The identifier combines shop id, split and sync type, for example
                // "TaskSyncArtikel.shop=3.split=<split>.syncType=LazyAdd".
                this.TaskIdentifierName = $"{nameof(TaskSyncArtikel)}.shop={shop.Id}.split={split}.syncType={syncType}";
            });
        }

        /// <summary>
        /// Saves the given status in unicorn and sets it as TaskObject Status
        /// </summary>
        /// <param name="uni"></param>
        /// <param name="status"></param>
        public override void Save(DatabaseConnector uni, string executor, string status)
        {
            try
            {
                // lastExecutor is assigned before the database call, so it keeps the new executor
                // even if UTask.Save then fails. SetJob later reuses this value.
                this.lastExecutor = executor;
                UTask.Save(uni, this.shop, this.GetType(), this.syncType.ToString(), this.split.Id, executor, status);
            }
            catch (Exception e)
            {
                Log.Warning("Could not save task status {0} to database", status);
                Log.Warning(e);
            }
        }

        /// <summary>
        /// Updates only the job text of this task's row, using the base's unicorn connection and
        /// the executor from the last Save. Processing calls it many times to show progress, so a
        /// failure is logged as a warning and the sync goes on.
        /// </summary>
        public void SetJob(string job)
        {
            try
            {
                UTask.SetJob(this.unicorn, this.shop, this.GetType(), this.syncType.ToString(), this.split.Id, this.lastExecutor, job);
            }
            catch (Exception e)
            {
                Log.Warning("Could not save task job {0} to database", job);
                Log.Warning(e);
            }
        }

        public override void DeleteJob()
        {
            try
            {
                // Uses the same key as Delete, but with the task's own unicorn connection rather
                // than one passed in by the caller.
                UTask.Delete(this.unicorn, this.shop, this.GetType(), this.syncType.ToString(), this.split.Id);
            }
            catch (Exception e)
            {
                Log.Warning("Could not delete task from database");
                Log.Warning(e);
            }
        }

        /// <summary>
        /// Deletes this task from unicorn
        /// </summary>
        /// <param name="uni"></param>
        public override void Delete(DatabaseConnector uni)
        {
            try
            {
                // The caller supplies the connection. Errors are logged as warnings and never
                // rethrown.
                UTask.Delete(uni, this.shop, this.GetType(), this.syncType.ToString(), this.split.Id);
            }
            catch (Exception e)
            {
                Log.Warning("Could not delete task from database");
                Log.Warning(e);
            }
        }

        public SyncType SyncType => this.syncType;

        public UShop Shop => this.shop;

        /// <summary>
        /// When set, it is passed to both article queries, and it stops HandleRest from running the
        /// category deletion check.
        /// </summary>
        public Artikel CustomArtikel { get; set; }

        #region Overrides of TaskArtikel
        /// <summary>
        /// Erstellt Arbeitsarten:
        /// - Verbindet zur JTL DB (statisch)
        ///
        /// Erstellt Workerverbindungen:
        /// - Verbindet zur JTL DB (dynamisch)
        /// - Verbidnet zur Marktplazt (Amazon/Ebay)
        ///
        /// </summary>
        public override void OnCreate()
        {
            ExceptionUtils.DoCatched(() => Log.Verbose($"Started {nameof(OnCreate)}() of  {nameof(TaskSyncArtikel)} with syncType = {syncType}, moduloSplit = (mod: {split.Modulo} / id: {split.Id}) for shop {shop}"));
            #region Base

            // Each setup step has its own try/catch, so a failing step is logged and the following
            // steps still run. A later step may then touch a field left unset, and that error is
            // logged in turn.
            try
            {
                base.OnCreate();
            }
            catch (Exception e)
            {
                Log.Error("Error on creating base (TaskArtikel)");
                Log.Error(e);
            }

            #endregion

            #region JTLConnector

            try
            {
                // The connector is bound to both the wawi connection and this shop.
                this.jtl = JTL.Create(this.wawi, this.shop);
            }
            catch (Exception im1)
            {
                try
                {
                    // When the connector cannot be created, the wawi version decides what happens.
                    // With a matching version, only an error is logged. Otherwise the shop is
                    // switched off and a notification is sent to the GUI and by mail.
                    if (TVersion.CheckWawiVersion(this.unicorn, this.wawi))
                    {
                        Log.Error("Error on creating jtlConnector");
                        Log.Error(im1);
                    }
                    else
                    {
                        Log.Warning("Wawi Version is wrong!");
                        // The deactivation is saved at once through SettingsConnector. The true
                        // flag is passed along as the call requires.
                        this.shopSettings.ShopAktiv = false;
                        ExceptionUtils.DoCatched(() => SettingsConnector.SaveSettings(this.unicorn, nameof(TaskSyncArtikel), shop, this.shopSettings, true));
                        ApplicationSettings.SetGuiNotification(String.Format("Shop {0}(Marktplatz: {1}) wurde deaktivert,\r\nda die Wawi Version unpassend ist.", this.shop.Name, this.shop.Marketplace));
                       // Application settings are loaded here only to find the recipients for the
                       // warning mail.
                       ApplicationSettings theAppSettings = SettingsConnector.LoadSettings(this.unicorn);
                       string licenceMail = String.Empty;
                       try {
                           // Opens a unicorn connection and, inside it, a licence connection,
                           // reads the first ULicence row and decrypts its EMail as a fallback
                           // recipient. Any failure at any level leaves licenceMail empty. The
                           // lambda parameter named licence hides the licence field inside this
                           // block.
                           DatabaseConnector.DoWith(
                               unicorn => {
                                   DatabaseConnector.DoWith(
                                       licence => {
                                           try
                                           {
                                               try
                                               {
                                                   ULicence ulicence = licence.Select<ULicence>().ExecuteFirst();
                                                   if (ulicence != null)
                                                   {
                                                       licenceMail = Crypter.Decrypt(ulicence.EMail);
                                                   }
                                               }
                                               catch (Exception) {
                                                   licenceMail = String.Empty;
                                               }
                                           }
                                           catch (DatabaseException) {
                                               licenceMail = String.Empty;
                                           }
                                           catch (Exception) {
                                               licenceMail = String.Empty;
                                           }
                                       }, new LicenceLogin()
                                   );
                               }, new UnicornLogin()
                           );
                       } catch (ThreadAbortException) {
                           // Thread.ResetAbort cancels a pending thread abort, so OnCreate goes on
                           // to build and send the notice instead of ending here.
                           Thread.ResetAbort();
                       } catch (DatabaseException) {
                           licenceMail = String.Empty;
                       } catch (Exception) {
                           licenceMail = String.Empty;
                       }
                        // Plain-text body of the deactivation notice, including greeting and
                        // closing, with the marketplace and shop name filled in.
                        string plainText = String.Empty;
                        StringBuilder builderPlain = new StringBuilder();
                        builderPlain.AppendLine($"Sehr geehrter Anwender, sehr geehrte Anwenderin,");
                        builderPlain.AppendLine($"");
                        builderPlain.AppendLine($"wir möchten Sie hiermit informieren, dass unicorn 2 den nachfolgenden Shop deaktiviert hat,");
                        builderPlain.AppendLine($"da die Wawi Version zu alt, bzw. zu neu für unicorn 2 ist:");
                        builderPlain.AppendLine($"");
                        builderPlain.AppendLine($"Marktplatz: {this.shop.Marketplace}, Shop: {this.shopSettings.ShopName}");
                        builderPlain.AppendLine($"");
                        builderPlain.AppendLine($"Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können,");
                        builderPlain.AppendLine($"öffnen Sie die unicorn 2 Konfigurationsoberfläche und wählen den betroffenen Marktplatzshop links");
                        builderPlain.AppendLine($"im Menü aus, um nähere Informationen zum updaten, bzw. downgraden der Wawi zu erhalten.");
                        builderPlain.AppendLine($"");
                        builderPlain.AppendLine($"Hinweis: Wenn die Wawi Datenbank gehostet sein sollte, prüfen Sie bitte auch Ihre Internetverbindung,");
                        builderPlain.AppendLine($"bzw. fragen Sie bei Ihrem Hoster nach ob es innerhalb der letzten 6 Stunden bekannte Probleme");
                        builderPlain.AppendLine($"gegeben hat und leiten Sie ihm ggf. diese E-Mail weiter.");
                        builderPlain.AppendLine($"");
                        builderPlain.AppendLine($"Mit freundlichen Grüßen");
                        builderPlain.AppendLine($"und den besten Wünschen,");
                        builderPlain.AppendLine($"");
                        builderPlain.AppendLine($"telmevik software");
                        plainText = builderPlain.ToString();
                        string htmlBodyContent = String.Empty;
                        // The HTML body leaves out the greeting because GenerateHtmlFromTemplate
                        // receives it as a separate argument below.
                        StringBuilder builderHtml = new StringBuilder();
                        builderHtml.AppendLine($"wir möchten Sie hiermit informieren, dass unicorn 2 den nachfolgenden Shop deaktiviert hat, da die Wawi Version zu alt, bzw. zu neu für unicorn 2 ist:<br><br>");
                        builderHtml.AppendLine($"Marktplatz: {this.shop.Marketplace}, Shop: {this.shopSettings.ShopName}<br><br>");
                        builderHtml.AppendLine($"Um den betroffenen Marktplatzshop weiterhin mit unicorn 2 abgleichen zu können, öffnen Sie die unicorn 2 Konfigurationsoberfläche und wählen den betroffenen Marktplatzshop links im Menü aus, um nähere Informationen zum updaten, bzw. downgraden der Wawi zu erhalten.<br><br>");
                        builderHtml.AppendLine($"Hinweis: Wenn die Wawi Datenbank gehostet sein sollte, prüfen Sie bitte auch Ihre Internetverbindung, bzw. fragen Sie bei Ihrem Hoster nach ob es innerhalb der letzten 6 Stunden bekannte Probleme gegeben hat und leiten Sie ihm ggf. diese E-Mail weiter.");
                        htmlBodyContent = builderHtml.ToString();

                        // When MailWarningMail contains ';', it is split and each part containing
                        // '@' is trimmed and kept. For example, "a@x; b@y;" yields "a@x" and
                        // "b@y", and the empty last part is dropped. A single value containing '@'
                        // is used as it stands. Otherwise, or without settings, the licence mail
                        // is used, even when it is empty.
                        List<String> recipients = new List<string>();
                        if (theAppSettings != null)
                        {
                            if (theAppSettings.MailWarningMail.Contains(";"))
                            {
                                foreach (string mailAddress in theAppSettings.MailWarningMail.Split(';'))
                                {
                                    if (mailAddress.Contains("@"))
                                    {
                                        recipients.Add(mailAddress.Replace(";", String.Empty).Trim());
                                    }
                                }
                            }
                            else
                            {
                                if (theAppSettings.MailWarningMail.Trim().HasContent() && theAppSettings.MailWarningMail.Contains("@"))
                                {
                                    recipients.Add(theAppSettings.MailWarningMail);
                                }
                                else
                                {
                                    recipients.Add(licenceMail);
                                }
                            }
                        } else {
                            recipients.Add(licenceMail);
                        }
                        // The list can be empty only in the ';' branch, when none of the parts
                        // contains '@'. In that case no mail is sent.
                        if (recipients.Count > 0)
                        {
                            // Builds the message with a fixed sender and an SMTP server on port
                            // 587. The subject names the marketplace and the shop.
                            Mailer email = new Mailer
                            {
                                from = "noreply@telmevik-software.example",
                                to = recipients,
                                subject = String.Format("unicorn 2 - Wawi Version unpassend (zu alt / zu neu): {0}, Shop: {1}", this.shop.Marketplace, this.shopSettings.ShopName),
                                textPlain = plainText,
                                server = "mailout.telmevik-software.example",
                                port = 587,
                                login = "<SMTP_LOGIN>",
                                pass = "<SMTP_PASSWORD>"
                            };
                            email.GenerateHtmlFromTemplate("Sehr geehrter Anwender, sehr geehrte Anwenderin,", htmlBodyContent);
                            email.Send();
                        }

                    }
                }
                catch (Exception im2)
                {
                    // Failures in the version check, the settings save or the mail sending are all
                    // logged as warnings, so OnCreate still goes on to the licence and marketplace
                    // steps.
                    Log.Warning(im2);
                }
            }

            #endregion

            #region Licence

            try
            {
                // The false argument is passed to Connect as it stands. The connection stays open
                // until OnDestroy.
                this.licence.Connect(new LicenceLogin(), false);
            }
            catch (Exception e)
            {
                Log.Error("Error on connection to licence-db");
                Log.Error(e);
            }
            #endregion

            #region MarketplaceConnector

            try
            {
                // Chooses and builds the connector from the shop. If this throws, the marketplace
                // steps below each fail and are logged on their own.
                this.marketplace = MarketplaceConnectors.Create(this.shop);
            }
            catch (Exception e)
            {
                Log.Error("Error on creating marketplace connector (step 1)");
                Log.Error(e);
            }

            try
            {
                this.marketplace.OnCreate();
            }
            catch (Exception e)
            {
                Log.Error("Error on creating marketplace connector (step 2)");
                Log.Error(e);
            }

            try
            {
                // Copies the connector's SuppressMinutes onto the connector's own Shop object,
                // which is also the object later handed to the addons and to UArtikel.
                this.marketplace.Shop.SuppressMinutes = this.marketplace.SuppressMinutes;
            }
            catch (Exception e)
            {
                Log.Error("Error on creating suppressMinutes");
                Log.Error(e);
            }

            try
            {
                // Asks the connector to check how many articles are already uploaded. A failure is
                // only logged.
                this.marketplace.CheckUploadedArticleCount();
            }
            catch (Exception e)
            {
                Log.Error("Error on checking marketplace uploaded article count");
                Log.Error(e);
            }

            #endregion

            #region Addon

            try
            {
                // Addons are looked up for marketplace.Shop rather than this.shop, together with
                // the shop settings.
                this.addons = AddonConnector.GetAllAddons(this.marketplace.Shop, this.shopSettings);
            }
            catch (Exception e)
            {
                Log.Error("Error on getting marketplace addons");
                Log.Error(e);
            }

            #endregion Addon
            try
            {
                // CounterLock covers the load, change and save of ArticleSyncActive. Tasks that
                // share the lock therefore cannot overwrite each other's increments. OnDestroy
                // lowers the counter under the same lock.
                lock (CounterLock)
                {
                    ApplicationSettings settings = SettingsConnector.LoadSettings(this.unicorn);

                    if (settings == null)
                    {
                        Log.Error("Error on load application settings");
                    }

                    try
                    {
                        // A counter at zero or below restarts at 1, otherwise it goes up by one.
                        // For example, -2 becomes 1 and 3 becomes 4.
                        settings.ArticleSyncActive = settings.ArticleSyncActive <= 0 ? 1 : settings.ArticleSyncActive + 1;
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error on getting articleSyncActive from applicationSettings");
                        Log.Error(e);
                    }

                    try
                    {
                        // The RemoveTransparency option is taken from the application settings
                        // into this shop's settings.
                        this.shopSettings.RemoveTransparency = settings.RemoveTransparency;
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error on getting removeTransparency from application settings");
                        Log.Error(e);
                    }

                    try
                    {
                        // The settings are saved with the caller tag "Worker::TaskSyncArtikel" and
                        // the flag false.
                        SettingsConnector.SaveSettings(this.unicorn, "Worker::" + nameof(TaskSyncArtikel), settings, false);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error on saving application settings");
                        Log.Error(e);
                    }
                }

                try
                {
                    // Addons are initialised outside the lock, each with the wawi and unicorn
                    // connections. One addon's failure is logged under its name, or "unknown", and
                    // the rest still start.
                    foreach (AddonConnector addon in this.addons)
                    {
                        try
                        {
                            addon.OnCreate(this.wawi, this.unicorn);
                        }
                        catch (Exception e)
                        {
                            string addonName = "unknown";
                            try
                            {
                                if (TextUtils.HasContent(addon.Name))
                                {
                                    addonName = addon.Name;
                                }
                            }
                            catch
                            {
                            }
                            Log.Error($"Error on creating addonConnector: {addonName}");
                            Log.Error(e);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error on looping through addons");
                    Log.Error(e);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error on processing application settings");
                Log.Error(e);
            }
            ExceptionUtils.DoCatched(() => Log.Verbose($"Finished {nameof(OnCreate)}() of  {nameof(TaskSyncArtikel)} with syncType = {syncType}, moduloSplit = (mod: {split.Modulo} / id: {split.Id}) for shop {shop}"));
        }

        /// <summary>
        /// Returns the sum of the Check results for the actions the sync type selects, or -1 at
        /// once when the wawi version check fails. Any other error is logged and the count reached
        /// so far is returned.
        /// </summary>
        protected override int DoWork()
        {
            int result = 0;

            try
            {
                Log.Method();

                if (!TVersion.CheckWawiVersion(this.unicorn, this.wawi))
                {
                    return -1;
                }

                Log.Verbose("Getting Artikel from wawi");

                switch (this.syncType)
                {
                    case SyncType.LazyAdd:
                        // LazyAdd inserts new articles. Unreleased articles are filtered out
                        // unless the marketplace supports OnlyAddOnce.
                        result += this.Check(ActionValue.Insert, !this.marketplace.Supports(Features.OnlyAddOnce));
                        break;
                    case SyncType.LazyRest:
                        result += this.Check(ActionValue.Update,false);
                        break;
                    // QuickDelete first runs Delete and then HardDelete, and both counts are added
                    // to the result.
                    case SyncType.QuickDelete:
                        result += this.Check(ActionValue.Delete,false);
                        result += this.Check(ActionValue.HardDelete,false);
                        break;
                    case SyncType.QuickRestPrio:
                        result += this.Check(ActionValue.PriorityUpdate,false);
                        break;
                    // Any other sync type, Normal included, runs a full Sync check.
                    default:
                        result += this.Check(ActionValue.Sync,false);
                        break;
                }

                // The category check runs after the article checks. An interrupt request is then
                // honoured before the marketplace is flushed.
                this.HandleRest();
                this.CheckForInterruptFlag();

                Log.Verbose("Finish()");
                // Flush is called before Finish.
                this.marketplace.Flush();
                this.marketplace.Finish();
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            Log.Verbose("Returning {0}", result);
            return result;
        }

        /// <summary>
        /// Fetches articles through jtl.GetArtikel with three callbacks: one for each article, one
        /// for each inactive article and one for fetch errors. The result counts articles handled
        /// or skipped as already in progress. An article whose handling throws is logged and not
        /// counted.
        /// </summary>
        private int CheckScheduledArtikel(ActionValue action, bool filterUnreleased)
        {
            int count = 0;

            this.SetJob("check scheduled artikel");

            // A null SupportedFeatures set is replaced by an empty list.
            this.jtl.GetArtikel(this.wawi, this.unicorn, this.marketplace.SupportedLanguages, (this.marketplace.SupportedFeatures ?? new HashSet<Features>()).ToList(), filterUnreleased, this.split, action,
                this.CustomArtikel,
                (artikel) =>
                {
                    // Before each article, CPU use may be throttled and a pending interrupt is
                    // checked.
                    ProcessUtilsSettings.CheckAndThrottleCPU();
                    this.CheckForInterruptFlag();

                    this.SetJob($@"{shop.Marketplace}: Found article {artikel} for {action}");

                    try
                    {
                        // The in-progress marker is stored in unicorn, so work on the same article
                        // elsewhere is detected. A skipped article still counts and still triggers
                        // OnArtikelFinished.
                        if (UArtikel.IsArtikelInProgress(this.unicorn, this.shop, artikel))
                        {
                            // wird bereits in anderem thread in bearbeitung sein, ergo ueberspringen

                            Log.Info("{0}.{2}: {1} already in progress", this.Shop.Marketplace, artikel, action);
                            this.SetJob($@"{this.Shop.Marketplace}.{action}: {artikel} already in progress");

                            count++;
                            this.marketplace.OnArtikelFinished();
                            Log.Verbose("OnArtikelFinished()", artikel);

                            this.CheckForInterruptFlag();
                        }
                        else
                        {
                            // The marker is set before handling and removed in finally, so it is
                            // cleared even when handling throws.
                            UArtikel.SetArtikelInProgress(this.unicorn, this.shop, artikel);
                            try
                            {

                            // An emulated article is only marked as successful and is not sent
                            // when either of two holds. The first is that the marketplace supports
                            // no Vakos and does not both support EmulatedVakos and have
                            // ForceEmulatedVakos set. The second is that NoVakoChildListing is on.
                            // For example, support for EmulatedVakos alone with ForceEmulatedVakos
                            // false takes this path.
                            if (artikel.Emulated && (!(this.marketplace.SupportsSome(Features.Vakos) || (this.marketplace.Supports(Features.EmulatedVakos) && this.shopSettings.ForceEmulatedVakos)) || this.shopSettings.NoVakoChildListing))
                            {
                                // The emulated prefix is added only once, so a ShopId that already
                                // starts with it stays as it is.
                                if (!artikel.ShopId.StartsWith(Interface.Artikel.EmulatedPrefix))
                                {
                                    artikel.ShopId = $@"{Interface.Artikel.EmulatedPrefix}{artikel.ShopId}";
                                }

                                // Success is recorded with ActionValue.None and a caller tag
                                // naming this emulated path.
                                UArtikel.Success(this.unicorn, this.marketplace.Shop, artikel, String.Empty, ActionValue.None, true, nameof(TaskSyncArtikel) + ".CheckScheduledArtikel().Emulated");
                                Log.Info("{0}: Handled {2} {1} (emulated)", this.Shop.Marketplace, artikel, action);
                                this.SetJob($@"{this.Shop.Marketplace}: Handled {action} {artikel} (emulated)");
                            }
                            else
                            {
                                // The Profiler measures how long HandleArtikel takes, and the
                                // milliseconds are rounded to int for the log and the job text.
                                double env = Profiler.Profile(() => this.HandleArtikel(artikel, action)).TotalMilliseconds;
                                Log.Info("{0}: Handled {3} {1} in {2} ms", this.Shop.Marketplace, artikel, Convert.ToInt32(env), action);
                                this.SetJob($@"{this.Shop.Marketplace}: Handled {action} {artikel} in {Convert.ToInt32(env)} ms");
                            }

                            }
                            finally
                            {
                                UArtikel.RemoveArtikelInProgress(this.unicorn, this.shop, artikel);
                            }

                            count++;
                            this.marketplace.OnArtikelFinished();
                            Log.Verbose("OnArtikelFinished()", artikel);

                            this.CheckForInterruptFlag();
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                        // An interrupt ends the fetch after the finally block above has removed
                        // the in-progress marker.
                        throw;
                    }
                    catch (Exception e)
                    {
                        Log.Error("Could not handle {0}", artikel);
                        Log.Error(e);
                    }

                    // Marketplaces that support bulk listing are flushed after every article,
                    // whether it succeeded, was skipped or failed.
                    if (this.marketplace.Supports(Features.SupportsBulkListing))
                    {
                        this.marketplace.Flush();
                    }
                },
                (inactiveArtikel) =>
                {
                    // Inactive articles get the same throttle and interrupt check, then go to
                    // HandleInactiveArtikel without being counted.
                    ProcessUtilsSettings.CheckAndThrottleCPU();
                    this.CheckForInterruptFlag();

                    this.HandleInactiveArtikel(inactiveArtikel);
                },
                (e) =>
                {
                    // Fetch errors are only logged and do not end the query. An interrupt request
                    // is still honoured here.
                    this.CheckForInterruptFlag();

                    Log.Error("Error on fetching artikel");
                    Log.Error(e);
                }, this.marketplace.MaxPicturesOnMarketplace);

            return count;
        }

        /// <summary>
        /// Works like CheckScheduledArtikel for vakos, but without the in-progress marker or the
        /// emulated path. The last argument to GetVakoArtikel is true only for LazyAdd.
        /// </summary>
        private int CheckScheduledVakos(ActionValue action, bool filterUnreleased)
        {
            int count = 0;

            this.SetJob("check scheduled vakos");

            this.jtl.GetVakoArtikel(this.wawi, this.unicorn, this.marketplace.SupportedLanguages, (this.marketplace.SupportedFeatures ?? new HashSet<Features>()).ToList(), filterUnreleased, this.split, action,
                this.CustomArtikel,
                (vako) =>
                {
                    ProcessUtilsSettings.CheckAndThrottleCPU();
                    this.CheckForInterruptFlag();

                    try
                    {
                        // Only a vako handled without an exception is counted and reported to
                        // OnArtikelFinished.
                        this.HandleVako(vako);

                        Log.Verbose("Handled {0}", vako);
                        this.SetJob($@"Handled {vako}");

                        count++;
                        this.marketplace.OnArtikelFinished();
                        Log.Verbose("OnArtikelFinished()", vako);

                        this.CheckForInterruptFlag();
                    }
                    catch (ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        Log.Error("Could not handle {0}", vako);
                        Log.Error(e);
                    }

                    if (this.marketplace.Supports(Features.SupportsBulkListing))
                    {
                        this.marketplace.Flush();
                    }
                },
                (inactiveArtikel) =>
                {
                    ProcessUtilsSettings.CheckAndThrottleCPU();
                    this.CheckForInterruptFlag();

                    this.HandleInactiveArtikel(inactiveArtikel);
                },
                (e) =>
                {
                    Log.Error("Error on fetching artikel");
                    Log.Error(e);
                    this.CheckForInterruptFlag();
                }, this.marketplace.MaxPicturesOnMarketplace, this.SyncType == SyncType.LazyAdd);

            return count;
        }

        /// <summary>
        /// Arbeitsweise abröumen
        /// Workerverbindungen schließen
        ///
        /// Arbeitsweise abräumen
        /// </summary>
        public override void OnDestroy()
        {
            // The marketplace is released first, then each addon. An addon's failure is logged and
            // the others are still released.
            this.marketplace?.OnDestroy();

            foreach (AddonConnector a in this.addons ?? new List<AddonConnector>())
            {
                try
                {
                    a.OnDestroy(this.wawi, this.unicorn);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }

            lock (CounterLock)
            {
                var settings = SettingsConnector.LoadSettings(this.unicorn);

                // The counter is lowered but never goes below zero. For example, 1 becomes 0, 0
                // stays 0 and -3 becomes 0.
                settings.ArticleSyncActive = settings.ArticleSyncActive <= 0 ? 0 : settings.ArticleSyncActive - 1;

                SettingsConnector.SaveSettings(this.unicorn, "Worker::" + nameof(TaskSyncArtikel), settings, false);
            }

            // The licence connection is closed before base.OnDestroy runs, which comes last.
            this.licence.Disconnect();

            base.OnDestroy();
        }
        #endregion

        #region Could not deletes

        /// <summary>
        /// Logs the failed deletion and stores the errors against the article in unicorn.
        /// </summary>
        private void CouldNotDelete(Artikel artikel, List<Exceptions.ItemError> errors)
        {
            Log.Warning(
                "{0} Could not delete {1}: {2}",
                    this.shop.Marketplace,
                    artikel, errors.AsString()
            );

            UArtikel.Error(this.unicorn, this.marketplace.Shop, artikel, errors);
        }

        /// <summary>
        /// The log names the sub-object, while the errors are stored against the article together
        /// with that sub-object.
        /// </summary>
        private void CouldNotDelete(Artikel artikel, MappingObject subObject, List<Exceptions.ItemError> errors)
        {
            Log.Warning(
                "{0} Could not delete {1}: {2}",
                    this.shop.Marketplace,
                    subObject, errors.AsString()
            );

            UArtikel.Error(this.unicorn, this.marketplace.Shop, artikel, subObject, errors, false);
        }

        /// <summary>
        /// Stores the errors against the category through UKategorie.
        /// </summary>
        private void CouldNotDelete(Kategorie kategorie, List<Exceptions.ItemError> errors)
        {
            Log.Warning(
                "{0} Could not delete {1}: {2}",
                    this.shop.Marketplace,
                    kategorie, errors.AsString()
            );

            UKategorie.Error(this.unicorn, this.marketplace.Shop, kategorie, errors, false);
        }

        /// <summary>
        /// Stores the errors against the vako through UVariant.
        /// </summary>
        private void CouldNotDelete(VakoArtikel vako, List<Exceptions.ItemError> errors)
        {
            Log.Warning(
                "{0} Could not delete {1}: {2}",
                    this.shop.Marketplace,
                    vako, errors.AsString()
            );

            UVariant.Error(this.unicorn, this.marketplace.Shop, vako, errors, false);
        }

        /// <summary>
        /// For any other object the failure is only logged, and nothing is written to the database.
        /// </summary>
        private void CouldNotDelete(Object obj, List<Exceptions.ItemError> errors)
        {
            Log.Warning(
                "{0} Could not delete {1}: {2}",
                    this.shop.Marketplace,
                    obj, errors.AsString()
            );
        }
        #endregion

        #region Handling

        private void HandleRest()
        {
            // The category deletion check runs only for a full Normal sync with no CustomArtikel,
            // and only on marketplaces that support CategoryTree.
            if (this.CustomArtikel == null && this.syncType == SyncType.Normal && this.marketplace.Supports(Features.CategoryTree))
            {
                this.CheckDeletedKategorien(this.wawi);
            }
        }
        #endregion
    }
}
