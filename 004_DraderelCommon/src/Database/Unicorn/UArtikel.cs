/*
 * Maps each tArtikel row onto a typed record and holds the static workflow that moves article rows
 * through actions (Add, Modified, Delete, Inactive and others) and statuses (Scheduled, Progress,
 * Uploaded, Failed, Deleted). A typical pass schedules a row with CheckAction or ReSchedule,
 * selects scheduled rows with GetAll, marks them with InProgress and records the outcome with
 * Success or Error. Most writers go through GetOrCreate, which finds the row by shop, playground
 * setting, WawiArtId, SubWawiArtId and Type or builds an unsaved one, and then through Update,
 * which runs a lambda on it and saves. Main rows carry SubWawiArtId -1 and the Artikel type name;
 * sub-rows carry the sub-object's WawiId and type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Draderel.Common.Database.Views;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;
using Newtonsoft.Json;

namespace Draderel.Common.Database.Unicorn
{
    public sealed class UArtikel:UnicornTable
    {
        /// <summary>
        /// Used by Error and CheckAndSetState. Once a repeated identical error has pushed
        /// ErrorCount above 3, SuppressUntil moves one day ahead. The fourth counted repeat
        /// (ErrorCount 4) therefore parks the row for a day instead of the shop's usual
        /// SuppressMinutes.
        /// </summary>
        public const int ErrorRetryTresholdDay = 3;
        /// <summary>
        /// With an unchanged message and ErrorCount above 8, Error and CheckAndSetState set the
        /// action to None, so the row stops being retried. In the scheduled repeat case, an
        /// ErrorCount of 8 or more also raises the UploadReport flag when mail warnings are on,
        /// even if the configured MailWarningTreshold is higher.
        /// </summary>
        public const int ErrorRetryTresholdRemoveSchedule = 8;

        /// <summary>
        /// Flags are stored in cFlags as their names joined by ';', for example
        /// UploadEan;UploadReport. Error and CheckAndSetState add UploadReport when warning
        /// thresholds are reached. A new error message or a Success clears both UploadReport and
        /// ReportUploaded, and WithFlag finds rows by a substring match on the name.
        /// </summary>
        public enum Flag
        {
            UploadEan,
            EanUploaded,
            UploadReport,
            ReportUploaded
        }

        /// <summary>
        /// Each member's integer value is the key that RegisterColumns binds to a database column
        /// name, and the same members appear in every Where clause below. A new column needs both a
        /// member here and a RegisterColumn line.
        /// </summary>
        public enum Columns
        {
            ID,
            Playground,
            WawiArtId,
            SubWawiArtId,
            ArtNr,
            Ean,
            ShopArtId,
            ShopId,
            Type,
            Action,
            Status,
            Error,
            Message,
            LastCheck,
            LatestNextCheck,
            Hash,
            Bestand,
            FinalPreis,
            Position,
            SuppressUntil,
            LastProcess,
            ErrorCount,
            ErrorCodes,
            HashArtikel,
            Flags,
            LastError,
            Emulated,
            ScheduledReason,
            InactiveReason,
            PortalId,
            Condition
        }

        /// <summary>
        /// Hands the Columns enum type to the base table; RegisterColumns then supplies the
        /// database name for each of its values.
        /// </summary>
        public UArtikel() : base(typeof(Columns)) { }

        public override string TableName => "tArtikel";

        public bool Playground { get => GetBoolean(Columns.Playground); set => this[Columns.Playground] = value; }

        public long WawiArtId { get => GetInt64(Columns.WawiArtId); set => this[Columns.WawiArtId] = value; }

        public long SubWawiArtId { get => GetInt64(Columns.SubWawiArtId); set => this[Columns.SubWawiArtId] = value; }

        public string ArtNr { get => (string)this[Columns.ArtNr]; set => this[Columns.ArtNr] = value; }

        public string Ean { get => (string)this[Columns.Ean]; set => this[Columns.Ean] = value; }

        public string ShopArtId { get => (string)this[Columns.ShopArtId]; set => this[Columns.ShopArtId] = value; }

        /// <summary>
        /// Write-only. The shop id is set when a row is built and is otherwise only used as a
        /// filter in the queries below, through Columns.ShopId.
        /// </summary>
        public long ShopId { set => this[Columns.ShopId] = value; }

        public string Type { get => (string)this[Columns.Type]; set => this[Columns.Type] = value; }

        public string Hash { get => (string)this[Columns.Hash]; set => this[Columns.Hash] = value; }

        public ActionValue Action { get => GetEnum<ActionValue>(Columns.Action); set => SetEnum(Columns.Action, value); }

        public StatusValue Status { get => GetEnum<StatusValue>(Columns.Status); set => SetEnum(Columns.Status, value); }

        /// <summary>
        /// ErrorValue.None is written as a database null instead of an enum text, so clearing the
        /// error in Success or InProgress empties cError rather than storing None.
        /// </summary>
        public ErrorValue ErrorType
        {
            get => GetEnum<ErrorValue>(Columns.Error);
            set
            {
                if (value == ErrorValue.None)
                {
                    this[Columns.Error] = null;
                    return;
                }
                SetEnum(Columns.Error, value);
            }
        }

        public string Message { get => (string)this[Columns.Message]; set => this[Columns.Message] = value; }

        /// <summary>
        /// HasChanged compares this with the article's LastChange. ReSchedule and ReUploadAllOfType
        /// set it to a fixed constant date.
        /// </summary>
        public DateTime? LastCheck { get => (DateTime?)this[Columns.LastCheck]; set => this[Columns.LastCheck] = value; }

        /// <summary>
        /// Filled from artikel.SonderpreisDatum in the private Save. HasChanged reports a change
        /// once this time has been reached.
        /// </summary>
        public DateTime? LatestNextCheck { get => (DateTime?)this[Columns.LatestNextCheck]; set => this[Columns.LatestNextCheck] = value; }

        public long Bestand { get => GetInt64(Columns.Bestand); set => this[Columns.Bestand] = value; }

        public decimal FinalPreis { get => GetDecimal(Columns.FinalPreis); set => this[Columns.FinalPreis] = value; }

        public long Position { get => GetInt64(Columns.Position); set => this[Columns.Position] = value; }

        /// <summary>
        /// While this lies in the future, Accept refuses Modified, Remove and Active for uploaded
        /// rows, and GetAll leaves the row out unless Remove or Active is requested.
        /// </summary>
        public DateTime? SuppressUntil { get => (DateTime?)this[Columns.SuppressUntil]; set => this[Columns.SuppressUntil] = value; }

        public DateTime? LastProcess { get => (DateTime?)this[Columns.LastProcess]; set => this[Columns.LastProcess] = value; }


        /// <summary>
        /// Counts repeats of the same error message, raised at most once an hour by Error and
        /// CheckAndSetState and reset to 1 when the message changes.
        /// </summary>
        public long ErrorCount { get => GetInt64(Columns.ErrorCount); set => this[Columns.ErrorCount] = value; }


        /// <summary>
        /// Stored as JSON text in cErrorCodes, for example [12, 34]. The getter builds a new list
        /// on each read, so adding to the returned list changes nothing on the row; callers assign
        /// a whole list back. A null column reads as an empty list, and text that fails to parse is
        /// logged as a warning and also reads as empty.
        /// </summary>
        public List<long> ErrorCodes
        {
            get
            {
                List<long> result = new List<long>();
                try
                {
                    string cErrorCodes = (string)this[Columns.ErrorCodes];
                    if (cErrorCodes != null)
                    {
                        result = JsonConvert.DeserializeObject<List<long>>(cErrorCodes);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }

                return result;
            }
            // A null list is stored as the JSON text null, which the getter deserializes back to
            // null rather than to an empty list. That is why Error tests ErrorCodes != null before
            // looking at the count.
            set => this[Columns.ErrorCodes] = JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Only this property is marked to be skipped when a UArtikel is serialized with
        /// Newtonsoft.Json.
        /// </summary>
        [JsonIgnore]
        public string HashArtikel { get => (string)this[Columns.HashArtikel]; set => this[Columns.HashArtikel] = value; }

        /// <summary>
        /// The getter splits cFlags on ';', parses the pieces as Flag values and returns them as a
        /// new set, so "UploadEan;UploadReport" reads as {UploadEan, UploadReport}. Because each
        /// read yields a new set, a change only sticks when the set is assigned back, as AddFlag
        /// and ClearFlag do. The setter joins the names with ';' again.
        /// </summary>
        public HashSet<Flag> Flags { get => Option<string>.Create((string)this[Columns.Flags]).Map<string[]>(s => s.Split(new[] { ';', })).Unflatten().ParseEnum<string, Flag>().Flatten().ToHashSet(); set => this[Columns.Flags] = value.ToList().Implode(";"); }

        /// <summary>
        /// Time of the last counted error; the one-hour test in Error and CheckAndSetState measures
        /// from this value.
        /// </summary>
        public DateTime? LastError { get => (DateTime?)this[Columns.LastError]; set => this[Columns.LastError] = value; }

        public bool Emulated { get => GetBoolean(Columns.Emulated); set => this[Columns.Emulated] = value; }

        public string ScheduledReason { get => (string)this[Columns.ScheduledReason]; set => this[Columns.ScheduledReason] = value; }

        public string InactiveReason { get => (string)this[Columns.InactiveReason]; set => this[Columns.InactiveReason] = value; }

        public string PortalId { get => (string)this[Columns.PortalId]; set => this[Columns.PortalId] = value; }

        public Condition Condition { get => GetEnum<Condition>(Columns.Condition); set => SetEnum(Columns.Condition, value); }

        #region FORMAT-HELPER
        /// <summary>
        /// Binds each Columns value, by its integer, to the column name the queries of this class
        /// use; every member of Columns is registered once.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Playground, "bPlayground");
            RegisterColumn((int)Columns.WawiArtId, "kWawiArtId");
            RegisterColumn((int)Columns.SubWawiArtId, "kSubWawiArtId");
            RegisterColumn((int)Columns.ArtNr, "cArtNr");
            RegisterColumn((int)Columns.Ean, "cEan");
            RegisterColumn((int)Columns.ShopArtId, "cShopArtId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.Type, "cType");
            RegisterColumn((int)Columns.Action, "cAction");
            RegisterColumn((int)Columns.Status, "cStatus");
            RegisterColumn((int)Columns.Error, "cError");
            RegisterColumn((int)Columns.Message, "cMessage");
            RegisterColumn((int)Columns.LastCheck, "dLastCheck");
            RegisterColumn((int)Columns.LatestNextCheck, "dLatestNextCheck");
            RegisterColumn((int)Columns.Hash, "cHash");
            RegisterColumn((int)Columns.Bestand, "kBestand");
            RegisterColumn((int)Columns.FinalPreis, "fFinalPreis");
            RegisterColumn((int)Columns.Position, "kPosition");
            RegisterColumn((int)Columns.SuppressUntil, "dSuppressUntil");
            RegisterColumn((int)Columns.LastProcess, "dLastProcess");
            RegisterColumn((int)Columns.ErrorCount, "kErrorCount");
            RegisterColumn((int)Columns.ErrorCodes, "cErrorCodes");
            RegisterColumn((int)Columns.HashArtikel, "cHashArtikel");
            RegisterColumn((int)Columns.Flags, "cFlags");
            RegisterColumn((int)Columns.LastError, "dLastError");
            RegisterColumn((int)Columns.Emulated, "bEmulated");
            RegisterColumn((int)Columns.ScheduledReason, "cScheduledReason");
            RegisterColumn((int)Columns.InactiveReason, "cInactiveReason");
            RegisterColumn((int)Columns.PortalId, "cPortalId");
            RegisterColumn((int)Columns.Condition, "cCondition");
        }
        #endregion FORMAT-HELPER
        /// <summary>
        /// Builds a domain Artikel from the main row's WawiArtId, ShopArtId, Action, Status,
        /// Message and Bestand. GetAll, GetSpecific and ReSchedule work on this copy, so fields not
        /// set here, such as Ean or ArtikelNummer, stay at the values a new Artikel has.
        /// </summary>
        public Artikel ToArtikel()
        {
            Artikel artikel = new Artikel
            {
                WawiId = WawiArtId,
                // An article not listed yet carries its WawiId as a raw (unconfirmed) ShopId.
                ShopId = ShopArtId.HasContent() ? ShopArtId : Artikel.RawPrefix + WawiArtId,
                Action = Action,
                Status = Status,
                Message = Message,
                LagerbestandWawi = Bestand,
            };

            // An emulated row gets an empty placeholder Parent, so code that tests artikel.Parent
            // != null, such as the branch choice in CheckAction, treats the article as a child.
            if (Emulated)
            {
                artikel.Parent = new Artikel();
            }

            return artikel;
        }

        /// <summary>
        /// Unlike ToArtikel, this uses SubWawiArtId as the WawiId and copies ShopArtId as it is,
        /// with no RawPrefix fallback when it is empty.
        /// </summary>
        public Artikel ToSubArtikel()
        {
            Artikel subArtikel = new Artikel();
            subArtikel.WawiId = SubWawiArtId;
            subArtikel.ShopId = ShopArtId;
            subArtikel.Action = Action;
            subArtikel.Status = Status;
            subArtikel.Message = Message;
            subArtikel.LagerbestandWawi = Bestand;

            return subArtikel;
        }
        /// <summary>
        /// Generic form for any MappingObject type. FilterDeleted uses it to turn each stored
        /// sub-row back into a T it can compare with the current list; Bestand is not copied here.
        /// </summary>
        public T ToSubArtikel<T>() where T : MappingObject, new()
        {
            T subArtikel = new T
            {
                ShopId = ShopArtId,
                WawiId = SubWawiArtId,
                Action = Action,
                Status = Status,
                Message = Message
            };

            return subArtikel;
        }

        /// <summary>
        /// Prints Type(WawiArtId,SubWawiArtId) [Status]: Message, for example Artikel(123,-1)
        /// [Uploaded]: followed by the stored message.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}({1},{2}) [{3}]: {4}", Type, WawiArtId, SubWawiArtId, Status, Message
            );
        }

        /// <summary>
        /// The LIKE runs on the JSON text of cErrorCodes, so a code matches wherever its digits
        /// appear: looking for 110 finds [110] and also [1105]. There is no playground or type
        /// filter, so sub-rows can be returned as well.
        /// </summary>
        public static List<UArtikel> WithError(DatabaseConnector unicorn, UShop shop, ItemError error)
        {
            return unicorn.Select<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.ErrorCodes, "like", TextUtils.Fmt("%{0}%", error.Code))
                .Execute();
        }

        /// <summary>
        /// The message is matched as a substring with LIKE. With considerSuppressDate, only rows
        /// whose suppression is unset or already past are returned.
        /// </summary>
        public static List<UArtikel> WithError(DatabaseConnector unicorn, UShop shop, string errorMessage, bool considerSuppressDate = false)
        {
            var select = unicorn.Select<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Message, "like", TextUtils.Fmt("%{0}%", errorMessage));

            if (considerSuppressDate)
            {
                // The two fragments build AND (SuppressUntil IS NULL OR SuppressUntil <=
                // GETDATE()). The opening parenthesis in the first fragment and the closing one in
                // the second keep the OR from loosening the shop and message filters.
                select.WhereRaw("AND (", Columns.SuppressUntil, "IS NULL")
                          .WhereRaw("OR", Columns.SuppressUntil, "<= GETDATE())");
            }
                

            return select.Execute();
        }

        /// <summary>
        /// Runs through Update, so a missing main row is created and saved with the flag. LastCheck
        /// and LastProcess are stamped. A null suppressUntil leaves any existing SuppressUntil
        /// untouched rather than clearing it.
        /// </summary>
        public static void AddFlag(DatabaseConnector unicorn, UShop shop, Artikel artikel, Flag flag, DateTime? suppressUntil)
        {
            Update(unicorn, shop, artikel, uArtikel =>
            {
                uArtikel.Flags = uArtikel.Flags.Update(o => o.Add(flag));
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                uArtikel.LastProcess = DateTime.Now;
                if(suppressUntil != null)
                {
                    uArtikel.SuppressUntil = suppressUntil;
                }
            }, source: $"uArtikel.{nameof(AddFlag)}()");
        }

        /// <summary>
        /// Reads through GetOrCreate without saving. An article with no row therefore yields an
        /// unsaved, empty row and the answer false, and asking creates no row.
        /// </summary>
        public static bool HasFlag(DatabaseConnector unicorn, UShop shop, Artikel artikel, Flag flag)
        {
            var uArtikel = GetOrCreate(unicorn, shop, artikel);
            return uArtikel != null && uArtikel.Flags.Contains(flag);
        }

        /// <summary>
        /// Matches the flag's name as a substring of cFlags, so a row holding several flags is
        /// found by any of them.
        /// </summary>
        public static List<UArtikel> WithFlag(DatabaseConnector unicorn, UShop shop, Flag flag, bool considerSuppressDate = false)
        {
            var select = unicorn.Select<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Flags, "like", TextUtils.Fmt("%{0}%", flag));

            if (considerSuppressDate)
            {
                select.WhereRaw("AND (", Columns.SuppressUntil, "IS NULL")
                          .WhereRaw("OR", Columns.SuppressUntil, "<= GETDATE())");
            }

            return select.Execute();
        }

        /// <summary>
        /// Makes two separate saves: the new flag is added first, then the old one is removed. If
        /// from and to are the same flag, the second step removes what the first added, and the row
        /// ends without it.
        /// </summary>
        public static void ReplaceFlag(DatabaseConnector unicorn, UShop shop, Artikel artikel, Flag from, Flag to, DateTime? suppressUntil)
        {
            AddFlag(unicorn, shop, artikel, to, suppressUntil);
            ClearFlag(unicorn, shop, artikel, from);
        }

        /// <summary>
        /// Like AddFlag, it saves through Update and so creates the row when none exists; only
        /// Flags and LastCheck change.
        /// </summary>
        public static void ClearFlag(DatabaseConnector unicorn, UShop shop, Artikel artikel, Flag flag)
        {
            Update(unicorn, shop, artikel, uArtikel =>
            {
                uArtikel.Flags = uArtikel.Flags.Update(o => o.Remove(flag));
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
            }, source: $"uArtikel.{nameof(ClearFlag)}()");
        }

        /// <summary>
        /// Replaces the set with an empty one and stamps LastCheck; all other columns are saved as
        /// they were loaded.
        /// </summary>
        public static void ClearFlags(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            Update(unicorn, shop, artikel, uArtikel =>
            {
                uArtikel.Flags = new HashSet<Flag>();
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
            }, source: $"uArtikel.{nameof(ClearFlags)}()");
        }

        /// <summary>
        /// True when any main row of the shop and playground carries the same ArtikelNummer,
        /// including the article's own row.
        /// </summary>
        public static bool ArtNrExists(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            return GetFromArtNr(unicorn, shop, artikel) != null;
        }

        /// <summary>
        /// Looks for main rows with the same Ean and Condition and returns true only when one of
        /// them belongs to a different WawiArtId. For example, rows for WawiIds 5 and 7 sharing an
        /// EAN and condition make the check true for article 5, while a row for 5 alone gives
        /// false.
        /// </summary>
        public static bool EanExists(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var eans = GetFromEan(unicorn, shop, artikel);

            if (eans == null || eans.Count == 0)
            {
                return false;
            }

            foreach (var ean in eans)
            {
                if (ean.WawiArtId != artikel.WawiId && ean.Condition == artikel.Condition)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores the article's ArtikelNummer, Ean and PortalId on its main row, creating the row
        /// if needed; Load reads the first two back.
        /// </summary>
        public static void Save(DatabaseConnector unicorn, UShop shop, Artikel artikel, string source = null)
        {
            Update(unicorn, shop, artikel, uArtikel =>
            {
                uArtikel.ArtNr = artikel.ArtikelNummer;
                uArtikel.Ean = artikel.Ean;
                uArtikel.PortalId = artikel.PortalId;
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
            }, source: source ?? "unknown from Save()");
        }

        /// <summary>
        /// Copies ArtNr and Ean into the article only when both are stored. If either is empty,
        /// nothing is copied and false is returned. The row comes from GetOrCreate and is never
        /// saved here.
        /// </summary>
        public static bool Load(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            UArtikel uArtikel = GetOrCreate(unicorn, shop, artikel);
            if(uArtikel.ArtNr.HasContent() && uArtikel.Ean.HasContent())
            {
                artikel.ArtikelNummer = uArtikel.ArtNr;
                artikel.Ean = uArtikel.Ean;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only an existing main row in Progress counts. A missing row and a failing query, which
        /// is logged as a warning, both give false.
        /// </summary>
        public static bool IsArtikelInProgress(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            try
            {
                UArtikel uArtikel = GetFromWawiId(unicorn, shop, artikel);
                if (uArtikel != null)
                {
                    return uArtikel.Status == StatusValue.Progress;
                }
            }
            catch(Exception ex)
            {
                Log.Warning(ex);
            }
            return false;
        }

        /// <summary>
        /// Unlike InProgress, this touches only an existing main row and changes nothing but the
        /// status; a missing row stays missing.
        /// </summary>
        public static void SetArtikelInProgress(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            try
            {
                UArtikel uArtikel = GetFromWawiId(unicorn, shop, artikel);
                if (uArtikel != null)
                {
                    uArtikel.Status = StatusValue.Progress;
                    unicorn.Save(uArtikel);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }
        /// <summary>
        /// Moves a row back from Progress to Scheduled so GetAll can pick it up again; rows in any
        /// other status are left as they are.
        /// </summary>
        public static void RemoveArtikelInProgress(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            try
            {
                UArtikel uArtikel = GetFromWawiId(unicorn, shop, artikel);
                if (uArtikel != null)
                {
                    if(uArtikel.Status == StatusValue.Progress)
                    {
                        uArtikel.Status = StatusValue.Scheduled;
                        unicorn.Save(uArtikel);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// The two procedures run in separate try blocks, so a failure in the first is logged and
        /// the second still runs.
        /// </summary>
        public static void SetArtikelModForOtherType(DatabaseConnector unicorn, UShop shop)
        {
            try
            {
                Procedures.Unicorn.SetArtikelMod(unicorn, shop.Id);
            }
            catch(Exception ex)
            {
                Log.Warning(ex);
            }

            try
            {
                Procedures.Unicorn.SetArtikelModVariants(unicorn, shop.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }
        /// <summary>
        /// Runs SetModScheduled for the whole shop; a failure is logged as a warning and not
        /// rethrown.
        /// </summary>
        public static void SetArtikelMod(DatabaseConnector unicorn, UShop shop)
        {
            try
            {
                Procedures.Unicorn.SetModScheduled(unicorn, shop.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// Same procedure, limited to one WawiId; errors are logged, not rethrown.
        /// </summary>
        public static void SetArtikelMod(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            try
            {
                Procedures.Unicorn.SetModScheduled(unicorn, shop.Id, artikel.WawiId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// Reads every row of the VSonderpreisDatum view, turns each into a UArtikel and asks
        /// Accept whether a Modified is possible. Accept answers None for rows in Progress and for
        /// uploaded rows that are still suppressed, Add for rows not yet uploaded, and Modified
        /// otherwise. Any answer other than None reschedules the row with its suppression cleared.
        /// </summary>
        public static void CheckSonderPreisDatum(DatabaseConnector unicorn)
        {
            try
            {
                foreach (VSonderpreisDatum view in unicorn.Select<VSonderpreisDatum>().Execute())
                {
                    try
                    {
                        UArtikel uArtikel = view.ToUArtikel();
                        ActionValue action = Accept(uArtikel, ActionValue.Modified);
                        if (action != ActionValue.None)
                        {
                            uArtikel.Action = action;
                            uArtikel.Status = StatusValue.Scheduled;
                            uArtikel.ScheduledReason = $"{nameof(UArtikel)}.{nameof(CheckSonderPreisDatum)}";
                            uArtikel.SuppressUntil = null;

                            unicorn.Save(uArtikel);
                        }
                    }
                    catch
                    {
                        // A failing row is skipped and the loop goes on with the next one; the
                        // outer catch also swallows a failure of the view query itself.
                        continue;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes only when Accept answers Delete, which happens only for an uploaded row asked to
        /// Delete. For Inactive, Accept answers Inactive and nothing is saved; for a row not
        /// uploaded, it answers None. The scheduled row gets a fixed HashArtikel text, and any
        /// suppression is cleared.
        /// </summary>
        public static void CheckAndSetToDelete(DatabaseConnector unicorn, UShop shop, Artikel artikel, ActionValue action, string caller = "")
        {
            UArtikel uArtikel = GetOrCreate(unicorn, shop, artikel);
            var deleteAction = Accept(uArtikel, action);
            if (deleteAction != ActionValue.None)
            {
                if (deleteAction == ActionValue.Delete)
                {
                    uArtikel.Action = deleteAction;
                    uArtikel.Status = StatusValue.Scheduled;
                    // The reason reads "caller :UArtikel.CheckAndSetToDelete", or just
                    // "UArtikel.CheckAndSetToDelete" when caller is empty.
                    uArtikel.ScheduledReason = $"{ (caller.HasContent() ? caller + " :" : string.Empty ) }{nameof(UArtikel)}.{nameof(CheckAndSetToDelete)}";
                    uArtikel.SuppressUntil = null;
                    uArtikel.HashArtikel = $"modified for deleting article";
                    uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                    unicorn.Save(uArtikel);
                }
            }
        }

        /// <summary>
        /// Decides which action an article's main row needs and records it. Without a passed row,
        /// it loads or creates one and stamps LastCheck, or it hands variant children to UVariant.
        /// Accept then maps the requested action onto the row's state. A non-None result schedules
        /// the row, cascades to its variants and may mark it for deletion; a None result is still
        /// handled for Inactive, Delete and rows not yet Scheduled. Returns the action recorded, or
        /// None when nothing was scheduled.
        /// </summary>
        public static ActionValue CheckAction(DatabaseConnector unicorn, UShop shop, Artikel artikel, bool maxArtikelLimitReached, ActionValue action, bool useShopInsteafOfTrigger, bool supportsVariantEmulation, bool allowErrorRemoving = true, UArtikel uArtikel = null, string caller = "")
        {
            ActionValue actualAction = ActionValue.None;

            if (uArtikel == null)
            {
                // The plain path is taken unless all three conditions hold: the shop is used
                // instead of the trigger, the article has a Parent, and it is a Vako.
                if (!useShopInsteafOfTrigger || artikel.Parent == null || !artikel.IsVako)
                {
                    uArtikel = UArtikel.GetOrCreate(unicorn, shop, artikel);
                    // Update loads and saves its own instance, so the local uArtikel does not see
                    // the new LastCheck; it keeps the values read just before the stamp.
                    UArtikel.Update(unicorn, shop, artikel, uA =>
                    {
                        uA.LastCheck = artikel.LastCheck ?? DateTime.Now;
                    }, source: $"{nameof(uArtikel)}.{nameof(CheckAction)}(!useShopInsteadOfTrigger)");
                }
                else
                {
                    if (supportsVariantEmulation)
                    {
                        uArtikel = UArtikel.GetOrCreate(unicorn, shop, artikel);
                        UArtikel.Update(unicorn, shop, artikel, uA =>
                        {
                            uA.LastCheck = artikel.LastCheck ?? DateTime.Now;
                        }, source: $"{nameof(uArtikel)}.{nameof(CheckAction)}(useShopInsteadOfTrigger)");
                    }
                    else
                    {
                        // Without variant emulation, a variant child is checked as a VakoArtikel
                        // built from its Parent, with the WawiId replaced by the child's own.
                        // UVariant.CheckAction's answer is returned at once.
                        VakoArtikel vako = artikel.Parent != null ? new VakoArtikel(artikel.Parent) : new VakoArtikel();

                        vako.WawiId = artikel.WawiId;

                        return UVariant.CheckAction(unicorn, shop, vako, action);
                    }
                }

                //Kette eventuell abhängige variante
                try
                {
                    // Runs only when no row was passed in. Failures in this variant cascade are
                    // ignored, so they cannot stop the main decision below.
                    var subArtikel = UVariant.GetAll(unicorn, shop, artikel);
                    if (subArtikel != null && subArtikel.Count > 0)
                    {
                        foreach (VakoArtikel subArtikelAction in subArtikel)
                        {
                            UVariant.CheckAction(unicorn, shop, subArtikelAction, action);
                        }
                    }
                }
                catch { }
            }

            // An Add for a row whose status is already Uploaded and whose action is None only
            // records Add as the action. Nothing is scheduled, and the method returns None. The
            // test uses status and action, not IsUploaded, so a row with a real ShopArtId but
            // status Scheduled goes through Accept instead.
            if (action == ActionValue.Add && uArtikel.Action == ActionValue.None && uArtikel.Status == StatusValue.Uploaded)
            {
                uArtikel.Action = ActionValue.Add;
                unicorn.Save(uArtikel);
            }
            else
            {
                actualAction = UArtikel.Accept(uArtikel, action);
                if (actualAction != ActionValue.None)
                {
                    // An Add that would exceed the shop's upload limit is parked by
                    // SetSuppressedByUploadedLimit as an Add suppressed for an hour, and the
                    // caller is told None.
                    if(actualAction == ActionValue.Add && maxArtikelLimitReached)
                    {
                        UArtikel.SetSuppressedByUploadedLimit(unicorn, shop, artikel, $"{(caller.HasContent() ? caller + " :" : string.Empty)}UArtikel.CheckAktion");
                        return ActionValue.None;
                    }

                    // Scheduling clears SuppressUntil in every case. Message, ErrorCount and
                    // ErrorCodes are reset only when allowErrorRemoving is true, so a caller can
                    // reschedule and keep the error history.
                    UArtikel.Update(unicorn, shop, artikel, uA =>
                    {
                        uA.Action = actualAction;
                        uA.Status = StatusValue.Scheduled;
                        uA.ScheduledReason = $"{(caller.HasContent() ? caller + " :" : string.Empty)}UArtikel.CheckAktion: ActualAction was not <none> and not (<add> and maxArtikelLimitReached)";
                        if (allowErrorRemoving)
                        {
                            uA.Message = null;
                        }
                        uA.SuppressUntil = null;
                        if (allowErrorRemoving)
                        {
                            uA.ErrorCount = 0;
                        }
                        if (allowErrorRemoving)
                        {
                            uA.ErrorCodes = new List<long>();
                        }
                    }, source: $"{nameof(uArtikel)}.{nameof(CheckAction)}({nameof(actualAction)} != {nameof(ActionValue.None)})");

                    //Variations auch, so werden parents/vakos auch geschedult bei bedarf anhand der actions
                    var subArtikel = UVariant.GetAll(unicorn, shop, artikel);
                    // Each variant receives the actual action, not the requested one; for example,
                    // an Add on an uploaded row reaches the variants as Modified.
                    if (subArtikel != null)
                    {
                        foreach (VakoArtikel subArtikelAction in subArtikel)
                        {
                            UVariant.CheckAction(unicorn, shop, subArtikelAction, actualAction);
                        }
                    }


                    // For Inactive nothing more is written, because CheckAndSetToDelete only acts
                    // on Delete. For Delete, it rewrites the row just scheduled with its own
                    // reason and hash text.
                    if (actualAction == ActionValue.Inactive || actualAction == ActionValue.Delete)
                    {
                        UArtikel.CheckAndSetToDelete(unicorn, shop, artikel, actualAction, caller);
                    }
                }
                else
                {
                    // Accept answered None. For Inactive, that happens when the row is in Progress
                    // or not uploaded. The row then takes Inactive and its InactiveReason, with
                    // status Scheduled if uploaded or Uploaded if not, so a row never listed is
                    // recorded as finished instead of scheduled.
                    if (action == ActionValue.Inactive)
                    {
                        actualAction = ActionValue.Inactive;
                        UArtikel.Update(unicorn, shop, artikel, uA =>
                        {
                            uA.Action = actualAction;
                            uA.InactiveReason = artikel.InactiveReason;
                            uA.Status = uA.IsUploaded() ? StatusValue.Scheduled : StatusValue.Uploaded;
                            uA.LastProcess = DateTime.Now;
                            if (allowErrorRemoving)
                            {
                                uA.Message = null;
                            }
                            uA.SuppressUntil = null;
                            if (allowErrorRemoving)
                            {
                                uA.ErrorCount = 0;
                            }
                            if (allowErrorRemoving)
                            {
                                uA.ErrorCodes = new List<long>();
                            }
                        }, source: $"{nameof(uArtikel)}.{nameof(CheckAction)}({nameof(action)} == {nameof(ActionValue.Inactive)})");
                        UArtikel.CheckAndSetToDelete(unicorn, shop, artikel, actualAction, caller);
                        return actualAction;
                    }
                    else if (action == ActionValue.Delete)
                    {
                        // For Delete, a row that is not uploaded is removed together with its
                        // mapping instead of being scheduled. An uploaded row reaches this branch
                        // only while in Progress, and CheckAndSetToDelete also refuses Progress
                        // rows.
                        actualAction = ActionValue.Delete;

                        if (!uArtikel.IsUploaded())
                        {
                            UArtikel.Delete(unicorn, shop, artikel);
                        }

                        UArtikel.CheckAndSetToDelete(unicorn, shop, artikel, actualAction, caller);

                        return actualAction;
                    }
                    else if (uArtikel.Status != StatusValue.Scheduled)
                    {
                        UArtikel.Update(unicorn, shop, artikel, uA =>
                        {
                            uA.Action = action;
                            uA.Status = StatusValue.Scheduled;
                            uA.ScheduledReason = $"{(caller.HasContent() ? caller + " :" : string.Empty)}UArtikel.CheckAktion: ActualAction was <none>, originalAction was not <inactive> and not <del>";
                        }, source: $"{nameof(uArtikel)}.{nameof(CheckAction)}({nameof(actualAction)} was none, originalAction was not ianctive and not del)");
                    }
                }
            }
            return actualAction;
        }

        /// <summary>
        /// Maps a requested action onto what the row's state allows; None means nothing to do. For
        /// an uploaded row, Add becomes Modified; Modified, Remove and Active wait out a running
        /// suppression; and Remove and Active also give way to a pending Modified. Delete and
        /// Inactive pass as they are. For a row not uploaded, every non-destructive request, None
        /// included, becomes Add, while Delete and Inactive become None.
        /// </summary>
        private static ActionValue Accept(UArtikel uArtikel, ActionValue action)
        {
            if (uArtikel == null)
            {
                return ActionValue.None;
            }

            // Accept refuses any action for a row in Progress, so CheckSonderPreisDatum and
            // CheckAndSetToDelete leave such rows unchanged.
            if (uArtikel.Status == StatusValue.Progress)
            {
                return ActionValue.None;
            }

            if (UArtikel.IsUploaded(uArtikel))
            {
                switch (action)
                {
                    case ActionValue.Add:
                        {
                            return ActionValue.Modified;
                        }
                    case ActionValue.Modified:
                        {
                            // A SuppressUntil in the future blocks the update, for example after
                            // Success suppressed a fresh Add for SuppressMinutes.
                            if (uArtikel.SuppressUntil != null && uArtikel.SuppressUntil > DateTime.Now)
                            {
                                return ActionValue.None;
                            }
                            return action;
                        }
                    case ActionValue.Remove:
                    case ActionValue.Active:
                        {
                            // A row whose current action is Modified keeps it, and a Remove or
                            // Active request is dropped in its favour.
                            if (uArtikel.Action == ActionValue.Modified)
                            {
                                return ActionValue.None;
                            }
                            if (uArtikel.SuppressUntil != null && uArtikel.SuppressUntil > DateTime.Now)
                            {
                                return ActionValue.None;
                            }
                            return action;
                        }
                    case ActionValue.Delete:
                    case ActionValue.Inactive:
                        {
                            return action;
                        }
                    // None and any other value land here, so an uploaded row asked for None gets
                    // no action.
                    default:
                        {
                            return ActionValue.None;
                        }
                }
            }

            // Reached only for rows that are not uploaded.
            switch (action)
            {
                case ActionValue.None:
                case ActionValue.Add:
                case ActionValue.Modified:
                case ActionValue.Remove:
                case ActionValue.Active:
                    {
                        return ActionValue.Add;
                    }
                default:
                    {
                        return ActionValue.None;
                    }
            }
        }

        public static bool IsUploaded(UArtikel uArtikel)
        {
            return uArtikel.IsUploaded();
        }

        /// <summary>
        /// With a ShopArtId, the row counts as uploaded unless the id contains one of the three
        /// markers RawPrefix, ArticlePrefix or EmulatedVakoChilds anywhere, not only at the start.
        /// Without a ShopArtId, it counts as uploaded only when its status is Uploaded and its
        /// action is Add or None. A row with status Uploaded, action Delete and no id is therefore
        /// not uploaded.
        /// </summary>
        public bool IsUploaded()
        {
            if (ShopArtId.HasContent())
            {
                return
                      !ShopArtId.Contains(Draderel.Interface.Artikel.RawPrefix)
                      && !ShopArtId.Contains(Draderel.Interface.Artikel.ArticlePrefix)
                      && !ShopArtId.Contains(Draderel.Interface.Artikel.EmulatedVakoChilds);
            }
            else
            {
                if (Action == ActionValue.Add || Action == ActionValue.None)
                {
                    if (Status == StatusValue.Uploaded)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the article scheduled as Add but suppressed for one hour. GetAll skips suppressed
        /// rows when Add is requested, so it picks the article up again after that hour. ErrorCount
        /// is set to 1, with a single fixed error code and the limit message.
        /// </summary>
        public static void SetSuppressedByUploadedLimit(DatabaseConnector unicorn, UShop shop, Artikel artikel, string caller)
        {
            Log.Info("Uploaded article limit rechead for {0}({1}) on {2}, suppress for 1 hour.", artikel.Name, artikel.ArtikelNummer, shop.Marketplace);

            UArtikel.Update(unicorn, shop, artikel, uA =>
            {
                uA.Action = ActionValue.Add;
                uA.Status = StatusValue.Scheduled;
                uA.ScheduledReason = $"{(caller.HasContent() ? caller + " :" : string.Empty)}UArtikel.SetSuppressedByUploadLimit";
                uA.Message = ItemError.Artikel.Allgemeines.ArticleLimitReached.ToString();
                uA.SuppressUntil = DateTime.Now.AddHours(1d);
                uA.ErrorCount = 1;
                uA.ErrorCodes = new List<long>() { 11031L };
                uA.LastCheck = artikel.LastCheck ?? DateTime.Now;
            }, source: "uArtikel.SetSuppressByUploadLimit()");
        }

        /// <summary>
        /// Runs the rescheduling procedure with no arguments; it is not limited to a shop.
        /// </summary>
        public static void ReSchedule(DatabaseConnector unicorn)
        {
            ExceptionUtils.DoCatched(() =>
            {
                unicorn.Execute("draderel_spReScheduleArtikel");
            });
        }

        /// <summary>
        /// Same pattern for a second procedure, also called without any shop argument.
        /// </summary>
        public static void ReScheduleOld(DatabaseConnector unicorn)
        {
            ExceptionUtils.DoCatched(() =>
            {
                unicorn.Execute("draderel_spReScheduleOldArtikel");
            });
        }

        /// <summary>
        /// Marks the article's main row as Progress before work starts, so Accept refuses new
        /// actions, Filter skips the row and IsArtikelInProgress reports true. An action of None
        /// becomes Add, the error type is cleared and ScheduledReason is emptied. The private Save
        /// first copies ShopId, Lagerbestand, FinalPreis, Position and SonderpreisDatum from the
        /// article.
        /// </summary>
        public static void InProgress(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            UArtikel.Save(unicorn, shop, artikel, uArtikel =>
            {
                uArtikel.Action = uArtikel.Action == ActionValue.None ? ActionValue.Add : uArtikel.Action;
                uArtikel.Status = StatusValue.Progress;
                uArtikel.ErrorType = ErrorValue.None;
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                uArtikel.ScheduledReason = string.Empty;
                uArtikel.Condition = artikel.Condition;
            }, $"{nameof(UArtikel)}.{nameof(InProgress)}()");
        }

        /// <summary>
        /// Sub-object form. The row is found by WawiArtId, the sub-object's WawiId and its type
        /// name, and ShopArtId and Position come from the sub-object.
        /// </summary>
        public static void InProgress(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject)
        {
            UArtikel.Save(unicorn, shop, artikel, subObject, uArtikel =>
            {
                uArtikel.Action = uArtikel.Action == ActionValue.None ? ActionValue.Add : uArtikel.Action;
                uArtikel.Status = StatusValue.Progress;
                uArtikel.ErrorType = ErrorValue.None;
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                uArtikel.ScheduledReason = string.Empty;
                uArtikel.Condition = artikel.Condition;
            }, $"{nameof(UArtikel)}.{nameof(InProgress)}(subobject)");
        }

        /// <summary>
        /// Records a successful upload or removal. RawPrefix is first stripped from artikel.ShopId,
        /// which changes the caller's object; a null ShopId throws here. Error fields are cleared,
        /// and Delete or Inactive drops the listing ids, mapping and sub-rows. A fresh Add is
        /// suppressed for SuppressMinutes, and the status becomes Uploaded when the id is real.
        /// Both report flags are cleared at the end.
        /// </summary>
        public static void Success(DatabaseConnector unicorn, UShop shop, Artikel artikel, string hashArtikel, ActionValue action = ActionValue.None, bool suppress = true, string source = null)
        {
            artikel.ShopId = artikel.ShopId.Replace(Draderel.Interface.Artikel.RawPrefix, string.Empty);

            UArtikel.Save(unicorn, shop, artikel, uArtikel =>
            {
                uArtikel.ErrorType = ErrorValue.None;
                uArtikel.Message = null;
                uArtikel.SuppressUntil = null;
                uArtikel.ErrorCount = 0;
                uArtikel.ErrorCodes = new List<long>();
                // An empty hashArtikel keeps the hash already stored.
                uArtikel.HashArtikel = hashArtikel.HasContent() ? hashArtikel : uArtikel.HashArtikel;
                uArtikel.Emulated = artikel.Emulated;
                uArtikel.Ean = artikel.Ean;
                uArtikel.PortalId = artikel.PortalId;
                uArtikel.Condition = artikel.Condition;
                // Both the row's stored action and the action argument count here. Update keeps
                // the cleared ShopArtId only when the row's final action is Delete or Inactive;
                // otherwise it puts the old id back.
                if (uArtikel.Action == ActionValue.Delete || uArtikel.Action == ActionValue.Inactive || action == ActionValue.Delete || action == ActionValue.Inactive)
                {
                    uArtikel.ArtNr = null;
                    uArtikel.ShopArtId = null;

                    UMapping.DeleteMapping(unicorn, shop, artikel);
                    UArtikel.DeleteSubojects(unicorn, shop, artikel);
                }
                // A non-None argument overrides the stored action; None keeps it.
                if(action != ActionValue.None)
                {
                    uArtikel.Action = action;
                }

                // The article's InactiveReason is kept for destructive actions and for status
                // Failed, Deleted or None. It is emptied for every other state.
                if (uArtikel.Action == ActionValue.Delete || uArtikel.Action == ActionValue.Inactive || action == ActionValue.Delete || action == ActionValue.Inactive || uArtikel.Status == StatusValue.Failed || uArtikel.Status == StatusValue.Deleted || uArtikel.Status == StatusValue.None)
                {
                    uArtikel.InactiveReason = artikel.InactiveReason;
                }
                else
                {
                    uArtikel.InactiveReason = string.Empty;
                }

                // Example: with SuppressMinutes set to 30, a row just added refuses Modified,
                // Remove and Active in Accept for the next 30 minutes. Passing suppress as false
                // skips this.
                if(uArtikel.Action == ActionValue.Add || action == ActionValue.Add)
                {
                    if (suppress)
                    {
                        uArtikel.SuppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
                    }
                }

                // For Add, Modified and Remove, the status becomes Uploaded only when the shop id
                // is real, without any placeholder marker, or when source contains
                // CheckScheduledArtikel().Emulated. Otherwise the status keeps the value the row
                // had. Every other action sets Uploaded directly.
                if (uArtikel.Action == ActionValue.Add || uArtikel.Action == ActionValue.Modified || uArtikel.Action == ActionValue.Remove || uArtikel.Action == ActionValue.Remove)
                {
                    if (!artikel.ShopId.Contains(Draderel.Interface.Artikel.RawPrefix) 
                        && !artikel.ShopId.Contains(Draderel.Interface.Artikel.ArticlePrefix) 
                        && !artikel.ShopId.Contains(Draderel.Interface.Artikel.EmulatedVakoChilds))
                    {
                        uArtikel.Status = StatusValue.Uploaded;
                    }
                    else if (source != null && source.Contains("CheckScheduledArtikel().Emulated"))
                    {
                        uArtikel.Status = StatusValue.Uploaded;
                    }
                }
                else
                {
                    uArtikel.Status = StatusValue.Uploaded;
                }

                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                uArtikel.LastProcess = DateTime.Now;
                uArtikel.ScheduledReason = string.Empty;
            }, source: $"uArtikel.{nameof(Success)}({(source ?? "unknown soure by uArtikel.Success()")})");

            // Each HasFlag and ClearFlag call reloads and saves the row itself. They therefore run
            // after the main save instead of inside its lambda, where the outer save would
            // overwrite them.
            if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport))
            {
                UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport);
            }

            if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded))
            {
                UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded);
            }
        }

        /// <summary>
        /// Sub-object form of Success. It always clears ArtNr, takes no action argument, deletes no
        /// mapping or sub-rows, and sets Uploaded only for a real id, with no exception for an
        /// emulated source.
        /// </summary>
        public static void Success(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, string hashArtikel, bool suppress = true)
        {
            artikel.ShopId = artikel.ShopId.Replace(Draderel.Interface.Artikel.RawPrefix, string.Empty);

            UArtikel.Save(unicorn, shop, artikel, subObject, uArtikel =>
            {
                uArtikel.ErrorType = ErrorValue.None;
                uArtikel.Message = null;
                uArtikel.SuppressUntil = null;
                uArtikel.ErrorCount = 0;
                uArtikel.ErrorCodes = new List<long>();
                uArtikel.ArtNr = null;
                uArtikel.HashArtikel = hashArtikel.HasContent() ? hashArtikel : uArtikel.HashArtikel;
                uArtikel.Emulated = artikel.Emulated;
                uArtikel.Ean = artikel.Ean;
                uArtikel.PortalId = artikel.PortalId;
                uArtikel.Condition = artikel.Condition;
                if (uArtikel.Action == ActionValue.Delete || uArtikel.Action == ActionValue.Inactive)
                {
                    uArtikel.ArtNr = null;
                    uArtikel.ShopArtId = null;
                }

                if (uArtikel.Action == ActionValue.Delete || uArtikel.Action == ActionValue.Inactive || uArtikel.Status == StatusValue.Failed || uArtikel.Status == StatusValue.Deleted || uArtikel.Status == StatusValue.None)
                {
                    uArtikel.InactiveReason = artikel.InactiveReason;
                }
                else
                {
                    uArtikel.InactiveReason = string.Empty;
                }

                if (uArtikel.Action == ActionValue.Add)
                {
                    if (suppress)
                    {
                        uArtikel.SuppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
                    }
                }
                if (uArtikel.Action == ActionValue.Add || uArtikel.Action == ActionValue.Modified || uArtikel.Action == ActionValue.Remove || uArtikel.Action == ActionValue.Remove)
                {
                    if (!artikel.ShopId.Contains(Draderel.Interface.Artikel.RawPrefix) && !artikel.ShopId.Contains(Draderel.Interface.Artikel.ArticlePrefix) && !artikel.ShopId.Contains(Draderel.Interface.Artikel.EmulatedVakoChilds))
                    {
                        uArtikel.Status = StatusValue.Uploaded;
                    }
                }
                else
                {
                    uArtikel.Status = StatusValue.Uploaded;
                }
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                uArtikel.LastProcess = DateTime.Now;
                uArtikel.ScheduledReason = string.Empty;
            }, $"uArtikel.{nameof(Success)}(subobject)");

            if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport))
            {
                UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport);
            }

            if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded))
            {
                UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded);
            }
        }

        /// <summary>
        /// One Delete-type error turns the whole batch into ErrorValue.Delete; otherwise Activate
        /// is used, so this overload never produces Inform. The message and the codes are built
        /// from the list.
        /// </summary>
        public static void Error(DatabaseConnector unicorn, UShop shop, Artikel artikel, List<ItemError> errors)
        {
            ErrorValue errorType = errors.Exists(error => error.Type == ErrorValue.Delete) ? ErrorValue.Delete : ErrorValue.Activate;
            Error(unicorn, shop, artikel, errorType, errors.AsString(), errors.Map<ItemError, long>(error => error.Code));
        }

        /// <summary>
        /// Records a failed attempt on the main row. Activate errors are suppressed for
        /// SuppressMinutes, a single unknown code -1 may be resolved from the message, and the
        /// codes are stripped from the message text. Status, action and counters are then set from
        /// the error type and from whether the message repeats. Report flags are set or cleared
        /// after the save, and CheckAndSetToDelete may follow.
        /// </summary>
        public static void Error(DatabaseConnector unicorn, UShop shop, Artikel artikel, ErrorValue error, string message, List<long> errorCodes, bool setAdd = false)
        {
            DateTime? suppressUntil = null;
            if (error == ErrorValue.Activate)
            {
                suppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
            }

            if (errorCodes != null)
            {
                // A lone code -1 asks ItemError to recognise the message. If it does, the message
                // and the code are replaced in the caller's list, and suppression is set even for
                // Delete or Inform errors.
                if (errorCodes.Count == 1 && errorCodes[0] == -1)
                {
                    ItemError itemError = ItemError.TryGetUnknownError(message);
                    if(itemError != null)
                    {
                        message = itemError.Message;
                        errorCodes.Clear();
                        errorCodes.Add(itemError.Code);
                        suppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
                    }
                }
            }

            // Each code is removed from the message, followed by one leading ':' and the
            // surrounding spaces. Example: "12345: Title missing" with code 12345 becomes ": Title
            // missing", then " Title missing", then "Title missing". The repeat counting below
            // compares this cleaned text with the stored Message.
            bool noRetry = false;
            if (errorCodes != null)
            {
                foreach(long errorCode in errorCodes)
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        message = message.Replace(errorCode.ToString(), string.Empty);
                    });
                    ExceptionUtils.DoCatched(() =>
                    {
                        if (message.Length > 0 && message[0] == ':')
                        {
                            message = message.Substring(1);
                        }
                    });
                    ExceptionUtils.DoCatched(() =>
                    {
                        message = message.Trim();
                    });

                    // The ArticleNotActiveForThisShop code marks the error as final, and the
                    // status below becomes Failed instead of Scheduled.
                    try
                    {
                        if(errorCode == ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.Code)
                        {
                            noRetry = true;
                        }
                    }
                    catch { }
                }
            }

            // These flags are set inside the save lambda and acted on afterwards, because HasFlag,
            // AddFlag and ClearFlag load and save the row themselves, and the outer save would
            // overwrite their changes. action is captured for the CheckAndSetToDelete call at the
            // end.
            bool addReportFlag = false;
            bool clearReportFlag = false;
            ActionValue action = ActionValue.None;
            UArtikel.Save(unicorn, shop, artikel, uArtikel =>
            {
                // Example: the same message as stored with ErrorCount 9 gives None, which stops
                // retrying. Otherwise a stored action is kept, with Remove or Active widened to
                // Modified, while a stored None or setAdd gives Add. ErrorCount here is the value
                // before this call's increment.
                action = ((message.Equals(uArtikel.Message ?? string.Empty) && uArtikel.ErrorCount > ErrorRetryTresholdRemoveSchedule) ? ActionValue.None : (uArtikel.Action != ActionValue.None && !setAdd ? (uArtikel.Action == ActionValue.Remove || uArtikel.Action == ActionValue.Active ? ActionValue.Modified : uArtikel.Action) : ActionValue.Add));
                uArtikel.Action = action;
                // Delete errors give Deleted. Otherwise, Inform errors and noRetry give Failed,
                // and everything else gives Scheduled.
                uArtikel.Status = (error == ErrorValue.Delete ? StatusValue.Deleted : (error == ErrorValue.Inform ? StatusValue.Failed : (noRetry ? StatusValue.Failed : StatusValue.Scheduled)));
                // Only scheduled outcomes carry a reason; Delete and Inform leave it empty.
                uArtikel.ScheduledReason = (error == ErrorValue.Delete ? string.Empty : error == ErrorValue.Inform ? string.Empty : $"{nameof(UArtikel)}.{nameof(Error)}, {nameof(ErrorType)} = {error}");
                uArtikel.ErrorType = error;
                uArtikel.SuppressUntil = suppressUntil;
                uArtikel.ErrorCodes = errorCodes;
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                uArtikel.LastProcess = DateTime.Now;
                uArtikel.Emulated = artikel.Emulated;
                uArtikel.Condition = artikel.Condition;
                // In the Scheduled branch, a repeated message counts at most once an hour.
                // Example: with LastError at 10:00, a repeat at 10:30 changes nothing, and one at
                // 11:05 raises ErrorCount from 1 to 2; from a count of 4, SuppressUntil moves a
                // day ahead. With LastError null, the test compares now with now plus one hour and
                // fails, so the count stays.
                if (uArtikel.Status == StatusValue.Scheduled)
                {
                    if (message.Equals(uArtikel.Message ?? string.Empty))
                    {
                        uArtikel.Message = message;

                        if (DateTime.Now >= (uArtikel.LastError ?? DateTime.Now).AddHours(1))
                        {
                            uArtikel.LastError = DateTime.Now;
                            uArtikel.ErrorCount += 1;
                            if (uArtikel.ErrorCount > UArtikel.ErrorRetryTresholdDay)
                            {
                                uArtikel.SuppressUntil = DateTime.Now.AddDays(1);
                            }

                            // The application settings are read from the database only here, once
                            // per counted repeat.
                            ApplicationSettings settings = SettingsConnector.LoadSettings(unicorn);
                            // The report flag is wanted when there are codes or a message, mail
                            // warnings are on, and ErrorCount reaches either the configured
                            // threshold or 8.
                            if((uArtikel.ErrorCodes != null && uArtikel.ErrorCodes.Count > 0|| uArtikel.Message.HasContent()) && settings.MailWarningActive && (uArtikel.ErrorCount >= settings.MailWarningTreshold || uArtikel.ErrorCount >= ErrorRetryTresholdRemoveSchedule))
                            {
                                addReportFlag = true;
                            }
                        }
                    }
                    else
                    {
                        uArtikel.Message = message;
                        uArtikel.LastError = DateTime.Now;
                        uArtikel.ErrorCount = 1;
                        clearReportFlag = true;
                    }
                }
                else
                {
                    if (message.Equals(uArtikel.Message ?? string.Empty) && DateTime.Now >= (uArtikel.LastError ?? DateTime.Now).AddHours(1))
                    {
                        uArtikel.ErrorCount += 1;
                    }
                    else
                    {
                        uArtikel.ErrorCount = 1;
                    }

                    uArtikel.Message = message;
                    uArtikel.LastError = DateTime.Now;
                    if((uArtikel.ErrorCodes != null && uArtikel.ErrorCodes.Count > 0) || uArtikel.Message.HasContent())
                    {
                        if(SettingsConnector.LoadSettings(unicorn).MailWarningActive)
                        {
                            addReportFlag = true;
                        }
                    }
                }

                // Same InactiveReason rule as in Success, using both the stored action and the
                // newly computed one.
                if (uArtikel.Action == ActionValue.Delete || uArtikel.Action == ActionValue.Inactive  || action == ActionValue.Delete || action == ActionValue.Inactive || uArtikel.Status == StatusValue.Failed || uArtikel.Status == StatusValue.Deleted || uArtikel.Status == StatusValue.None)
                {
                    uArtikel.InactiveReason = artikel.InactiveReason;
                }
                else
                {
                    uArtikel.InactiveReason = string.Empty;
                }
            }, $"uArtikel.{nameof(Error)}()");

            // The flag is added only when neither UploadReport nor ReportUploaded is present, so a
            // report that was already produced is not requested twice.
            if (addReportFlag && !UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport) && !UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded))
            {
                UArtikel.AddFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport, null);
            }

            if(clearReportFlag)
            {
                if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport))
                {
                    UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport);
                }

                if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded))
                {
                    UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded);
                }
            }

            // For every real error, the computed action goes to CheckAndSetToDelete, which writes
            // only when that action is Delete on an uploaded row.
            if (error != ErrorValue.None)
            {
                UArtikel.CheckAndSetToDelete(unicorn, shop, artikel, action, $"{nameof(UArtikel)}.{nameof(Error)}");
            }
        }

        /// <summary>
        /// Re-derives an article's status from the error codes already stored on its main row. Each
        /// known positive code sets state, message and type until one yields Scheduled, after which
        /// later codes change nothing; with no usable code, the state stays Deleted. Example: an
        /// Inform code and then an Activate code give Failed, then Scheduled. A scheduled result
        /// runs the counting and flag rules of Error; other results write only status, suppression
        /// and LastCheck. Exceptions, such as a code too large for Convert.ToInt32, are logged.
        /// </summary>
        public static void CheckAndSetState(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            try
            {
                UArtikel uArtikel = UArtikel.GetOrCreate(unicorn, shop, artikel);
                uArtikel.Condition = artikel.Condition;
                StatusValue newState = StatusValue.Deleted;
                string message = string.Empty;
                ErrorValue typ = ErrorValue.Activate;
                foreach (long eaiErrorCode in uArtikel.ErrorCodes)
                {
                    ItemError itemError = ItemError.GetFromId(Convert.ToInt32(eaiErrorCode));
                    if (itemError != null && itemError.Code > 0)
                    {
                        if (newState != StatusValue.Scheduled)
                        {
                            newState = itemError.Type == ErrorValue.Delete ? StatusValue.Deleted : (itemError.Type == ErrorValue.Inform ? StatusValue.Failed : StatusValue.Scheduled);
                            message = itemError.Message;
                            typ = itemError.Type;
                        }
                    }
                }
                if (newState == StatusValue.Scheduled)
                {
                    bool addReportFlag = false;
                    bool clearReportFlag = false;
                    UArtikel.Save(unicorn, shop, artikel, uArtikelNew =>
                    {
                        // Unlike Error, a stored None becomes Modified here rather than Add, and
                        // there is no setAdd; Remove and Active also become Modified.
                        uArtikelNew.Action = message.Equals(uArtikelNew.Message ?? string.Empty) && uArtikelNew.ErrorCount > ErrorRetryTresholdRemoveSchedule ? ActionValue.None : (uArtikelNew.Action != ActionValue.None && uArtikelNew.Action != ActionValue.Remove && uArtikelNew.Action != ActionValue.Active ? uArtikelNew.Action : ActionValue.Modified);
                        uArtikelNew.Status = newState;
                        uArtikelNew.ScheduledReason = $"{nameof(UArtikel)}.{nameof(CheckAndSetState)}, {nameof(ErrorType)} = {typ}";
                        uArtikelNew.ErrorType = typ;
                        // Suppressed for SuppressMinutes whatever the error type; the day-long
                        // suppression below may replace this value.
                        uArtikelNew.SuppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
                        uArtikelNew.LastCheck = artikel.LastCheck ?? DateTime.Now;
                        uArtikelNew.LastProcess = DateTime.Now;
                        uArtikelNew.Condition = artikel.Condition;
                        // Same hourly counting, one-day suppression and report-flag rules as in
                        // the main-row Error.
                        if (uArtikelNew.Status == StatusValue.Scheduled)
                        {
                            if (message.Equals(uArtikelNew.Message ?? string.Empty))
                            {
                                uArtikelNew.Message = message;
                                if (DateTime.Now >= (uArtikelNew.LastError ?? DateTime.Now).AddHours(1))
                                {
                                    uArtikelNew.LastError = DateTime.Now;
                                    uArtikelNew.ErrorCount += 1;
                                    if (uArtikelNew.ErrorCount > UArtikel.ErrorRetryTresholdDay)
                                    {
                                        uArtikelNew.SuppressUntil = DateTime.Now.AddDays(1);
                                    }
                                    if (uArtikelNew.ErrorCodes != null && uArtikelNew.ErrorCodes.Count > 0 || uArtikelNew.Message.HasContent())
                                    {
                                        ApplicationSettings settings = SettingsConnector.LoadSettings(unicorn);
                                        if (settings.MailWarningActive && (uArtikelNew.ErrorCount >= settings.MailWarningTreshold || uArtikelNew.ErrorCount >= UArtikel.ErrorRetryTresholdRemoveSchedule))
                                        {
                                            addReportFlag = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                uArtikelNew.Message = message;
                                uArtikelNew.LastError = DateTime.Now;
                                uArtikelNew.ErrorCount = 1;
                                clearReportFlag = true;
                            }
                        }
                        else
                        {
                            if (message.Equals(uArtikelNew.Message ?? string.Empty) && DateTime.Now >= (uArtikelNew.LastError ?? DateTime.Now).AddHours(1))
                            {
                                uArtikelNew.ErrorCount += 1;
                            }
                            else
                            {
                                uArtikelNew.ErrorCount = 1;
                            }
                            uArtikelNew.Message = message;
                            uArtikelNew.LastError = DateTime.Now;
                            if ((uArtikelNew.ErrorCodes != null && uArtikelNew.ErrorCodes.Count > 0) || uArtikelNew.Message.HasContent())
                            {
                                if (SettingsConnector.LoadSettings(unicorn).MailWarningActive)
                                {
                                    addReportFlag = true;
                                }
                            }
                        }
                    }, $"uArtikel.{nameof(CheckAndSetState)}(scheduled)");

                    if (addReportFlag && !UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport) && !UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded))
                    {
                        UArtikel.AddFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport, null);
                    }

                    if (clearReportFlag)
                    {
                        if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport))
                        {
                            UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport);
                        }

                        if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded))
                        {
                            UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded);
                        }
                    }
                }
                else
                {
                    // Deleted or Failed results keep action, message and counters, and change only
                    // status, suppression and LastCheck.
                    UArtikel.Save(unicorn, shop, artikel, uArtikelNew =>
                    {
                        uArtikelNew.Status = newState;
                        uArtikelNew.SuppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
                        uArtikelNew.LastCheck = artikel.LastCheck ?? DateTime.Now;
                    }, $"uArtikel.{nameof(CheckAndSetState)}(not scheduled)");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// Sub-object form of the list overload; setAdd is passed through.
        /// </summary>
        public static void Error(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, List<ItemError> errors, bool setAdd = false)
        {
            var errorType = errors.Exists(error => error.Type == ErrorValue.Delete) ? ErrorValue.Delete : ErrorValue.Activate;
            Error(unicorn, shop, artikel, subObject, errorType, errors.AsString(), errors.Map<ItemError, long>(error => error.Code), setAdd: setAdd);
        }

        /// <summary>
        /// Same flow as the main-row Error, applied to the sub-object's row. No CheckAndSetToDelete
        /// follows, and the InactiveReason rule looks only at the stored action.
        /// </summary>
        public static void Error(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, ErrorValue error, string message, List<long> errorCodes, bool setAdd = false)
        {
            DateTime? suppressUntil = null;
            if(error == ErrorValue.Activate)
            {
                suppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
            }

            if(errorCodes != null)
            {
                if(errorCodes.Count == 1 && errorCodes[0] == -1)
                {
                    ItemError itemError = ItemError.TryGetUnknownError(message);
                    if (itemError != null)
                    {
                        message = itemError.Message;
                        errorCodes.Clear();
                        errorCodes.Add(itemError.Code);
                        suppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
                    }
                }
            }

            bool noRetry = false;
            if(errorCodes != null)
            {
                foreach(long errorCode in errorCodes)
                {
                    ExceptionUtils.DoCatched(() =>
                    {
                        message = message.Replace(errorCode.ToString(), string.Empty);
                    });
                    ExceptionUtils.DoCatched(() =>
                    {
                        if (message.Length > 0 && message[0] == ':')
                        {
                            message = message.Substring(1);
                        }
                    });
                    ExceptionUtils.DoCatched(() =>
                    {
                        message = message.Trim();
                    });

                    try
                    {
                        if (errorCode == ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.Code)
                        {
                            noRetry = true;
                        }
                    }
                    catch { }
                }
            }

            bool addReportFlag = false;
            bool clearReportFlag = false;
            UArtikel.Save(unicorn, shop, artikel, subObject, uArtikel =>
            {
                // Same action rule as the main-row Error, written straight to the row without
                // being kept for later.
                uArtikel.Action = (message.Equals(uArtikel.Message ?? string.Empty) && uArtikel.ErrorCount > ErrorRetryTresholdRemoveSchedule) ? ActionValue.None : (uArtikel.Action != ActionValue.None && !setAdd ? (uArtikel.Action == ActionValue.Remove || uArtikel.Action == ActionValue.Active ? ActionValue.Modified : uArtikel.Action) : ActionValue.Add);
                uArtikel.Status = (error == ErrorValue.Delete ? StatusValue.Deleted : (error == ErrorValue.Inform ? StatusValue.Failed : (noRetry ? StatusValue.Failed : StatusValue.Scheduled)));
                uArtikel.ScheduledReason = (error == ErrorValue.Delete ? string.Empty : error == ErrorValue.Inform ? string.Empty : $"{nameof(UArtikel)}.{nameof(Error)}, {nameof(ErrorType)} = {error}");
                uArtikel.ErrorType = error;
                uArtikel.SuppressUntil = suppressUntil;
                uArtikel.ErrorCodes = errorCodes;
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                uArtikel.LastProcess = DateTime.Now;
                uArtikel.Emulated = artikel.Emulated;
                uArtikel.Condition = artikel.Condition;
                if (uArtikel.Status == StatusValue.Scheduled)
                {
                    if (message.Equals(uArtikel.Message ?? string.Empty))
                    {
                        uArtikel.Message = message;

                        if (DateTime.Now >= (uArtikel.LastError ?? DateTime.Now).AddHours(1))
                        {
                            uArtikel.LastError = DateTime.Now;
                            uArtikel.ErrorCount += 1;
                            if(uArtikel.ErrorCount > UArtikel.ErrorRetryTresholdDay)
                            {
                                uArtikel.SuppressUntil = DateTime.Now.AddDays(1);
                            }

                            if (uArtikel.ErrorCodes != null && uArtikel.ErrorCodes.Count > 0 || uArtikel.Message.HasContent())
                            {
                                ApplicationSettings settings = SettingsConnector.LoadSettings(unicorn);
                                if (settings.MailWarningActive && (uArtikel.ErrorCount >= settings.MailWarningTreshold || uArtikel.ErrorCount >= ErrorRetryTresholdRemoveSchedule))
                                {
                                    addReportFlag = true;
                                }
                            }
                        }

                    }
                    else
                    {
                        uArtikel.Message = message;
                        uArtikel.LastError = DateTime.Now;
                        uArtikel.ErrorCount = 1;
                        clearReportFlag = true;
                    }
                }
                else
                {
                    if (message.Equals(uArtikel.Message ?? string.Empty) && DateTime.Now >= (uArtikel.LastError ?? DateTime.Now).AddHours(1))
                    {
                        uArtikel.ErrorCount += 1;
                    }
                    else
                    {
                        uArtikel.ErrorCount = 1;
                    }

                    uArtikel.Message = message;
                    uArtikel.LastError = DateTime.Now;
                    if ((uArtikel.ErrorCodes != null && uArtikel.ErrorCodes.Count > 0) || uArtikel.Message.HasContent())
                    {
                        if (SettingsConnector.LoadSettings(unicorn).MailWarningActive)
                        {
                            addReportFlag = true;
                        }
                    }
                }

                if (uArtikel.Action == ActionValue.Delete || uArtikel.Action == ActionValue.Inactive || uArtikel.Status == StatusValue.Failed || uArtikel.Status == StatusValue.Deleted || uArtikel.Status == StatusValue.None)
                {
                    uArtikel.InactiveReason = artikel.InactiveReason;
                }
                else
                {
                    uArtikel.InactiveReason = string.Empty;
                }
            }, $"uArtikel.{nameof(Error)}(subobject)");
            if (addReportFlag && !UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport) && !UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded))
            {
                UArtikel.AddFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport, null);
            }

            if (clearReportFlag)
            {
                if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport))
                {
                    UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.UploadReport);
                }

                if (UArtikel.HasFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded))
                {
                    UArtikel.ClearFlag(unicorn, shop, artikel, UArtikel.Flag.ReportUploaded);
                }
            }
        }

        /// <summary>
        /// Common write path for InProgress, Success, Error and CheckAndSetState. A ShopId that
        /// starts with EmulatedPrefix and contains it more than once is collapsed to a single
        /// leading prefix: with a prefix P, "PP123" becomes "123" and then "P123". The shared
        /// fields are copied before onArtikel runs, so the callback can override any of them, as
        /// Success does with ShopArtId.
        /// </summary>
        private static void Save(DatabaseConnector unicorn, UShop shop, Artikel artikel, Action<UArtikel> onArtikel, string source = null)
        {
            if (TextUtils.HasContent(artikel.ShopId))
            {
                // Regex.Matches treats the prefix as a regular-expression pattern when counting
                // its occurrences.
                if (artikel.ShopId.StartsWith(Artikel.EmulatedPrefix) && Regex.Matches(artikel.ShopId, Artikel.EmulatedPrefix).Count > 1)
                {
                    artikel.ShopId = artikel.ShopId.Replace(Artikel.EmulatedPrefix, string.Empty);
                    artikel.ShopId = Artikel.EmulatedPrefix + artikel.ShopId;
                }
            }

            UArtikel.Update(unicorn, shop, artikel, uArtikel =>
            {
                uArtikel.LastProcess = DateTime.Now;
                uArtikel.ShopArtId = artikel.ShopId;
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                // Convert.ToInt64 rounds a fractional Lagerbestand to the nearest whole number,
                // with halves going to the even one, so 2.5 is stored as 2.
                uArtikel.Bestand = Convert.ToInt64(artikel.Lagerbestand);
                uArtikel.LatestNextCheck = artikel.SonderpreisDatum;
                uArtikel.FinalPreis = artikel.FinalPreis;
                uArtikel.Position = artikel.Position;
                uArtikel.Condition = artikel.Condition;
                onArtikel.Invoke(uArtikel);
            }, source: source);
        }

        /// <summary>
        /// Sub-object write path with the same normalisation and fields, except that ShopArtId and
        /// Position come from the sub-object, and the Update used here never restores an old
        /// ShopArtId.
        /// </summary>
        private static void Save(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, Action<UArtikel> onArtikel, string source = null)
        {
            if(TextUtils.HasContent(artikel.ShopId))
            {
                if (artikel.ShopId.StartsWith(Artikel.EmulatedPrefix) && Regex.Matches(artikel.ShopId, Artikel.EmulatedPrefix).Count > 1)
                {
                    artikel.ShopId = artikel.ShopId.Replace(Artikel.EmulatedPrefix, string.Empty);
                    artikel.ShopId = Artikel.EmulatedPrefix + artikel.ShopId;
                }
            }

            UArtikel.Update(unicorn, shop, artikel, subObject, uArtikel =>
            {
                uArtikel.LastProcess = DateTime.Now;
                uArtikel.ShopArtId = subObject.ShopId;
                uArtikel.LastCheck = artikel.LastCheck ?? DateTime.Now;
                uArtikel.Bestand = Convert.ToInt64(artikel.Lagerbestand);
                uArtikel.LatestNextCheck = artikel.SonderpreisDatum;
                uArtikel.FinalPreis = artikel.FinalPreis;
                uArtikel.Position = subObject.Position;
                uArtikel.Condition = artikel.Condition;
                onArtikel.Invoke(uArtikel);
            }, source);
        }

        /// <summary>
        /// Loads or creates the main row, lets onArtikel change it, and saves it. If the callback
        /// emptied a ShopArtId that was set, the old id is put back and Condition is taken from the
        /// article again, unless the row's final action is Delete or Inactive. Example: old id
        /// "123", the callback sets null, action Modified, and "123" is saved again.
        /// </summary>
        public static void Update(DatabaseConnector unicorn, UShop shop, Artikel artikel, Action<UArtikel> onArtikel, string source = null)
        {
            UArtikel uArtikel = UArtikel.GetOrCreate(unicorn, shop, artikel);
            string oldShopArtId = uArtikel.ShopArtId;
            onArtikel.Invoke(uArtikel);
            if (oldShopArtId.HasContent() && !uArtikel.ShopArtId.HasContent() && uArtikel.Action != ActionValue.Delete && uArtikel.Action != ActionValue.Inactive)
            {
                uArtikel.ShopArtId = oldShopArtId;
                uArtikel.Condition = artikel.Condition;
            }

            unicorn.Save(uArtikel);
        }

        /// <summary>
        /// Sub-row counterpart with no ShopArtId restore, so a callback that clears the id stores
        /// it empty.
        /// </summary>
        private static void Update(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, Action<UArtikel> onArtikel, string source = null)
        {
            UArtikel uArtikel = UArtikel.GetOrCreate(unicorn, shop, artikel, subObject);
            onArtikel.Invoke(uArtikel);
            unicorn.Save(uArtikel);
        }

        /// <summary>
        /// Returns the stored main row, or a new unsaved one with Playground from the shop
        /// settings, SubWawiArtId -1, the Artikel type name and Condition New. Nothing is written
        /// until a caller saves. Status and action are not set on a new row, and callers that only
        /// read it, such as HasFlag or IsSuppressed, never store it.
        /// </summary>
        public static UArtikel GetOrCreate(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel);
            if (uArtikel == null)
            {
                uArtikel = new UArtikel
                {
                    Playground = settings.UsePlayground,
                    WawiArtId = artikel.WawiId,
                    SubWawiArtId = -1,
                    ShopId = (int)shop.Id,
                    Type = typeof(Artikel).Name,
                    Condition = Condition.New
                };
            }
            return uArtikel;
        }

        /// <summary>
        /// Same for a sub-row, keyed and typed by the sub-object.
        /// </summary>
        private static UArtikel GetOrCreate(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel, subObject);
            if (uArtikel == null)
            {
                uArtikel = new UArtikel
                {
                    Playground = settings.UsePlayground,
                    WawiArtId = artikel.WawiId,
                    SubWawiArtId = subObject.WawiId,
                    ShopId = (int)shop.Id,
                    Type = subObject.GetType().Name,
                    Condition = Condition.New
                };
            }
            return uArtikel;
        }

        /// <summary>
        /// Removes every tArtikel row of the shop, in every playground and of every type, and then
        /// the shop's mapping and variant data; the three steps are wrapped separately.
        /// </summary>
        public static void Purge(DatabaseConnector unicorn, UShop shop)
        {
            ExceptionUtils.DoCatched(() =>
            {
                unicorn.Delete<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Execute();
            });

            ExceptionUtils.DoCatched(() =>
            {
                UMapping.Purge(unicorn, shop);
            });

            ExceptionUtils.DoCatched(() =>
            {
                UVariant.Purge(unicorn, shop);
            });

        }

        /// <summary>
        /// Deletes every row of the WawiArtId in this shop, the main row and all sub-rows, in any
        /// playground, and then its mapping.
        /// </summary>
        public static void Delete(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            unicorn.Delete<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Execute();

            UMapping.DeleteMapping(unicorn, shop, artikel);
        }

        /// <summary>
        /// Keeps the main row: only rows whose type differs from the Artikel type name are deleted.
        /// </summary>
        public static void DeleteSubojects(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            unicorn.Delete<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.Type, "!=", typeof(Draderel.Interface.Artikel).Name)
                .Execute();
        }

        /// <summary>
        /// Deletes a single sub-row, matched by WawiArtId, the sub-object's WawiId and its type
        /// name.
        /// </summary>
        public static void Delete(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject)
        {
            unicorn.Delete<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubWawiArtId, subObject.WawiId)
                .Where(Columns.Type, subObject.GetType().Name)
                .Execute();
        }

        /// <summary>
        /// Matches only by the sub-object's shop id and type, so sub-rows with that id are removed
        /// whatever article they belong to.
        /// </summary>
        public static void DeleteWithShopId(DatabaseConnector unicorn, UShop shop, MappingObject subObject)
        {
            unicorn.Delete<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.ShopArtId, subObject.ShopId)
                .Where(Columns.Type, subObject.GetType().Name)
                .Execute();
        }

        /// <summary>
        /// The main-row lookup used by GetOrCreate: playground from the shop settings, SubWawiArtId
        /// -1 and the Artikel type name. With several matches, the first one returned is used.
        /// </summary>
        public static UArtikel GetFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            return unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name)
                .ExecuteFirst();
        }

        /// <summary>
        /// Status alternatives are combined with OR. A call with no statuses passes an empty array,
        /// not null.
        /// </summary>
        public static UArtikel GetFromArtNr(DatabaseConnector unicorn, UShop shop, Artikel artikel, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(UArtikel.Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(UArtikel.Columns.ArtNr, artikel.ArtikelNummer)
                .Where(Columns.SubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name);
            where.WhereOr(Columns.Status, status);
            return where.ExecuteFirst();
        }

        /// <summary>
        /// Also filters on the article's Condition, so the same EAN with a different condition does
        /// not match. All matches are returned.
        /// </summary>
        public static List<UArtikel> GetFromEan(DatabaseConnector unicorn, UShop shop, Artikel artikel, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(UArtikel.Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(UArtikel.Columns.Ean, artikel.Ean)
                .Where(Columns.SubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name)
                .Where(Columns.Condition, artikel.Condition);
            where.WhereOr(Columns.Status, status);
            return where.Execute();
        }

        /// <summary>
        /// A params array is null only when null is passed explicitly. A call with no statuses
        /// passes an empty array, which still reaches WhereOr.
        /// </summary>
        public static UArtikel GetFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name);

            if (status != null)
            {
                where.WhereOr(Columns.Status, status);
            }

            return where.ExecuteFirst();
        }

        /// <summary>
        /// Returns all sub-rows of that type for the article, whatever their SubWawiArtId.
        /// </summary>
        public static List<UArtikel> GetAllFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                 .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                 .Where(Columns.WawiArtId, artikel.WawiId)
                 .Where(Columns.ShopId, shop.Id)
                 .Where(Columns.Type, subObject.GetType().Name);

            if (status != null)
            {
                where.WhereOr(Columns.Status, status);
            }

            return where.Execute();
        }

        /// <summary>
        /// Finds a sub-row of the article by its stored HashArtikel.
        /// </summary>
        public static UArtikel GetFromHash(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, string hash)
        {
            var where = unicorn.Select<UArtikel>()
                 .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                 .Where(Columns.WawiArtId, artikel.WawiId)
                 .Where(Columns.ShopId, shop.Id)
                 .Where(Columns.Type, subObject.GetType().Name)
                 .Where(Columns.HashArtikel, hash);

            return where.ExecuteFirst();
        }

        public static List<UArtikel> GetAllFromType(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject)
        {
            var where = unicorn.Select<UArtikel>()
                 .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                 .Where(Columns.WawiArtId, artikel.WawiId)
                 .Where(Columns.ShopId, shop.Id)
                 .Where(Columns.Type, subObject.GetType().Name);

            return where.Execute();
        }

        /// <summary>
        /// Exact sub-row lookup by article, sub-object WawiId and type, with optional statuses.
        /// </summary>
        public static UArtikel GetFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubWawiArtId, subObject.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, subObject.GetType().Name);

            if(status != null)
            {
                where.WhereOr(Columns.Status, status);
            }

            return where.ExecuteFirst();
        }

        /// <summary>
        /// Here the status is a fixed condition and the given actions are the alternatives.
        /// UpdateFromWawiId calls it with Scheduled to find a sub-row waiting for one action.
        /// </summary>
        public static UArtikel GetFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, StatusValue status, params ActionValue[] action)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubWawiArtId, subObject.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, subObject.GetType().Name)
                .Where(Columns.Status, status);

            if (action != null)
            {
                where.WhereOr(Columns.Action, action);
            }


            return where.ExecuteFirst();
        }

        /// <summary>
        /// Looks the row up by the article's ShopId. When nothing matches and the id has no
        /// RawPrefix, it tries again with RawPrefix in front. Example: if "123" is not found,
        /// RawPrefix + "123" is tried next, which finds a row still stored under the raw form.
        /// </summary>
        public static UArtikel GetFromShopId(DatabaseConnector unicorn, UShop shop, Artikel artikel, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.ShopArtId, artikel.ShopId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name);
            if (status != null)
            {
                where.WhereOr(Columns.Status, status);
            }

            var uArtikel = where.ExecuteFirst();

            if(uArtikel == null) 
            {
                if (artikel.ShopId != null && !artikel.ShopId.Contains(Artikel.RawPrefix))
                {
                    where = unicorn.Select<UArtikel>()
                        .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                        .Where(Columns.ShopArtId, string.Format("{0}{1}", Artikel.RawPrefix, artikel.ShopId))
                        .Where(Columns.ShopId, shop.Id)
                        .Where(Columns.Type, typeof(Artikel).Name);

                    if (status != null)
                    {
                        where.WhereOr(Columns.Status, status);
                    }

                    uArtikel = where.ExecuteFirst();
                }
            }

            return uArtikel;
        }

        /// <summary>
        /// Same two-step lookup for sub-rows. artikel may be null, and then sub-rows of any article
        /// match.
        /// </summary>
        public static UArtikel GetFromShopId(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.ShopArtId, subObject.ShopId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, subObject.GetType().Name);
            if(artikel != null)
            {
                where.Where(Columns.WawiArtId, artikel.WawiId);
            }

            if (status != null)
            {
                where.WhereOr(Columns.Status, status);
            }

            var uArtikel = where.ExecuteFirst();

            if (uArtikel == null)
            {
                if (subObject.ShopId != null && !subObject.ShopId.Contains(Artikel.RawPrefix))
                {
                    where = unicorn.Select<UArtikel>()
                        .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                        .Where(Columns.ShopArtId, string.Format("{0}{1}", Artikel.RawPrefix, subObject.ShopId))
                        .Where(Columns.ShopId, shop.Id)
                        .Where(Columns.Type, subObject.GetType().Name);

                    if (artikel != null)
                    {
                        where.Where(Columns.WawiArtId, artikel.WawiId);
                    }

                    if (status != null)
                    {
                        where.WhereOr(Columns.Status, status);
                    }

                    uArtikel = where.ExecuteFirst();
                }
            }

            return uArtikel;
        }

        /// <summary>
        /// Main rows with status Uploaded whose action is one of the given values;
        /// ReScheduleFalseInactive uses it for Inactive and Delete.
        /// </summary>
        public static List<UArtikel> GetAllUploadedFromAction(DatabaseConnector unicorn, UShop shop, params ActionValue[] action)
        {

            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Draderel.Interface.Artikel).Name)
                .Where(Columns.Status, StatusValue.Uploaded);
            if (action != null)
            {
                where.WhereOr(Columns.Action, action);
            }
            return where.Execute();
        }

        /// <summary>
        /// All main rows of the shop with any of the given statuses.
        /// </summary>
        public static List<UArtikel> GetAllFromShopId(DatabaseConnector unicorn, UShop shop, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name);
            if(status != null)
            {
                where.WhereOr(Columns.Status, status);
            }

            return where.Execute();
        }

        /// <summary>
        /// include picks the operator passed with the statuses: "=" when true and "!=" when false.
        /// </summary>
        public static List<UArtikel> GetAllFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel, bool include, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                 .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                 .Where(Columns.WawiArtId, artikel.WawiId)
                 .Where(Columns.ShopId, shop.Id);
            string whereCondition = include ? "=" : "!=";
            if (status != null)
            {
                where.WhereOr(Columns.Status, whereCondition, status);
            }
            return where.Execute();
        }

        /// <summary>
        /// Rows of any type with a non-empty InactiveReason; a null artikel widens the search to
        /// the whole shop.
        /// </summary>
        public static List<UArtikel> GetAllInactiveFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var where = unicorn.Select<UArtikel>()
                 .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                 .Where(Columns.ShopId, shop.Id);

            if (artikel != null)
            {
                where.Where(Columns.WawiArtId, artikel.WawiId);
            }

            where.WhereRaw("AND (", Columns.InactiveReason, "IS NOT NULL")
                            .WhereRaw("AND", Columns.InactiveReason, "!= '')");

            return where.Execute();
        }

        /// <summary>
        /// Errors (ErrorValue.Error) that still carry a message; of all articles of the shop when
        /// artikel is null.
        /// </summary>
        public static List<UArtikel> GetAllErrorFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel = null)
        {
            // The raw fragments add AND (Message IS NOT NULL AND Message != ''), so rows whose
            // message was cleared are left out.
            var where = unicorn.Select<UArtikel>()
                 .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                 .Where(Columns.ShopId, shop.Id)
                 .Where(Columns.Error, ErrorValue.Error);

            if (artikel != null)
            {
                where.Where(Columns.WawiArtId, artikel.WawiId);
            }

            where.WhereRaw("AND (", Columns.Message, "IS NOT NULL")
                            .WhereRaw("AND", Columns.Message, "!= '')");

            return where.Execute();
        }

        /// <summary>
        /// Inform-type errors that still carry a message; a null artikel means the whole shop.
        /// </summary>
        public static List<UArtikel> GetAllAssertsFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var where = unicorn.Select<UArtikel>()
                 .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                 .Where(Columns.ShopId, shop.Id)
                 .Where(Columns.Error, ErrorValue.Inform);

            if (artikel != null)
            {
                where.Where(Columns.WawiArtId, artikel.WawiId);
            }

            where.WhereRaw("AND (", Columns.Message, "IS NOT NULL")
                            .WhereRaw("AND", Columns.Message, "!= '')");

            return where.Execute();
        }

        /// <summary>
        /// Main rows of one WawiId, converted with ToArtikel, with variants attached when
        /// includeVakos is set. Status, action and suppression are not filtered.
        /// </summary>
        public static List<Artikel> GetSpecific(DatabaseConnector unicorn, UShop shop, bool includeVakos, Artikel artikel)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop, false);

            List<Artikel> artikels = new List<Artikel>();

            List<UArtikel> uArtikels = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Execute();

            int uArtikelCount = uArtikels.Count;
            for (int i = 0; i < uArtikelCount; i++)
            {
                //manuelle Daten können dazwischen liegen, dann sind sie null
                UArtikel uArtikel = uArtikels[i];
                if (uArtikel != null)
                {
                    Artikel newArtikel = uArtikel.ToArtikel();

                    if (includeVakos)
                    {
                        newArtikel.VakoArtikel.AddRange(UVariant.GetAll(unicorn, shop, newArtikel));
                    }

                    artikels.Add(newArtikel);
                }
            }

            return artikels;
        }

        /// <summary>
        /// Returns the scheduled main rows for the given actions as Artikel objects, optionally
        /// limited to one modulo bucket of WawiIds and with variants attached. For Modified, it
        /// also pulls in uploaded main rows of sub-rows that wait on an Activate error.
        /// </summary>
        public static List<Artikel> GetAll(DatabaseConnector unicorn, UShop shop, bool includeVakos, ModuloSplit split, params ActionValue[] action)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop, false);

            //Wenn die selbstständige Sperrung von Amazon genutzt wird
            //Wir löschen aber keine im Shop aktiven Artikel
            if (action.Contains(ActionValue.Delete) && !action.Contains(ActionValue.Inactive))
            {
                // Delete and Inactive always travel together: asking for [Modified, Delete]
                // queries [Modified, Delete, Inactive], and a request for Inactive gets Delete
                // added in the next block.
                List<ActionValue> temp = action.ToList();
                temp.Add(ActionValue.Inactive);
                action = temp.ToArray();
            }

            //Das gleiche wie oben kann man wiederholen um
            //Nicht im Shop vorhandene inaktive Artikel zu löschen auf der Plattform
            //Bei Awin wird dies beim Abgleich gemacht
            if (action.Contains(ActionValue.Inactive) && !action.Contains(ActionValue.Delete))
            {
                List<ActionValue> temp = action.ToList();
                temp.Add(ActionValue.Delete);
                action = temp.ToArray();
            }

            List<Artikel> artikels = new List<Artikel>();

            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, settings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Draderel.Interface.Artikel).Name)
            .WhereOr(Columns.Action, action)
            .Where(Columns.Status, StatusValue.Scheduled);

            // When Remove or Active is among the requested actions, no suppression filter is added
            // for any of them. Otherwise, only rows whose SuppressUntil is empty or past are
            // returned.
            if (!action.Contains(ActionValue.Remove) && !action.Contains(ActionValue.Active))
            {
                where.WhereRaw("AND (", Columns.SuppressUntil, "IS NULL")
                            .WhereRaw("OR", Columns.SuppressUntil, "<= GETDATE())");
            }

            // Keeps the WawiIds of one bucket, WawiArtId % Modulo = Id; with Modulo 4 and Id 1,
            // that is 1, 5, 9 and so on.
            if (split != null)
            {
                where.Where(Columns.WawiArtId, string.Format("% {0} =", split.Modulo), split.Id);
            }

            List<UArtikel> uArtikels = where.Execute();

            //Inkonsitenz behaben
            //--> manuelle Anpassung mit dem gleichen Bestand entsteht in WaWi neuer Status
            //--> bei letzter aktion auf Wawi Seite ist HashWaWi angepasst
            //--> eben dieser Artikel blockiert nun auf der Waw Seite alles (bis er Fehlerhaft runterkommt, das rieselt leider runter
            //--> Abstellen durch dies:
            if (action.Contains(ActionValue.Modified))
            {
                // Finds sub-rows of other types that are scheduled for Add or Modified with an
                // Activate error and no running suppression. Their main rows are added below, so
                // the article is processed again.
                var select = unicorn.Select<UArtikel>()
                    .Where(UArtikel.Columns.Playground, settings.UsePlayground)
                    .Where(UArtikel.Columns.ShopId, shop.Id)
                    .Where(UArtikel.Columns.Type, "!=", typeof(Artikel).Name)
                    .WhereOr(Columns.Action, new ActionValue[] { ActionValue.Add, ActionValue.Modified })
                    .Where(UArtikel.Columns.Status, StatusValue.Scheduled)
                    .Where(Columns.Error, ErrorValue.Activate)
                    .WhereRaw("AND (", Columns.SuppressUntil, "IS NULL")
                            .WhereRaw("OR", Columns.SuppressUntil, "<= GETDATE())");

                if(split != null)
                {
                    select.Where(Columns.WawiArtId, string.Format("% {0} =", split.Modulo), split.Id);
                }

                // Keeps only sub-rows whose WawiArtId has no row in the list yet. The filter is
                // evaluated once, against the list as it was before anything was added.
                List<UArtikel> errorArtikels = select.Execute()
                        .Where(errorArtikel => uArtikels.All(p => p.WawiArtId != errorArtikel.WawiArtId)).ToList();
                int errorArtikelCount = errorArtikels.Count;
                for (int i = 0; i < errorArtikelCount; i++)
                {
                    UArtikel errorArtikel = errorArtikels[i];
                    if (errorArtikel != null)
                    {
                        // The main row is added only when its status is Uploaded.
                        UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, new Artikel
                        {
                            WawiId = errorArtikel.WawiArtId,
                        }, new StatusValue[]
                        {
                        StatusValue.Uploaded
                        });
                        if (uArtikel != null)
                        {
                            uArtikels.Add(uArtikel);
                        }
                    }
                }
            }

            int uArtikelCount = uArtikels.Count;
            for (int i = 0; i < uArtikelCount; i++)
            {
                //manuelle Daten können dazwischen liegen, dann sind sie null
                UArtikel uArtikel = uArtikels[i];
                if (uArtikel != null)
                {
                    Artikel artikel = uArtikel.ToArtikel();

                    if (includeVakos)
                    {
                        artikel.VakoArtikel.AddRange(UVariant.GetAll(unicorn, shop, artikel));
                    }

                    artikels.Add(artikel);
                }
            }

            return artikels;
        }
        /// <summary>
        /// Takes the stored FinalPreis of the main row found by WawiId, or else by ArtikelNummer,
        /// with status Uploaded, Scheduled or Progress. Values of 0.01 or less count as no price
        /// and give 0: 0.005 returns 0, while 12.50 returns 12.50.
        /// </summary>
        public static decimal GetFinalPreis(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel)
        {
            decimal finalPrice = 0.0m;
            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel, new StatusValue[]
            {
                StatusValue.Uploaded,
                StatusValue.Scheduled,
                StatusValue.Progress
            }) ?? UArtikel.GetFromArtNr(unicorn, shop, artikel, new StatusValue[]
            {
                StatusValue.Uploaded,
                StatusValue.Scheduled,
                StatusValue.Progress
            });
            if (uArtikel != null && uArtikel.FinalPreis > 0.01m)
            {
                finalPrice = uArtikel.FinalPreis;
            }
            return finalPrice;
        }
        /// <summary>
        /// Uses the first of possibly several rows sharing the EAN and condition; the article then
        /// receives that row's WawiId and ShopId.
        /// </summary>
        public static bool UpdateFromEan(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel)
        {
            List<UArtikel> uArtikels = GetFromEan(unicorn, shop, artikel, new StatusValue[]
                {
                    StatusValue.Uploaded,
                    StatusValue.Scheduled,
                    StatusValue.Progress
                });

            if(uArtikels == null || uArtikels.Count == 0)
            {
                return false;
            }

            return UArtikel.Update(uArtikels[0], artikel);
        }
        /// <summary>
        /// Copies state from the row found by ArtikelNummer; returns false when there is none.
        /// </summary>
        public static bool UpdateFromArtNr(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel)
        {
            return UArtikel.Update(UArtikel.GetFromArtNr(unicorn, shop, artikel, new StatusValue[]
                {
                    StatusValue.Uploaded,
                    StatusValue.Scheduled,
                    StatusValue.Progress
                }), artikel);
        }

        /// <summary>
        /// Same with the WawiId lookup. FilterNew uses the true or false result to check that both
        /// articles are known.
        /// </summary>
        public static bool UpdateFromWawiId(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel)
        {
            return UArtikel.Update(UArtikel.GetFromWawiId(unicorn, shop, artikel, new StatusValue[]
                {
                    StatusValue.Uploaded,
                    StatusValue.Scheduled,
                    StatusValue.Progress
                }), artikel);
        }

        public static bool UpdateFromShopId(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel, params StatusValue[] status)
        {
            return UArtikel.Update(UArtikel.GetFromShopId(unicorn, shop, artikel, status), artikel);
        }
        /// <summary>
        /// Copies the row's ids, action, status, message and IsUploaded result into the article and
        /// returns true, or returns false when no row was found.
        /// </summary>
        public static bool Update(UArtikel uArtikel, Draderel.Interface.Artikel artikel)
        {
            if (uArtikel == null)
            {
                return false;
            }

            if (artikel.ShopId.HasContent())
            {
                if (artikel.ShopId.StartsWith(Draderel.Interface.Artikel.EmulatedPrefix) && Regex.Matches(artikel.ShopId, Draderel.Interface.Artikel.EmulatedPrefix).Count > 1)
                {
                    artikel.ShopId = artikel.ShopId.Replace(Draderel.Interface.Artikel.EmulatedPrefix, string.Empty);
                    artikel.ShopId = Draderel.Interface.Artikel.EmulatedPrefix + artikel.ShopId;
                }
            }

            artikel.WawiId = uArtikel.WawiArtId;
            artikel.ShopId = uArtikel.ShopArtId;
            artikel.Action = uArtikel.Action;
            artikel.Status = uArtikel.Status;
            artikel.Message = uArtikel.Message;
            artikel.IsUploaded = uArtikel.IsUploaded();

            return true;
        }

        public static bool UpdateFromWawiId(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel, MappingObject subObject, ActionValue action)
        {
            return UArtikel.Update(UArtikel.GetFromWawiId(unicorn, shop, artikel, subObject, StatusValue.Scheduled, action), subObject);
        }

        public static bool UpdateFromWawiId(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel, MappingObject subObject)
        {
            return UArtikel.Update(UArtikel.GetFromWawiId(unicorn, shop, artikel, subObject, StatusValue.Uploaded), subObject);
        }

        public static bool UpdateFromShopId(DatabaseConnector unicorn, UShop shop, MappingObject subObject)
        {
            return UArtikel.Update(UArtikel.GetFromShopId(unicorn, shop, null, subObject, StatusValue.Uploaded), subObject);
        }

        public static bool UpdateFromShopId(DatabaseConnector unicorn, UShop shop, Artikel artikel, MappingObject subObject)
        {
            return UArtikel.Update(UArtikel.GetFromShopId(unicorn, shop, artikel, subObject, StatusValue.Uploaded), subObject);
        }

        /// <summary>
        /// Sub-object counterpart. The stored values are copied first, and the prefix cleanup then
        /// runs on the copied ShopId.
        /// </summary>
        private static bool Update(UArtikel uArtikel, MappingObject subObject)
        {
            if (uArtikel == null)
            {
                return false;
            }
            subObject.WawiId = uArtikel.SubWawiArtId;
            subObject.ShopId = uArtikel.ShopArtId;
            subObject.Action = uArtikel.Action;
            subObject.Status = uArtikel.Status;
            subObject.Message = uArtikel.Message;

            if (subObject.ShopId.HasContent())
            {
                if (subObject.ShopId.StartsWith(Draderel.Interface.Artikel.EmulatedPrefix) && Regex.Matches(subObject.ShopId, Draderel.Interface.Artikel.EmulatedPrefix).Count > 1)
                {
                    subObject.ShopId = subObject.ShopId.Replace(Draderel.Interface.Artikel.EmulatedPrefix, string.Empty);
                    subObject.ShopId = Draderel.Interface.Artikel.EmulatedPrefix + subObject.ShopId;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads all matching main rows into a list first, so the query has finished before any
        /// callback runs. An exception from the callback is logged at verbose level, and the loop
        /// moves on to the next row.
        /// </summary>
        public static void ForAll(DatabaseConnector unicorn, UShop shop, Action<UArtikel> onAction, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.SubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name);
            where.WhereOr(Columns.Status, status);
            List<UArtikel> successList = new List<UArtikel>();
            where.Execute(uArtikel =>
            {
                successList.Add(uArtikel);
                return true;
            }, (exception) =>
            {
                return true;
            });

            foreach(UArtikel uArtikel in successList)
            {

                try
                {
                    onAction.Invoke(uArtikel);
                }
                catch(Exception ex)
                {
                    Log.Verbose(ex);
                }
            }
        }

        /// <summary>
        /// Counts main rows with the given statuses.
        /// </summary>
        public static long Count(DatabaseConnector unicorn, UShop shop, params StatusValue[] status)
        {
            var where = unicorn.AggregateFunction<UArtikel>()
                .Count(Columns.ID)
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.SubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name);
            where.WhereOr(Columns.Status, status);
            return where.ExecuteInt64();
        }

        /// <summary>
        /// Sub-rows of type T for one article with a SubWawiArtId other than -1. Callback failures
        /// are logged and skipped.
        /// </summary>
        public static void ForAll<T>(DatabaseConnector unicorn, UShop shop, Artikel artikel, Action<UArtikel> onAction, params StatusValue[] status)
        {
            var where = unicorn.Select<UArtikel>()
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubWawiArtId, "!=", -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(T).Name);
            where.WhereOr(Columns.Status, status);
            List<UArtikel> successList = where.Execute();
            foreach(UArtikel uArtikel in successList)
            {

                try
                {
                    onAction.Invoke(uArtikel);
                }
                catch (Exception ex)
                {
                    Log.Verbose(ex);
                }
            }
        }
        /// <summary>
        /// Counts all main rows of the shop in its playground, whatever their status. On failure,
        /// the warning is logged and 0 is returned.
        /// </summary>
        public static long GetCountAll(DatabaseConnector unicorn, UShop shop)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            long result = 0;
            try
            {
                result = unicorn.AggregateFunction<UArtikel>()
               .Count(Columns.ID)
               .Where(Columns.Playground, settings.UsePlayground)
               .Where(Columns.ShopId, shop.Id)
               .Where(Columns.Type, typeof(Artikel).Name)
               .ExecuteInt64();
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }

            Log.ReleaseVerbose("Uploaded count for shop {0} is: {1}", shop.Id, result);
            return result;
        }

        /// <summary>
        /// Counts sub-rows of type T. The article filter applies only when artikel is given, and
        /// the status filter only when statuses are passed.
        /// </summary>
        public static long Count<T>(DatabaseConnector unicorn, UShop shop, Artikel artikel, params StatusValue[] status)
        {
            var where = unicorn.AggregateFunction<UArtikel>()
                .Count(Columns.ID)
                .Where(Columns.Playground, SettingsConnector.LoadSettings(unicorn, shop, false).UsePlayground)
                .Where(Columns.SubWawiArtId, "!=", -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(T).Name);

            if (artikel != null)
            {
                where.Where(Columns.WawiArtId, artikel.WawiId);
            }

            if (status.Length != 0)
            {
                where.WhereOr(Columns.Status, status);
            }

            return where.ExecuteInt64();
        }

        /// <summary>
        /// Routes an article to one of three callbacks. No main row means new, and a row in
        /// Progress is skipped with no callback; otherwise the row's state is first copied into the
        /// article. An Uploaded row goes to onChange or onRest depending on HasChanged, and any
        /// other status, such as Scheduled or Failed, goes to onAdd again.
        /// </summary>
        public static void Filter(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel, Action<Draderel.Interface.Artikel> onAdd, Action<Draderel.Interface.Artikel> onChange, Action<Draderel.Interface.Artikel> onRest)
        {
            long syncCoolDown = SettingsConnector.LoadSettings(unicorn, shop, false).ArtikelSyncCooldown;

            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel);
            if (uArtikel == null)
            {
                Log.Transaction("New: artikel {0}", artikel);
                onAdd(artikel);
                return;
            }

            if (Equals(uArtikel.Status, StatusValue.Progress))
            {
                return;
            }

            UArtikel.Update(uArtikel, artikel);

            if (Equals(uArtikel.Status, StatusValue.Uploaded))
            {
                if (HasChanged(uArtikel, artikel, syncCoolDown))
                {
                    Log.Transaction("Changed: artikel {0}", artikel);
                    onChange(artikel);
                    return;
                }

                Log.Transaction("Unchanged: artikel {0}", artikel);
                onRest(artikel);
                return;
            }

            Log.Transaction("New: artikel {0}", artikel);
            onAdd(artikel);
        }

        /// <summary>
        /// Returns true on the first reason found. With StockPolicy, a stock difference beyond
        /// 0.0001 counts. A LastChange newer than LastCheck counts; a null LastChange compares
        /// false and skips that test, and a null LastCheck skips both. A LatestNextCheck that has
        /// arrived counts. Finally, the price is compared with a tolerance of 0.005: 19.99 against
        /// 19.994 counts as equal, while 19.99 against 20.00 is a change.
        /// </summary>
        public static bool HasChanged(UArtikel uArtikel, Draderel.Interface.Artikel artikel, long syncCoolDown)
        {
            if (uArtikel.LastCheck != null)
            {
                var lastCheck = uArtikel.LastCheck.Value;
                if (artikel.StockPolicy)
                {
                    if (!MathUtils.IsApproximatelyEqual(artikel.Lagerbestand, uArtikel.Bestand, 0.0001M))
                    {
                        return true;
                    }
                }

                if (lastCheck < artikel.LastChange)
                {
                    if (syncCoolDown > 0)
                    {
                        if (artikel.Lagerbestand > 0 || !artikel.StockPolicy)
                        {
                            // The cooldown is in days: the change counts while LastCheck lies
                            // before LastChange plus syncCoolDown days.
                            if (lastCheck < (artikel.LastChange ?? DateTime.Now).AddDays(syncCoolDown))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            if (uArtikel.LatestNextCheck != null)
            {
                if (uArtikel.LatestNextCheck <= DateTime.Now)
                {
                    return true;
                }
            }

            if (!MathUtils.IsApproximatelyEqual(artikel.FinalPreis, uArtikel.FinalPreis, 0.005M))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A sub-object is reported as new unless its row exists and is in Progress or Uploaded;
        /// rows that are Scheduled, Failed or Deleted are offered again.
        /// </summary>
        public static void Filter<T>(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel, T t, Action<T> onAdd) where T : MappingObject
        {
            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel, t);
            if (uArtikel != null)
            {
                if (Equals(uArtikel.Status, StatusValue.Progress))
                {
                    return;
                }

                if (Equals(uArtikel.Status, StatusValue.Uploaded))
                {
                    return;
                }
            }

            Log.Transaction("{0} {1} is new", t.GetType().Name, t);
            onAdd(t);
        }

        /// <summary>
        /// A missing row, or one whose Add is Scheduled or already Uploaded, goes to onAdd; a row
        /// in Progress is skipped. Otherwise, changed decides: if it returns true, the stored state
        /// is copied into t and onChange runs; if false, nothing is called.
        /// </summary>
        public static void Filter<T>(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel, T t, Action<T> onAdd, Func<UArtikel, T, bool> changed, Action<T> onChange) where T : MappingObject
        {
            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel, t);

            if (uArtikel == null
                || ((Equals(uArtikel.Status, StatusValue.Scheduled) || Equals(uArtikel.Status, StatusValue.Uploaded))
                && Equals(uArtikel.Action, ActionValue.Add)))
            {
                Log.Transaction("{0} {1} is new", t.GetType().Name, t);
                onAdd(t);
                return;
            }

            if (Equals(uArtikel.Status, StatusValue.Progress))
            {
                return;
            }

            if (changed(uArtikel, t))
            {
                Log.Transaction("{0} {1} has changed", t.GetType().Name, t);
                UArtikel.Update(uArtikel, t);
                onChange(t);
                return;
            }

            Log.Transaction("{0} {1} neither new nor changed", t.GetType().Name, t);
        }

        /// <summary>
        /// Each uploaded sub-row of type T whose object is no longer in tList is passed to
        /// onDelete; the comparison uses List.Contains and therefore T's Equals. Rows with a WawiId
        /// of 0 or less are ignored.
        /// </summary>
        public static void FilterDeleted<T>(DatabaseConnector unicorn, UShop shop, Artikel artikel, List<T> tList, Action<T> onDelete) where T : MappingObject, new()
        {
            ForAll<T>(unicorn, shop, artikel, uArtikel =>
            {
                T subObject = uArtikel.ToSubArtikel<T>();
                if (subObject.WawiId > 0 && !tList.Contains(subObject) && subObject.Status == StatusValue.Uploaded)
                {
                    Log.Transaction("{0} {1} no longer linked to {2}", subObject.GetType().Name, subObject, artikel);
                    onDelete(subObject);
                }
            });
        }

        /// <summary>
        /// Both articles need main rows in Uploaded, Scheduled or Progress, and these calls copy
        /// their stored state into them. If no uploaded link row exists for the cross-selling
        /// object, onAdd is called.
        /// </summary>
        public static void FilterNew(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel, CrossSelling crossArtikel, Action<CrossSelling> onAdd)
        {
            if (UArtikel.UpdateFromWawiId(unicorn, shop, artikel) && UArtikel.UpdateFromWawiId(unicorn, shop, crossArtikel))
            {
                if (!UArtikel.UpdateFromWawiId(unicorn, shop, artikel, crossArtikel))
                {
                    onAdd(crossArtikel);
                    Log.Transaction("Artikel {0} not linked to {1}", crossArtikel, artikel);
                }
            }
        }

        /// <summary>
        /// The image counts as unchanged only when the row has a LastCheck, neither LastCheck nor
        /// LastProcess is earlier than the image's LastChange, and the position is the same. Even
        /// then, a Modified that is still Scheduled counts as changed. A null LastProcess or
        /// LastChange makes the comparison false, so those tests pass.
        /// </summary>
        public static void Filter(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel, ArtikelBild artikelBild, Action<ArtikelBild> onAdd, Action<ArtikelBild> onChange)
        {
            Filter(unicorn, shop, artikel, artikelBild, onAdd, (uArtikel, bild) =>
            {
                if (uArtikel.LastCheck != null
                        && !(uArtikel.LastCheck < artikelBild.LastChange)
                        && !(uArtikel.LastProcess < artikelBild.LastChange)
                        && uArtikel.Position == artikelBild.Position)
                {
                    return uArtikel.Action == ActionValue.Modified && uArtikel.Status == StatusValue.Scheduled;
                }

                return true;
            }, onChange);
        }

        /// <summary>
        /// Returns the stored Hash of the main row, or null when there is no row.
        /// </summary>
        public static string GetVariantDefinitionHash(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel);
            if (uArtikel == null)
            {
                return null;
            }

            return uArtikel.Hash;
        }

        /// <summary>
        /// Stores the variant definition hash. A missing main row is created as Uploaded with the
        /// article's ShopId, while an existing row only gets the new Hash. The emulated-prefix
        /// cleanup is applied to the article's ShopId first.
        /// </summary>
        public static void SetVariantDefinitionHash(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            ShopSettings settings = SettingsConnector.LoadSettings(unicorn, shop, false);
            if (TextUtils.HasContent(artikel.ShopId))
            {
                if (artikel.ShopId.StartsWith(Draderel.Interface.Artikel.EmulatedPrefix) && Regex.Matches(artikel.ShopId, Draderel.Interface.Artikel.EmulatedPrefix).Count > 1)
                {
                    artikel.ShopId = artikel.ShopId.Replace(Draderel.Interface.Artikel.EmulatedPrefix, string.Empty);
                    artikel.ShopId = Draderel.Interface.Artikel.EmulatedPrefix + artikel.ShopId;
                }
            }

            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel);
            if (uArtikel == null)
            {
                uArtikel = new UArtikel
                {
                    Playground = settings.UsePlayground,
                    ShopId = shop.Id,
                    WawiArtId = artikel.WawiId,
                    SubWawiArtId = -1,
                    ShopArtId = artikel.ShopId,
                    Type = typeof(Draderel.Interface.Artikel).Name,
                    Status = StatusValue.Uploaded,
                    Condition = Condition.New
                };
            }

            uArtikel.Hash = artikel.VariantDefinitionHash;
            unicorn.Save(uArtikel);
        }

        /// <summary>
        /// WawiIds of all main rows of the shop across playgrounds, each returned once.
        /// </summary>
        public static IEnumerable<long> GetIds(DatabaseConnector unicorn, UShop shop)
        {
            return unicorn.Select<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name)
                .Execute()
                .Map(uArtikel => uArtikel.WawiArtId)
                .Distinct();
        }

        /// <summary>
        /// True if a main row in the modulo bucket (WawiArtId % modulo = id) has the given action,
        /// regardless of its status.
        /// </summary>
        public static bool Contains(DatabaseConnector unicorn, UShop shop, long modulo, long id, ActionValue action)
        {
            return unicorn.ExistsFunction<UArtikel>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(Artikel).Name)
                .Where(Columns.WawiArtId, string.Format("% {0} =", modulo), id)
                .Where(Columns.Action, action)
                .Execute();
        }

        /// <summary>
        /// Reschedules one row by hand. An Add deletes the mapping first, and a Modified on a row
        /// not uploaded becomes Add. Only an Add or an uploaded row is written, so Delete or
        /// Inactive requested for a row never listed is dropped. Message, suppression and
        /// ErrorCount are reset. HashArtikel gets a text naming mod, add or del, where every action
        /// other than Modified and Add reads del.
        /// </summary>
        public static void ReSchedule(DatabaseConnector unicorn, UArtikel uArtikel, UShop shop, ActionValue action, string reason)
        {
            if (uArtikel != null)
            {
                Draderel.Interface.Artikel artikel = uArtikel.ToArtikel();

                if (action == ActionValue.Add)
                {
                    UMapping.DeleteMapping(unicorn, shop, artikel);
                }

                if (action == ActionValue.Modified)
                {
                    if (!UArtikel.IsUploaded(uArtikel))
                    {
                        action = ActionValue.Add;
                    }
                }

                if (action == ActionValue.Add || UArtikel.IsUploaded(uArtikel))
                {
                    UArtikel.Update(unicorn, shop, artikel, uA =>
                    {
                        uA.Action = action;
                        uA.Status = StatusValue.Scheduled;
                        uA.Message = null;
                        uA.SuppressUntil = null;
                        uA.ErrorCount = 0;
                        uA.HashArtikel = $"manually scheduled {(action == ActionValue.Modified ? "mod" : (action == ActionValue.Add ? "add" : "del" ))} by user in gui";
                        // LastCheck is set to a fixed constant date rather than the current time;
                        // HasChanged compares this value with the article's LastChange.
                        uA.LastCheck = DateTime.Parse("1988/07/07 17:48:00");
                        uA.ScheduledReason = reason;
                    }, string.Format("uArtikel.Reshedule({0})", reason ?? "unknown reason by uArtikel.ReShedule()"));
                }
            }
        }

        /// <summary>
        /// Rows with status Uploaded whose action is Inactive or Delete, but whose ShopArtId still
        /// passes IsUploaded, are rescheduled with the given action.
        /// </summary>
        public static void ReScheduleFalseInactive(DatabaseConnector unicorn, UShop shop, ActionValue action, string reason)
        {
            List<UArtikel> uArtikels = UArtikel.GetAllUploadedFromAction(unicorn, shop, new[]
                {
                    ActionValue.Inactive,
                    ActionValue.Delete,
                });

            if(uArtikels != null)
            {
                foreach (UArtikel uArtikel in uArtikels)
                {
                    if (uArtikel.IsUploaded())
                    {
                        ReSchedule(unicorn, uArtikel, shop, action, reason);
                    }
                }
            }
        }
        /// <summary>
        /// The lookup is by the article's ShopId. For Modified, only Uploaded or Scheduled rows are
        /// considered; for other actions, no status is given.
        /// </summary>
        public static void ReSchedule(DatabaseConnector unicorn, Draderel.Interface.Artikel artikel, UShop shop, ActionValue action, string reason)
        {
            UArtikel uArtikel = action == ActionValue.Modified ? UArtikel.GetFromShopId(unicorn, shop, artikel, new StatusValue[] { StatusValue.Uploaded, StatusValue.Scheduled }) : UArtikel.GetFromShopId(unicorn, shop, artikel);

            ReSchedule(unicorn, uArtikel, shop, action, reason);
        }

        /// <summary>
        /// Reschedules every main row of the shop, limited to Uploaded and Scheduled rows for
        /// Modified.
        /// </summary>
        public static void ReSchedule(DatabaseConnector unicorn, UShop shop, ActionValue action, string reason)
        {
            List<UArtikel> uArtikels = action == ActionValue.Modified ? UArtikel.GetAllFromShopId(unicorn, shop, StatusValue.Uploaded, StatusValue.Scheduled) : UArtikel.GetAllFromShopId(unicorn, shop);

            if (uArtikels != null)
            {
                foreach(UArtikel uArtikel in uArtikels)
                {
                    ReSchedule(unicorn, uArtikel, shop, action, reason);
                }
            }
        }
        /// <summary>
        /// Resolves the main row by WawiId and passes it on; nothing happens when there is none.
        /// </summary>
        public static void ReUploadAllOfType(DatabaseConnector unicorn, UShop shop, Draderel.Interface.Artikel artikel, MappingObject subObject, string reason)
        {
            UArtikel uArtikel = UArtikel.GetFromWawiId(unicorn, shop, artikel);

            ReUploadAllOfType(unicorn, shop, uArtikel, subObject, reason);
        }

        /// <summary>
        /// Reschedules the main row as Modified, found again by the ShopId that ToArtikel produces,
        /// then resets every sub-row of the sub-object's type to a scheduled Add.
        /// </summary>
        public static void ReUploadAllOfType(DatabaseConnector unicorn, UShop shop, UArtikel uArtikel, MappingObject subObject, string reason)
        {
            if (uArtikel != null)
            {
                Draderel.Interface.Artikel artikel = uArtikel.ToArtikel();
                ReSchedule(unicorn, artikel, shop, ActionValue.Modified, reason);
                List<UArtikel> uArtikels = GetAllFromType(unicorn, shop, artikel, subObject);

                foreach (UArtikel uA in uArtikels)
                {
                    // Each sub-row is reset on the row itself and saved directly: reset them to
                    // change status and give them hash modification.
                    uA.Action = ActionValue.Add;
                    uA.Status = StatusValue.Scheduled;
                    uA.Message = null;
                    uA.SuppressUntil = null;
                    uA.ErrorCount = 0;
                    uA.ErrorCodes = new List<long>();
                    uA.HashArtikel = string.Format($"{nameof(UArtikel)}.{nameof(ReUploadAllOfType)}()");
                    // Same fixed constant LastCheck date as in ReSchedule.
                    uA.LastCheck = DateTime.Parse("1988/07/07 17:48:00");
                    uA.ScheduledReason = reason;
                    unicorn.Save(uA);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the row has no HashArtikel or does not exist; no row is
        /// created.
        /// </summary>
        public static string GetArtikelHash(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            UArtikel uArtikel = GetOrCreate(unicorn, shop, artikel);
            return uArtikel.HashArtikel ?? string.Empty;
        }

        /// <summary>
        /// True only while SuppressUntil lies in the future; a missing row gives false.
        /// </summary>
        public static bool IsSuppressed(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            UArtikel uArtikel = GetOrCreate(unicorn, shop, artikel);
            return uArtikel.SuppressUntil != null && uArtikel.SuppressUntil > DateTime.Now;
        }

        /// <summary>
        /// Tells whether a scheduled action has become pointless. Delete and Inactive are pointless
        /// for a row not uploaded, and Add for a row that is. Remove, Active and Modified always
        /// answer true, while None and other values answer false.
        /// </summary>
        public static bool ActionNotNeedetAnymore(DatabaseConnector unicorn, UShop shop, Artikel artikel, ActionValue action)
        {
            UArtikel uArtikel = GetOrCreate(unicorn, shop, artikel);

            if (uArtikel == null)
            {
                return false;
            }

            switch(action)
            {
                case ActionValue.Delete:
                case ActionValue.Inactive:
                    {
                        return !(UArtikel.IsUploaded(uArtikel));
                    }
                case ActionValue.Remove:
                case ActionValue.Active:
                case ActionValue.Modified:
                    {
                        return true;
                    }
                case ActionValue.Add:
                    {
                        return UArtikel.IsUploaded(uArtikel);
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// Decides AlreadyUploaded for each image that has a hash and no decision yet. If no
        /// storage row has that hash, the answer is false. Otherwise, each storage row overwrites
        /// the answer in turn, so the last one decides: a WawiPicId of 0 or less gives false, and
        /// any other gives true when an uploaded Add or Modified image sub-row exists for that
        /// WawiPicId under this article and shop.
        /// </summary>
        public static void CheckAlreadyUploadedImages(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            if(artikel.ArtikelBilder != null)
            {
                foreach(ArtikelBild artikelBild in artikel.ArtikelBilder)
                {
                    if (!artikelBild.AlreadyUploaded.HasValue && artikelBild.Hash.HasContent())
                    {
                        List<UStorage> uStorages = unicorn.Select<UStorage>().Where(UStorage.Columns.Hash, artikelBild.Hash).Execute();
                        if (uStorages == null || uStorages.Count == 0)
                        {
                            artikelBild.AlreadyUploaded = false;
                        }
                        else
                        {
                            foreach (var uStorage in uStorages)
                            {
                                if (uStorage.WawiPicId <= 0)
                                {
                                    artikelBild.AlreadyUploaded = false;
                                }
                                else
                                {
                                    artikelBild.AlreadyUploaded = unicorn.Select<UArtikel>()
                                    .Where(Columns.ShopId, shop.Id)
                                    .Where(Columns.Type, typeof(ArtikelBild).Name)
                                    .Where(Columns.WawiArtId, artikel.WawiId)
                                    .Where(Columns.SubWawiArtId, uStorage.WawiPicId)
                                    .Where(Columns.Status, StatusValue.Uploaded)
                                    .WhereOr(Columns.Action, ActionValue.Add, ActionValue.Modified)
                                    .ExecuteFirst() != null;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
