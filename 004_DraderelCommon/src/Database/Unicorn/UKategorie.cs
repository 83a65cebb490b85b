/*
 * Tracks the sync state of each shop category in the tKategorie table and moves each row through
 * scheduled, in-progress, done and error states. Lookups match a row on the playground flag, shop
 * id, type and either the Wawi or the shop-side category id, and GetOrCreate builds an unsaved row
 * when none matches. Schedule, InProgress, Success and Error all go through Save and then Update,
 * so every state change is one load-or-create, mutate and save. Filter compares an incoming
 * category's stored status and hash to decide whether onAdd or onChange fires, and a static list
 * keeps concurrent callers from reporting the same new category twice. Delete removes a row after
 * its child rows and then clears matching UArtikel entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Draderel.Common.Database.Licence;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;
using Log = Draderel.Common.Logging.Log;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// Each instance maps one tKategorie row; the indexer and RegisterColumns both key on a Columns
    /// value cast to int, so a property and its registration must use the same enum member.
    /// </summary>
    public sealed class UKategorie : UnicornTable
    {
        public UKategorie()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tKategorie";

        public bool Playground
        {
            // A null column reads as false instead of failing the cast.
            get { return (this[(int) Columns.Playground] as bool?) ?? false; }
            set { this[(int) Columns.Playground] = value; }
        }

        public long WawiKatId
        {
            get { return GetInt32(Columns.WawiKatId); }
            set { this[(int) Columns.WawiKatId] = value; }
        }

        public string ShopKatId
        {
            get { return (string) this[(int) Columns.ShopKatId]; }
            set { this[(int) Columns.ShopKatId] = value; }
        }

        public long ShopId
        {
            get { return GetInt32(Columns.ShopId); }
            set { this[(int) Columns.ShopId] = value; }
        }

        public string Type
        {
            get { return (string) this[(int) Columns.Type]; }
            set { this[(int) Columns.Type] = value; }
        }

        public string Hash
        {
            get { return (string) this[(int) Columns.Hash]; }
            set { this[(int) Columns.Hash] = value; }
        }

        public ActionValue Action
        {
            get { return GetEnum<ActionValue>(Columns.Action); }
            set { SetEnum(Columns.Action, value); }
        }

        /// <summary>
        /// GetFromWawiId, GetFromShopKatId and ForAll filter this column with
        /// StatusValue.ToString(), so those lookups rely on the column holding the enum name.
        /// </summary>
        public StatusValue Status
        {
            get { return GetEnum<StatusValue>(Columns.Status); }
            set { SetEnum(Columns.Status, value); }
        }

        /// <summary>
        /// Write-only; NoError stores null rather than an enum value, so a row without an error has
        /// an empty cError column.
        /// </summary>
        private ErrorValue ErrorType
        {
            set
            {
                if (value == ErrorValue.NoError)
                    this[(int)Columns.Error] = null;
                else
                    SetEnum(Columns.Error, value);
            }
        }

        private string Message
        {
            get { return (string) this[(int) Columns.Message]; }
            set { this[(int) Columns.Message] = value; }
        }

        public DateTime? LastCheck
        {
            get { return (DateTime?) this[(int) Columns.LastCheck]; }
            set { this[(int) Columns.LastCheck] = value; }
        }

        /// <summary>
        /// Stored as a JSON array string. A null column gives an empty list, and text that fails to
        /// deserialize is logged as a warning and also gives an empty list instead of throwing.
        /// </summary>
        public List<long> ErrorCodes
        {
            get
            {
                List<long> list = new List<long>();
                try
                {
                    string code = (string)this[(int)Columns.ErrorCodes];
                    if (code != null) list = JsonConvert.DeserializeObject<List<long>>(code);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }

                return list;
            }
            // Serializes whatever list it is given; Success passes an empty list, which stores
            // "[]".
            set { this[(int) Columns.ErrorCodes] = JsonConvert.SerializeObject(value); }
        }

        /// <summary>
        /// Only Success and Error set this; IsSuppressed compares it with DateTime.Now.
        /// </summary>
        public DateTime? SuppressUntil
        {
            get { return (DateTime?) this[(int) Columns.SuppressUntil]; }
            private set { this[(int) Columns.SuppressUntil] = value; }
        }

        /// <summary>
        /// Counts consecutive Error calls that carry an identical message; Error uses it both for
        /// the back-off length and to stop retrying.
        /// </summary>
        public long ErrorCount
        {
            get { return GetInt64(Columns.ErrorCount); }
            set { this[(int) Columns.ErrorCount] = value; }
        }

        public string ScheduledReason
        {
            get { return (string) this[(int) Columns.ScheduledReason]; }
            set { this[(int) Columns.ScheduledReason] = value; }
        }

        /// <summary>
        /// Holds the parent's row Id, not its Wawi id; GetOrCreate sets it and Delete searches by
        /// it to find child rows.
        /// </summary>
        public long OberKatID
        {
            get { return GetInt32(Columns.OberKatID); }
            set { this[(int) Columns.OberKatID] = value; }
        }

        /// <summary>
        /// Binds each Columns value to its database column name; a new column needs an enum member,
        /// a registration here and usually a property.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int) Columns.ID, "kId");
            RegisterColumn((int) Columns.Playground, "bPlayground");
            RegisterColumn((int) Columns.WawiKatId, "kWawiKatId");
            RegisterColumn((int) Columns.ShopKatId, "cShopKatId");
            RegisterColumn((int) Columns.ShopId, "kShopId");
            RegisterColumn((int) Columns.Type, "cType");
            RegisterColumn((int) Columns.Action, "cAction");
            RegisterColumn((int) Columns.Status, "cStatus");
            RegisterColumn((int) Columns.Error, "cError");
            RegisterColumn((int) Columns.Message, "cMessage");
            RegisterColumn((int) Columns.LastCheck, "dLastCheck");
            RegisterColumn((int) Columns.Hash, "cHash");
            RegisterColumn((int) Columns.ErrorCodes, "cErrorCodes");
            RegisterColumn((int) Columns.SuppressUntil, "dSuppressUntil");
            RegisterColumn((int) Columns.ErrorCount, "kErrorCount");
            RegisterColumn((int) Columns.ScheduledReason, "cScheduledReason");
            RegisterColumn((int) Columns.OberKatID, "kOberKatId");
        }

        /// <summary>
        /// Carries only the two ids, which is what Delete needs to recurse through GetFromWawiId
        /// and to match UArtikel rows by shop-side id.
        /// </summary>
        public Kategorie ToKategorie()
        {
            Kategorie kategorie = new Kategorie();
            kategorie.WawiId = WawiKatId;
            kategorie.ShopId = ShopKatId;
            return kategorie;
        }
        #region static

        /// <summary>
        /// Shared across all shops and threads; Filter locks it to record the (shop, category)
        /// pairs already reported as new so only the first caller runs onAdd.
        /// </summary>
        private static readonly List<Tuple<UShop, Kategorie>> NewKategorien = new List<Tuple<UShop, Kategorie>>();

        public enum Columns
        {
            ID,
            Playground,
            WawiKatId,
            ShopKatId,
            ShopId,
            Type,
            Action,
            Status,
            Error,
            Message,
            LastCheck,
            Hash,
            ErrorCodes,
            SuppressUntil,
            ErrorCount,
            ScheduledReason,
            OberKatID,
        }

        /// <summary>
        /// Sets the given action and clears the error type and message, but leaves ErrorCount and
        /// SuppressUntil as they were. Save also refreshes the shop-side id, hash and LastCheck.
        /// </summary>
        public static void Schedule(DatabaseConnector unicorn, UShop shop, Kategorie kategorie, ActionValue action, string reason)
        {
            Save(unicorn, shop, kategorie, uKategorie =>
            {
                uKategorie.Action = action;
                uKategorie.Status = StatusValue.Scheduled;
                uKategorie.ErrorType = ErrorValue.NoError;
                uKategorie.Message = null;
                uKategorie.ScheduledReason = reason;
            });
        }

        /// <summary>
        /// All rescheduling is done by the named stored procedure; no shop or category is passed to
        /// it.
        /// </summary>
        public static void ReSchedule(DatabaseConnector unicorn)
        {
            unicorn.Execute("draderel_spReScheduleKategorie");
        }

        /// <summary>
        /// An existing action is kept and NoAction becomes Add; for example, a row just created by
        /// GetOrCreate goes in progress as Add. Message and ErrorCount are not touched.
        /// </summary>
        public static void InProgress(DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
        {
            Save(unicorn, shop, kategorie, uKategorie =>
            {
                uKategorie.Action = uKategorie.Action != ActionValue.NoAction ? uKategorie.Action : ActionValue.Add;
                uKategorie.Status = StatusValue.InProgress;
                uKategorie.ErrorType = ErrorValue.NoError;
            });
        }

        public static void Success(DatabaseConnector unicorn, UShop shop, Kategorie kategorie, ActionValue action = ActionValue.NoAction)
        {
            Save(unicorn, shop, kategorie, uKategorie =>
            {
                uKategorie.Status = StatusValue.Done;
                uKategorie.ErrorType = ErrorValue.NoError;
                uKategorie.Message = null;
                uKategorie.ErrorCodes = new List<long>();
                uKategorie.LastCheck = DateTime.Now;
                // Only rows whose action is Add get a suppression window. For example, with
                // SuppressMinutes of 30, SuppressUntil lands half an hour after now, and
                // IsSuppressed reports true until then.
                if (uKategorie.Action == ActionValue.Add) uKategorie.SuppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
                // Only Checked or Exported overwrite the stored action; the default NoAction
                // leaves it unchanged.
                if (action == ActionValue.Checked || action == ActionValue.Exported) uKategorie.Action = action;
            });
        }

        public static void Error(DatabaseConnector unicorn, UShop shop, Kategorie kategorie, List<ItemError> errors, bool setAdd = false)
        {
            // A single ItemNotFound entry is enough to classify the whole list as ItemNotFound;
            // otherwise the list counts as ItemError.
            ErrorValue errValue =
                errors.Exists(error => error.Type == ErrorValue.ItemNotFound)
                    ? ErrorValue.ItemNotFound
                    : ErrorValue.ItemError;

            // The message is the text AsString builds from the list, and the codes are each
            // entry's Code, passed on to the main overload.
            Error(unicorn, shop, kategorie, errValue, Interface.Exceptions.ItemErrorExtension.AsString(errors), errors.Map(error => error.Code), setAdd);
        }

        public static void Error(DatabaseConnector unicorn, UShop shop, Kategorie kategorie, ErrorValue error, string message,
                                 List<long> errorCodes, bool setAdd = false)
        {
            Save(unicorn, shop, kategorie, uKategorie =>
            {
                // These checks read the previous Message and ErrorCount, so they must run before
                // both are reassigned below. Checked in order: an identical message with
                // ErrorCount above 8 gives NoAction, which stops retrying. Otherwise NoAction or
                // setAdd gives Add, Update or Delete gives Error, and any other action stays. For
                // example, count 9 with the same message gives NoAction even when setAdd is true.
                uKategorie.Action = (message.Equals(uKategorie.Message ?? string.Empty) && uKategorie.ErrorCount > 8)
                    ? ActionValue.NoAction
                    : (uKategorie.Action == ActionValue.NoAction || setAdd)
                    ? ActionValue.Add
                    : (uKategorie.Action == ActionValue.Update || uKategorie.Action == ActionValue.Delete)
                    ? ActionValue.Error
                    : uKategorie.Action;
                // ItemNotFound maps to EventualError and ArticleError to Error; every other error
                // type puts the row back to Scheduled.
                uKategorie.Status = error == ErrorValue.ItemNotFound
                    ? StatusValue.EventualError
                    : error == ErrorValue.ArticleError
                    ? StatusValue.Error
                    : StatusValue.Scheduled;
                // Only the rescheduled case records a reason naming the type, for example
                // "UKategorie.Error, ErrorType = ItemError"; the other two cases store an empty
                // string.
                uKategorie.ScheduledReason = error == ErrorValue.ItemNotFound
                    ? string.Empty
                    : error == ErrorValue.ArticleError
                    ? string.Empty
                    : $"UKategorie.Error, ErrorType = {error}";
                uKategorie.ErrorType = error;
                uKategorie.ErrorCodes = errorCodes;
                // Escalates the back-off: once the same message has repeated more than 3 times,
                // the next retry waits a full day instead of shop.SuppressMinutes. Message still
                // holds the previous text here.
                uKategorie.SuppressUntil = (message.Equals(uKategorie.Message ?? string.Empty) && uKategorie.ErrorCount > 3)
                    ? DateTime.Now.AddDays(1)
                    : DateTime.Now.AddMinutes(shop.SuppressMinutes);
                // Counts consecutive identical messages, e.g. a count of 4 becomes 5; a new
                // message starts again at 1.
                uKategorie.ErrorCount = message.Equals(uKategorie.Message ?? string.Empty) ? uKategorie.ErrorCount + 1 : 1;
                // Assigned last because every comparison above needs the previous message.
                uKategorie.Message = message;
            });
        }

        /// <summary>
        /// Applies the fields every state change shares (shop-side id, hash and LastCheck) before
        /// the caller's mutation runs. The mutation therefore sees them already set and may
        /// overwrite them, as Success does with LastCheck.
        /// </summary>
        private static void Save(DatabaseConnector unicorn, UShop shop, Kategorie kategorie, Action<UKategorie> onKategorie)
        {
            Update(unicorn, shop, kategorie, uKategorie =>
            {
                // Logs the stored hash before it is overwritten next to the incoming one, so a
                // change is visible in release logs.
                Log.ReleaseVerbose("From {0} to {1} ({2})", uKategorie.Hash, kategorie.Hash, kategorie.HashString);
                uKategorie.ShopKatId = kategorie.ShopId;
                uKategorie.Hash = kategorie.Hash;
                uKategorie.LastCheck = DateTime.Now;
                onKategorie.Invoke(uKategorie);
            });
        }

        /// <summary>
        /// Loads or builds the row, applies the change and saves it; a row that GetOrCreate built
        /// in memory is first written by this save.
        /// </summary>
        private static void Update(DatabaseConnector unicorn, UShop shop, Kategorie kategorie, Action<UKategorie> onKategorie)
        {
            UKategorie uKategorie = GetOrCreate(unicorn, shop, kategorie);
            onKategorie.Invoke(uKategorie);
            unicorn.Save(uKategorie);
        }

        /// <summary>
        /// Returns the matching stored row when there is one. Otherwise it builds an unsaved row
        /// from the shop's playground flag, the ids, the type name and the hash.
        /// </summary>
        public static UKategorie GetOrCreate(DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop);
            UKategorie uKategorie = GetFromWawiId(unicorn, shop, kategorie);
            if (uKategorie != null) return uKategorie;

            uKategorie = new UKategorie
            {
                Playground = settings.UsePlayground,
                WawiKatId = kategorie.WawiId,
                ShopId = shop.Id,
                Type = typeof(Kategorie).Name,
                Hash = kategorie.Hash,
            };

            // Links to the parent's row Id only when the parent category already has a row;
            // otherwise OberKatID is not set here.
            if (kategorie.OberKategorie != null)
            {
                UKategorie oberKategorie = GetFromWawiId(unicorn, shop, kategorie.OberKategorie);
                if (oberKategorie != null) uKategorie.OberKatID = oberKategorie.Id;
            }

            return uKategorie;
        }

        /// <summary>
        /// Removes every row of the shop, whatever its playground flag or type; the delete is
        /// wrapped in ExceptionUtils.DoCatched at warning level.
        /// </summary>
        public static void Purge(DatabaseConnector unicorn, UShop shop)
        {
            ExceptionUtils.DoCatched(() =>
            {
                unicorn.Delete<UKategorie>()
                    .Where(Columns.ShopId, shop.Id)
                    .Execute();
            }, logLevel: Log.LogLevel.Warning);
        }

        public static void Delete(DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop);
            try
            {
                // Child rows are those whose OberKatID equals this row's Id, and each is deleted
                // recursively, depth first, through its own ToKategorie before the row itself.
                var uKategorie = GetFromWawiId(unicorn, shop, kategorie);
                if (uKategorie != null)
                {
                    var unterKategorien = unicorn.Select<UKategorie>()
                        .Where(UKategorie.Columns.OberKatID, uKategorie.Id)
                        .Execute();
                    if (unterKategorien != null)
                    {
                        foreach (var unterKategorie in unterKategorien)
                        {
                            ExceptionUtils.DoCatched(() => Delete(unicorn, shop, unterKategorie.ToKategorie()),
                                logLevel: Log.LogLevel.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while handling children is logged, and the row itself is still deleted
                // below.
                Log.Warning(ex);
            }
            // Matches on the same playground, shop and Wawi id keys as GetFromWawiId but not on
            // the type, and runs even when no row was found above.
            unicorn.Delete<UKategorie>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiKatId, kategorie.WawiId)
                .Execute();

            // UArtikel rows of type Kategorie are matched by the shop-side id, so this step runs
            // only when that id has content.
            if (kategorie.ShopId.HasContent())
            {
                var uArtikels = unicorn.Select<UArtikel>()
                    .Where(UArtikel.Columns.Playground, settings.UsePlayground)
                    .Where(UArtikel.Columns.ShopId, shop.Id)
                    .Where(UArtikel.Columns.Type, typeof(Kategorie).Name)
                    .Where(UArtikel.Columns.ShopArtId, kategorie.ShopId)
                    .Execute();
                if (uArtikels != null)
                {
                    foreach (var uArtikel in uArtikels)
                    {
                        // SetArtikelMod is called for each matched row before the delete that
                        // removes the matching rows.
                        UArtikel.SetArtikelMod(unicorn, shop, uArtikel.ToArtikel());
                        unicorn.Delete<UArtikel>()
                            .Where(UArtikel.Columns.Playground, settings.UsePlayground)
                            .Where(UArtikel.Columns.ShopId, shop.Id)
                            .Where(UArtikel.Columns.Type, typeof(Kategorie).Name)
                            .Where(UArtikel.Columns.ShopArtId, kategorie.ShopId)
                            .Execute();
                    }
                }
            }
        }

        public static void Filter(DatabaseConnector unicorn, UShop shop, Kategorie kategorie, Action<Kategorie> onAdd, Action<Kategorie> onChange)
        {
            UKategorie uKategorie = GetFromWawiId(unicorn, shop, kategorie);
            // No stored row: only the first caller to add this (shop, category) pair to
            // NewKategorien calls onAdd, and later callers only log. Tuple equality compares both
            // items with Equals.
            if (uKategorie == null)
            {
                bool realNew = false;
                lock (NewKategorien)
                {
                    Tuple<UShop, Kategorie> tuple = new Tuple<UShop, Kategorie>(shop, kategorie);
                    if (!NewKategorien.Contains(tuple))
                    {
                        realNew = true;
                        NewKategorien.Add(tuple);
                    }
                }

                if (realNew)
                { 
                    Log.Transaction("Kategorie {0} is new", kategorie);
                    onAdd.Invoke(kategorie);
                }
                else
                {
                    Log.Transaction("Kategorie {0} is new but someone else already found it", kategorie);
                }
            }
            else
            {
                // A row that is in progress is left alone, and neither callback fires.
                if (Equals(uKategorie.Status, StatusValue.InProgress)) return;

                // Copies the stored ids, status and message onto the incoming category before it
                // reaches a callback.
                Update(uKategorie, kategorie);
                // Only a Done row is compared by hash. A null stored hash or a different hash
                // calls onChange, and an equal hash does nothing.
                if (Equals(uKategorie.Status, StatusValue.Done))
                {
                    if (uKategorie.Hash == null || !string.Equals(uKategorie.Hash, kategorie.Hash))
                    {
                        Log.ReleaseVerbose("Kategorie {0} was changed from {1} to {2} ({3})", kategorie, uKategorie.Hash, kategorie.Hash, kategorie.HashString);
                        onChange.Invoke(kategorie);
                    }
                }
                else
                {
                    // Any status other than Done or InProgress, for example Scheduled or Error, is
                    // offered again as new through onAdd.
                    Log.Transaction("Kategorie {0} is new", kategorie);
                    onAdd.Invoke(kategorie);
                }
            }
        }

        /// <summary>
        /// Rows are collected into a list first, and onAction runs only after the query has
        /// finished. A failing callback is logged at verbose level, and the loop moves on to the
        /// next row.
        /// </summary>
        public static void ForAll(DatabaseConnector unicorn, UShop shop, Action<UKategorie> onAction, params StatusValue[] status)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop);
            SelectAction<UKategorie> select = unicorn.Select<UKategorie>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Kategorie).Name);
            // Each status passed adds one more Where on the Status column; with no status, rows of
            // every status match.
            foreach (StatusValue kategorie in status)
            {
                select.Where(Columns.Status, kategorie.ToString());
            }
            List<UKategorie> successList = new List<UKategorie>();
            select.Execute(uKategorie =>
            {
                successList.Add(uKategorie);
                return true;
            }, exception => true);

            foreach (UKategorie kategorie in successList)
            {
                try
                {
                    onAction.Invoke(kategorie);
                }
                catch (Exception ex)
                {
                    Log.Verbose(ex);
                }
            }
        }

        /// <summary>
        /// Builds one new Kategorie per stored row of this shop and playground flag, filled by
        /// Update with ids, status and message.
        /// </summary>
        public static List<Kategorie> GetAll(DatabaseConnector unicorn, UShop shop)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop);
            List<Kategorie> kategorien = new List<Kategorie>();
            foreach (UKategorie uKategorie in unicorn.Select<UKategorie>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Kategorie).Name)
                .Execute())
            {
                Kategorie kategorie = new Kategorie();
                if (Update(uKategorie, kategorie)) kategorien.Add(kategorie);
            }

            return kategorien;
        }

        /// <summary>
        /// Only a Done row counts; without one, Update returns false and the category is left
        /// unchanged.
        /// </summary>
        public static bool UpdateFromWawiId(DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
        {
            UKategorie uKategorie = GetFromWawiId(unicorn, shop, kategorie, StatusValue.Done);
            return Update(uKategorie, kategorie);
        }

        public static void UpdateFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            // Each of the article's categories gets its own DoCatched call at warning level; one
            // without a Done row is simply left unchanged.
            foreach (Kategorie kat in artikel.Kategorien)
                ExceptionUtils.DoCatched(() =>
                {
                    UKategorie uKategorie = GetFromWawiId(unicorn, shop, kat, StatusValue.Done);
                    Update(uKategorie, kat);
                }, logLevel: Log.LogLevel.Warning);
        }

        /// <summary>
        /// Copies the row state onto the category. A null row returns false and leaves the category
        /// untouched, which is how callers tell whether a matching row existed.
        /// </summary>
        public static bool Update(UKategorie uKategorie, Kategorie kategorie)
        {
            if (uKategorie == null) return false;

            kategorie.WawiId = uKategorie.WawiKatId;
            kategorie.ShopId = uKategorie.ShopKatId;
            kategorie.Status = uKategorie.Status;
            kategorie.Message = uKategorie.Message;

            return true;
        }

        /// <summary>
        /// Same lookup as GetFromWawiId, but keyed on the shop-side id instead of the Wawi id; the
        /// first match is returned.
        /// </summary>
        public static UKategorie GetFromShopKatId(DatabaseConnector unicorn, UShop shop, Kategorie kategorie, params StatusValue[] status)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop);
            SelectAction<UKategorie> select = unicorn.Select<UKategorie>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopKatId, kategorie.ShopId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Kategorie).Name);

            // A params array is empty when no status is given, but a caller can still pass null
            // explicitly.
            if (status != null)
            {
                foreach (StatusValue kategorieStatus in status)
                {
                    select.Where(Columns.Status, kategorieStatus.ToString());
                }
            }
            return select.ExecuteFirst();
        }

        /// <summary>
        /// This is the key that GetOrCreate, Filter, Delete and the UpdateFromWawiId overloads use;
        /// passing no status matches a row in any state.
        /// </summary>
        public static UKategorie GetFromWawiId(DatabaseConnector unicorn, UShop shop, Kategorie kategorie, params StatusValue[] status)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop);
            SelectAction<UKategorie> select = unicorn.Select<UKategorie>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.WawiKatId, kategorie.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Kategorie).Name);

            if (status != null)
            {
                foreach (StatusValue kategorieStatus in status)
                {
                    select.Where(Columns.Status, kategorieStatus.ToString());
                }
            }
            return select.ExecuteFirst();
        }

        /// <summary>
        /// Uses GetOrCreate, so an unknown category yields an unsaved row; GetOrCreate does not set
        /// SuppressUntil. The result is true only while SuppressUntil lies in the future, as set by
        /// Success or Error.
        /// </summary>
        public static bool IsSuppressed(DatabaseConnector unicorn, UShop shop, Kategorie kategorie)
        {
            UKategorie uKategorie = GetOrCreate(unicorn, shop, kategorie);
            return uKategorie.SuppressUntil.HasValue && uKategorie.SuppressUntil.Value > DateTime.Now;
        }

        #endregion static
    }
}
