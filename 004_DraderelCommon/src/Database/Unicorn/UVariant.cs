/*
 * Keeps one tVariant row per shop, article variant and optional sub object, holding the upload
 * action, processing status, shop id, stock, price, error history and flags. Sync code asks
 * CheckAction what to do with a variant, calls InProgress before the shop call, then Success or
 * Error afterwards. Row changes made through the state methods go through the private Update
 * overloads, which find the row with GetOrCreate, apply a callback and save it. The Filter methods
 * compare incoming variants and sub objects with stored rows and route them to add, change, rest
 * or delete callbacks. GetAll and the ReSchedule methods read and refill the queue of Scheduled
 * rows. Main-variant rows carry SubSubWawiArtId -1 and the VakoArtikel type name, and most queries
 * also filter on the shop's Playground setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Draderel.Common.Database.Unicorn.Procedures;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Utils;
using Draderel.Interface;
using Draderel.Interface.Exceptions;
using Draderel.Utils;
using ItemError = Draderel.Interface.Exceptions.ItemError;
using UnicornSP = Draderel.Common.Database.Unicorn.Procedures.Unicorn;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// Typed view of one tVariant row. The instance properties read and write the value slots of
    /// the UnicornTable base by Columns index, and the static methods hold the queries and state
    /// changes for these rows.
    /// </summary>
    public sealed class UVariant : UnicornTable
    {
        /// <summary>
        /// Each member's ordinal is the slot index used by this[(int)…] and by RegisterColumns,
        /// which binds it to a database column name. A new column needs both a member here and a
        /// RegisterColumn call.
        /// </summary>
        public enum Columns
        {
            ID,
            Playground,
            WawiArtId,
            SubWawiArtId,
            SubSubWawiArtId,
            ShopArtId,
            ShopId,
            OriginId,
            OriginName,
            OriginBoth,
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
            SuppressUntil,
            ErrorCount,
            ErrorCodes,
            Flags,
            ScheduledReason,
            InactiveReason,
        }

        /// <summary>
        /// Informational markers stored in the Flags column as a ';'-joined list of these names.
        /// WithFlag finds them by substring match on that text.
        /// </summary>
        public enum Flag
        {
            UploadEan,
            EanUploaded,
            UploadReport,
            ReportUploaded,
        }

        #region Static CheckAction, Accept and IsUploaded

        /// <summary>
        /// Decides which shop action a variant needs now and records that decision. The row is
        /// always stamped with LastCheck first. An InProgress row yields None. Otherwise Accept
        /// maps the requested action onto the row's upload state. An accepted action is queued as
        /// Scheduled, while a rejected Pause or Delete is settled locally. The returned value is
        /// the action that was queued, or None.
        /// </summary>
        public static ActionValue CheckAction(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, ActionValue action)
        {
            ActionValue actualAction = ActionValue.None;

            // uVariant is the state read before this call's own writes, and the decisions below
            // use it. Every Update call re-reads the row before saving.
            var uVariant = GetOrCreate(unicorn, shop, vakoArtikel);
            // Stamps LastCheck in its own read-save cycle. A row that did not exist yet is stored
            // here for the first time with the values from Create.
            Update(unicorn, shop, vakoArtikel, variant => variant.LastCheck = vakoArtikel.LastCheck ?? DateTime.Now);

            // A row being processed is left untouched apart from the LastCheck stamp that was
            // already saved.
            if (uVariant.Status == StatusValue.InProgress)
            {
                return ActionValue.None;
            }

            // A failing stored procedure is only logged and does not stop the decision below.
            try
            {
                UnicornSP.SetModScheduled(unicorn, shop.Id, uVariant.WawiArtId);
            }
            catch (Exception exception)
            {
                Log.Warning(exception);
            }

            // A Create request for a Processed row that has never had an action only marks the
            // action as Create and returns None, so nothing is queued on this pass.
            if (action == ActionValue.Create &&
                uVariant.Action == ActionValue.None &&
                uVariant.Status == StatusValue.Processed)
            {
                Update(unicorn, shop, vakoArtikel, variant => variant.Action = ActionValue.Create);
                return actualAction;
            }

            actualAction = Accept(uVariant, action);

            // An accepted action clears the message and the suppression window and sets the row to
            // Scheduled, which is what GetAll picks up.
            if (actualAction != ActionValue.None)
            {
                Update(unicorn, shop, vakoArtikel, variant =>
                {
                    variant.Action = actualAction;
                    variant.Status = StatusValue.Scheduled;
                    variant.ScheduledReason = "UVariant.CheckAction: ActualAction was not <none>";
                    variant.Message = null;
                    variant.SuppressUntil = null;
                });
                return actualAction;
            }

            // This branch is reached only when Accept returned None for Pause, which for a row
            // that is not InProgress means the row is not uploaded. The lambda sets Action to
            // Pause before IsUploaded runs. A row without a shop id therefore becomes Scheduled
            // only if its stored status was not Processed.
            if (action == ActionValue.Pause)
            {
                Update(unicorn, shop, vakoArtikel, variant =>
                {
                    variant.Action = ActionValue.Pause;
                    variant.Status = variant.IsUploaded() ? StatusValue.Scheduled : StatusValue.Processed;
                    variant.Message = null;
                    variant.SuppressUntil = null;
                });
                return actualAction;
            }

            // This branch is reached when Accept returned None for Delete, meaning the row is not
            // uploaded. The row is then removed locally instead of queuing a shop call. Delete
            // removes every row of the parent article whose origin matches, sub-object rows
            // included.
            if (action == ActionValue.Delete)
            {
                if (!uVariant.IsUploaded())
                {
                    Delete(unicorn, shop, vakoArtikel);
                }
                return actualAction;
            }
            return actualAction;
        }

        /// <summary>
        /// Maps a requested action onto the row's upload state. For an uploaded row, Create becomes
        /// Update; Update, Enable and Disable are held back while suppressed; Delete and Pause pass
        /// through. For a row that is not uploaded, every action that needs the item in the shop
        /// becomes Create, and Pause or Delete become None.
        /// </summary>
        private static ActionValue Accept(UVariant uVariant, ActionValue action)
        {
            if (uVariant.Status == StatusValue.InProgress)
            {
                return ActionValue.None;
            }
            if (IsUploaded(uVariant))
            {
                switch (action)
                {
                    // Creating an item that is already in the shop becomes an update.
                    case ActionValue.Create:
                        return ActionValue.Update;
                    case ActionValue.Update:
                        // The suppression window set after a create or an error blocks updates
                        // until it has passed.
                        if (uVariant.SuppressUntil != null && uVariant.SuppressUntil > DateTime.Now)
                        {
                            return ActionValue.None;
                        }
                        return action;
                    case ActionValue.Enable:
                    case ActionValue.Disable:
                        // A pending Update is not replaced by Enable or Disable.
                        if (uVariant.Action == ActionValue.Update)
                            return ActionValue.None;
                        if (uVariant.SuppressUntil != null && uVariant.SuppressUntil > DateTime.Now)
                        {
                            return ActionValue.None;
                        }

                        return action;
                    case ActionValue.Delete:
                    case ActionValue.Pause:
                        return action;
                    default:
                        return ActionValue.None;
                }
            }
            switch (action)
            {
                // There is nothing in the shop to pause.
                case ActionValue.Pause:
                    return ActionValue.None;
                case ActionValue.None:
                case ActionValue.Create:
                case ActionValue.Update:
                case ActionValue.Enable:
                case ActionValue.Disable:
                    return ActionValue.Create;
                // A Delete of a row that is not uploaded yields None, and CheckAction then deletes
                // the row locally.
                default:
                    return ActionValue.None;
            }
        }

        #region IsUploaded

        private bool IsUploaded()
        {
            return IsUploaded(this);
        }

        /// <summary>
        /// A non-empty shop id decides on its own: the row is uploaded only if the id has no
        /// RawPrefix. Without a shop id, action and status decide. Example: Create or None counts
        /// only when Processed. Pause counts unless Processed. Any other action always counts, so
        /// Delete with no shop id, Scheduled or Processed, gives true.
        /// </summary>
        private static bool IsUploaded(UVariant uVariant)
        {
            if (uVariant.ShopArtId.HasContent())
            {
                return !uVariant.ShopArtId.Contains(Artikel.RawPrefix);
            }
            // Without a shop id, a create counts as uploaded only once it has been processed.
            if (uVariant.Action == ActionValue.Create || uVariant.Action == ActionValue.None)
            {
                return uVariant.Status == StatusValue.Processed;
            }
            // Only a finished pause counts as gone here.
            return uVariant.Action != ActionValue.Pause || uVariant.Status != StatusValue.Processed;
        }

        #endregion

        /// <summary>
        /// Finds Processed main rows whose last action was Pause or Delete and re-queues, with the
        /// given action and reason, those that IsUploaded still counts as uploaded. That covers
        /// rows with a real shop id and Delete rows without one. Finished pauses with no shop id or
        /// with a RawPrefix shop id are skipped.
        /// </summary>
        public static void ReScheduleFalseInactive(DatabaseConnector unicorn, UShop shop, ActionValue action, string reason)
        {
            var variants = GetAllUploadedFromAction(unicorn, shop, ActionValue.Pause, ActionValue.Delete);
            if (variants != null)
            {
                foreach (var variant in variants)
                {
                    if (variant.IsUploaded())
                    {
                        ReSchedule(unicorn, variant, shop, action, reason);
                    }
                }
            }
        }

        /// <summary>
        /// The selection and the state change happen entirely inside the named stored procedure.
        /// </summary>
        public static void ReSchedule(DatabaseConnector unicorn)
        {
            unicorn.Execute("draderel_spReScheduleVariant");
        }

        public static void ReScheduleOld(DatabaseConnector unicorn)
        {
            unicorn.Execute("draderel_spReScheduleOldVariant");
        }

        #endregion

        #region Static InProgress, Success and Error

        /// <summary>
        /// Marks the row as being sent to the shop. CheckAction, Accept, Filter and the
        /// Filter&lt;T&gt; overloads skip rows in this state until Success or Error changes it.
        /// </summary>
        public static void InProgress(DatabaseConnector unicorn, UShop shop, VakoArtikel vako)
        {
            Save(unicorn, shop, vako, uVariant =>
            {
                // A row with no action is treated as a create.
                uVariant.Action = uVariant.Action == ActionValue.None ? ActionValue.Create : uVariant.Action;
                uVariant.Status = StatusValue.InProgress;
                // ErrorValue.No clears the Error column (see the ErrorType setter).
                uVariant.ErrorType = ErrorValue.No;
                uVariant.LastCheck = vako.LastCheck ?? DateTime.Now;
            });
        }

        /// <summary>
        /// Makes the same state change for a sub-object row, found by article id, sub-object id,
        /// type name and the variant's origin.
        /// </summary>
        public static void InProgress(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, MappingObject subObject)
        {
            Save(unicorn, shop, vako, subObject, uVariant =>
            {
                uVariant.Action = uVariant.Action == ActionValue.None ? ActionValue.Create : uVariant.Action;
                uVariant.Status = StatusValue.InProgress;
                uVariant.ErrorType = ErrorValue.No;
                uVariant.LastCheck = vako.LastCheck ?? DateTime.Now;
            });
        }

        /// <summary>
        /// Records a finished shop call. The row becomes Processed, its whole error history is
        /// reset, and after Delete or Pause the row loses its shop id together with its mapping and
        /// sub-object rows. After Create, a suppression window starts.
        /// </summary>
        public static void Success(DatabaseConnector unicorn, UShop shop, VakoArtikel vako)
        {
            // Stripping RawPrefix turns the incoming id into a real shop id, which Save's
            // overwrite rule always accepts.
            vako.ShopId = vako.ShopId.Replace(Artikel.RawPrefix, string.Empty);
            Save(unicorn, shop, vako, uVariant =>
            {
                // Resetting to no message, no suppression, a count of 0 and an empty code list
                // means the next Error starts counting repeats from 1.
                uVariant.Status = StatusValue.Processed;
                uVariant.ErrorType = ErrorValue.No;
                uVariant.Message = null;
                uVariant.SuppressUntil = null;
                uVariant.ErrorCount = 0;
                uVariant.ErrorCodes = new List<long>();

                // After a delete or pause the shop id is dropped, so IsUploaded falls back to
                // action and status. Update does not restore a blanked id for these two actions.
                // The variant's mapping and its sub-object rows are removed as well.
                if (uVariant.Action == ActionValue.Delete || uVariant.Action == ActionValue.Pause)
                {
                    uVariant.ShopArtId = null;
                    UMapping.DeleteMapping(unicorn, shop, vako);
                    DeleteSubobjects(unicorn, shop, vako);
                }

                // Status was set to Processed above, so the variant's inactive reason is copied
                // here only for Delete or Pause. Every other action clears it.
                if (uVariant.Action == ActionValue.Delete ||
                    uVariant.Action == ActionValue.Pause ||
                    uVariant.Status == StatusValue.Error ||
                    uVariant.Status == StatusValue.Assert ||
                    uVariant.Status == StatusValue.Inactive)
                {
                    uVariant.InactiveReason = vako.InactiveReason;
                }
                else
                {
                    uVariant.InactiveReason = string.Empty;
                }

                // After a create, Accept turns Update requests into None until the shop's
                // SuppressMinutes have passed.
                if (uVariant.Action == ActionValue.Create)
                {
                    uVariant.SuppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
                }

                uVariant.LastCheck = vako.LastCheck ?? DateTime.Now;
            });
        }

        /// <summary>
        /// Follows the same rules as the main overload, except that no mapping or sub-object rows
        /// are deleted.
        /// </summary>
        public static void Success(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, MappingObject subObject)
        {
            vako.ShopId = vako.ShopId.Replace(Artikel.RawPrefix, string.Empty);

            Save(unicorn, shop, vako, subObject, uVariant =>
            {
                uVariant.Status = StatusValue.Processed;
                uVariant.ErrorType = ErrorValue.No;
                uVariant.Message = null;
                uVariant.SuppressUntil = null;
                uVariant.ErrorCount = 0;
                uVariant.ErrorCodes = new List<long>();

                if (uVariant.Action == ActionValue.Delete || uVariant.Action == ActionValue.Pause)
                {
                    uVariant.ShopArtId = null;
                }

                if (uVariant.Action == ActionValue.Delete ||
                    uVariant.Action == ActionValue.Pause ||
                    uVariant.Status == StatusValue.Error ||
                    uVariant.Status == StatusValue.Assert ||
                    uVariant.Status == StatusValue.Inactive)
                {
                    uVariant.InactiveReason = vako.InactiveReason;
                }
                else
                {
                    uVariant.InactiveReason = string.Empty;
                }

                if (uVariant.Action == ActionValue.Create)
                {
                    uVariant.SuppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
                }

                uVariant.LastCheck = vako.LastCheck ?? DateTime.Now;
            });
        }

        #region Error

        /// <summary>
        /// Any error of type Assert makes the whole set an Assert. The message is the joined text
        /// of all errors, and the codes are their Code values.
        /// </summary>
        public static void Error(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, List<ItemError> errors, bool setAdd = false)
        {
            var error = errors.Exists(e => e.Type == ErrorValue.Assert) ? ErrorValue.Assert : ErrorValue.Error;
            Error(unicorn, shop, vako, error, errors.AsString(), errors.Map(e => e.Code), setAdd);
        }

        /// <summary>
        /// Records a failed shop call. The row is requeued as Scheduled, or parked as Assert or
        /// Inactive. The repeat counter and the suppression grow while the same cleaned message
        /// keeps coming back.
        /// </summary>
        public static void Error(DatabaseConnector unicorn, UShop shop, VakoArtikel vako,
            ErrorValue error, string message, List<long> errorCodes, bool setAdd = false)
        {
            // Only a plain Error outside setAdd gets the shop's normal suppression window. Assert,
            // Inactive and setAdd errors get none, unless the repeat rule below sets one.
            DateTime? suppressUntil = null;
            if (error == ErrorValue.Error && !setAdd)
            {
                suppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
            }

            var noRetry = false;
            if (errorCodes != null)
            {
                // For each code, every occurrence of its digits is cut from the message, then one
                // leading ':' and the surrounding blanks are removed. Example: code 123 and
                // message "123: Price missing" give ": Price missing", then " Price missing", then
                // "Price missing".
                foreach (var errorCode in errorCodes)
                {
                    ExceptionUtils.DoCatched(() => message = message.Replace(errorCode.ToString(), string.Empty), false);
                    ExceptionUtils.DoCatched(() =>
                    {
                        if (message.Length > 0 && message[0] == ':')
                        {
                            message = message.Substring(1);
                        }
                    }, false);

                    ExceptionUtils.DoCatched(() => message = message.Trim(), false);

                    try
                    {
                        // ArticleNotActiveForThisShop makes the row Inactive instead of Scheduled.
                        // A failure while reading that code is ignored and leaves noRetry
                        // unchanged.
                        if (errorCode == ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.Code)
                        {
                            noRetry = true;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            Save(unicorn, shop, vako, uVariant =>
            {
                // A missing stored message reads as an empty string. Both sides of the comparisons
                // below are already cleaned messages, because the stored one was cleaned when it
                // was written.
                var previousMessage = uVariant.Message ?? string.Empty;
                // The same message with an old ErrorCount above 6 (the eighth identical failure in
                // a row) clears the action. Otherwise an existing action is kept, with Enable or
                // Disable raised to Update. A missing action, or setAdd, gives Create.
                uVariant.Action = (message.Equals(previousMessage) && uVariant.ErrorCount > 6) ?
                    ActionValue.None : uVariant.Action != ActionValue.None && !setAdd ?
                        (uVariant.Action != ActionValue.Enable && uVariant.Action != ActionValue.Disable) ? uVariant.Action : ActionValue.Update : ActionValue.Create;
                // Assert and Inactive errors keep their own status, and
                // ArticleNotActiveForThisShop also parks the row as Inactive. Everything else is
                // requeued as Scheduled.
                uVariant.Status = (error == ErrorValue.Assert) ? StatusValue.Assert :
                    (error == ErrorValue.Inactive) ? StatusValue.Inactive :
                        (noRetry) ? StatusValue.Inactive : StatusValue.Scheduled;
                uVariant.ErrorType = error;
                uVariant.Message = message;
                // ErrorCount still holds the old value here. From the fifth identical failure in a
                // row (old count 4) the row is suppressed for one day instead of the shop's
                // minutes.
                uVariant.SuppressUntil = message.Equals(previousMessage) && uVariant.ErrorCount > 3 ? DateTime.Now.AddDays(1) : suppressUntil;
                // The counter grows only while the message repeats. A different message restarts
                // it at 1.
                uVariant.ErrorCount = message.Equals(previousMessage) ? uVariant.ErrorCount + 1 : 1;
                uVariant.ErrorCodes = errorCodes;
                uVariant.LastCheck = vako.LastCheck ?? DateTime.Now;
                // Status is now Assert, Inactive or Scheduled. The inactive reason is therefore
                // copied for Assert and Inactive rows and for Delete or Pause actions, and cleared
                // for a Scheduled row with any other action.
                if (uVariant.Action == ActionValue.Delete || uVariant.Action == ActionValue.Pause ||
                    uVariant.Status == StatusValue.Error || uVariant.Status == StatusValue.Assert || uVariant.Status == StatusValue.Inactive)
                {
                    uVariant.InactiveReason = vako.InactiveReason;
                }
                else
                {
                    uVariant.InactiveReason = string.Empty;
                }
            });
        }

        /// <summary>
        /// Applies the same Assert-or-Error choice as the main overload, for a sub-object row.
        /// </summary>
        public static void Error(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, MappingObject subObject, List<ItemError> errors, bool setAdd = false)
        {
            var error = errors.Exists(e => e.Type == ErrorValue.Assert) ? ErrorValue.Assert : ErrorValue.Error;
            Error(unicorn, shop, vako, subObject, error, errors.AsString(),errors.Map(e => e.Code), setAdd);
        }

        /// <summary>
        /// Applies the same cleaning, action, status, suppression and counting rules as the main
        /// overload, to the sub-object row found through the sub object's id and type.
        /// </summary>
        public static void Error(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, MappingObject subObject,
            ErrorValue error, string message, List<long> errorCodes, bool setAdd = false)
        {
            DateTime? suppressUntil = null;
            if (error == ErrorValue.Error && !setAdd)
            {
                suppressUntil = DateTime.Now.AddMinutes(shop.SuppressMinutes);
            }

            var noRetry = false;
            if (errorCodes != null)
            {
                foreach (var errorCode in errorCodes)
                {
                    ExceptionUtils.DoCatched(() => message = message.Replace(errorCode.ToString(), string.Empty), false);
                    ExceptionUtils.DoCatched(() =>
                    {
                        if (message.Length > 0 && message[0] == ':')
                        {
                            message = message.Substring(1);
                        }
                    }, false);

                    ExceptionUtils.DoCatched(() => message = message.Trim(), false);

                    try
                    {
                        if (errorCode == ItemError.Artikel.Allgemeines.ArticleNotActiveForThisShop.Code)
                        {
                            noRetry = true;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            Save(unicorn, shop, vako, subObject, uVariant =>
            {
                var previousMessage = uVariant.Message ?? string.Empty;
                uVariant.Action = (message.Equals(previousMessage) && uVariant.ErrorCount > 6) ?
                    ActionValue.None : uVariant.Action != ActionValue.None && !setAdd ?
                        uVariant.Action != ActionValue.Enable && uVariant.Action != ActionValue.Disable ? uVariant.Action : ActionValue.Update : ActionValue.Create;
                uVariant.Status = (error == ErrorValue.Assert) ? StatusValue.Assert :
                    (error == ErrorValue.Inactive) ? StatusValue.Inactive :
                        (noRetry) ? StatusValue.Inactive : StatusValue.Scheduled;
                uVariant.ErrorType = error;
                uVariant.Message = message;
                uVariant.SuppressUntil = message.Equals(previousMessage) && uVariant.ErrorCount > 3 ? DateTime.Now.AddDays(1) : suppressUntil;
                uVariant.ErrorCount = message.Equals(previousMessage) ? uVariant.ErrorCount + 1 : 1;
                uVariant.ErrorCodes = errorCodes;
                uVariant.LastCheck = vako.LastCheck ?? DateTime.Now;
                if (uVariant.Action == ActionValue.Delete || uVariant.Action == ActionValue.Pause ||
                    uVariant.Status == StatusValue.Error || uVariant.Status == StatusValue.Assert || uVariant.Status == StatusValue.Inactive)
                {
                    uVariant.InactiveReason = vako.InactiveReason;
                }
                else
                {
                    uVariant.InactiveReason = string.Empty;
                }
            });
        }
        #endregion

        #endregion

        #region InfoTags

        /// <summary>
        /// Flags is a set, so adding a flag that is already there changes nothing. A given
        /// suppressUntil replaces the stored window, and a null one leaves it as it is. The row is
        /// saved, and created if missing.
        /// </summary>
        public static void AddFlag(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, Flag tag, DateTime? suppressUntil)
        {
            Update(unicorn, shop, vako, uVariant =>
            {
                uVariant.Flags = uVariant.Flags.Update(o => o.Add(tag));
                uVariant.LastCheck = vako.LastCheck ?? DateTime.Now;
                if (suppressUntil.HasValue)
                {
                    uVariant.SuppressUntil = suppressUntil;
                }
            });
        }

        /// <summary>
        /// Reads the flag through Update, so the row is also saved and, when it did not exist,
        /// created with the initial values from Create.
        /// </summary>
        public static bool HasFlag(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, Flag tag)
        {
            var hasTag = false;
            Update(unicorn, shop, vako, uVariant =>
            {
                hasTag = uVariant.Flags.Contains(tag);
            });
            return hasTag;
        }

        public static void ClearFlag(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, Flag tag)
        {
            Update(unicorn, shop, vako, uVariant =>
            {
                // Removing a flag that is not set leaves the set unchanged, but the row is still
                // saved.
                uVariant.Flags = uVariant.Flags.Update(o => o.Remove(tag));
            });
        }

        public static void ClearFlags(DatabaseConnector unicorn, UShop shop, VakoArtikel vako)
        {
            Update(unicorn, shop, vako, uVariant =>
            {
                uVariant.Flags = new HashSet<Flag>();
            });
        }

        /// <summary>
        /// Matches rows of the shop regardless of Playground, type or sub-object id. With
        /// considerSuppressDate, the raw pieces form AND (SuppressUntil IS NULL OR SuppressUntil
        /// &lt;= GETDATE()), which keeps only rows whose suppression has run out.
        /// </summary>
        public static List<UVariant> WithFlag(DatabaseConnector unicorn, UShop shop, Flag flag, bool considerSuppressDate = false)
        {
            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Flags, "like", "%{0}%".Fmt(flag));

            if (considerSuppressDate)
            {
                selectAction
                    .WhereRaw("AND (", Columns.SuppressUntil, "IS NULL")
                    .WhereRaw("OR", Columns.SuppressUntil, "<= GETDATE())");
            }

            return selectAction.Execute();
        }

        /// <summary>
        /// Searches the shop's rows. Codes are matched by substring in the JSON text, so code 12
        /// also matches 123.
        /// </summary>
        public static List<UVariant> WithError(DatabaseConnector unicorn, UShop shop, ItemError error)
        {
            return unicorn.Select<UVariant>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.ErrorCodes, "like", "%{0}%".Fmt(error.Code))
                .Execute();
        }

        /// <summary>
        /// Matches any stored message that contains the given text. The suppression filter works as
        /// in WithFlag.
        /// </summary>
        public static List<UVariant> WithError(DatabaseConnector unicorn, UShop shop, string errorMessage, bool considerSuppressDate = false)
        {
            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Message, "like", "%{0}%".Fmt(errorMessage));

            if (considerSuppressDate)
            {
                selectAction
                    .WhereRaw("AND (", Columns.SuppressUntil, "IS NULL")
                    .WhereRaw("OR", Columns.SuppressUntil, "<= GETDATE())");
            }

            return selectAction.Execute();
        }

        /// <summary>
        /// Uses two separate saves. Adding first means the row never lacks both flags in between.
        /// When from equals to, the flag ends up removed.
        /// </summary>
        public static void ReplaceFlag(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, Flag from, Flag to, DateTime? suppressUntil)
        {
            AddFlag(unicorn, shop, vako, to, suppressUntil);
            ClearFlag(unicorn, shop, vako, from);
        }

        #endregion

        #region Static Save

        /// <summary>
        /// Common part of InProgress, Success and Error. It copies the shop id, stock, price and
        /// next-check date from the incoming variant, then lets the caller's callback set action,
        /// status and error fields.
        /// </summary>
        private static void Save(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, Action<UVariant> onVakoArtikel)
        {
            Update(unicorn, shop, vako, uVariant =>
            {
                // A stored real shop id is never replaced by a RawPrefix one. The incoming id wins
                // only if nothing is stored, the stored id is prefixed, or the incoming id is not.
                // Example: stored 4711 with incoming RawPrefix+4711 keeps 4711.
                if (!uVariant.ShopArtId.HasContent() || uVariant.ShopArtId.Contains(Artikel.RawPrefix) || !vako.ShopId.Contains(Artikel.RawPrefix))
                {
                    uVariant.ShopArtId = vako.ShopId;
                }
                uVariant.LastCheck = vako.LastCheck ?? DateTime.Now;
                // If Lagerbestand has a fraction, Convert.ToInt64 rounds it to the nearest whole
                // number (halves to even) for the integer Bestand column.
                uVariant.Bestand = Convert.ToInt64(vako.Lagerbestand);
                // SonderpreisDatum becomes LatestNextCheck, which HasChanged treats as due once
                // that moment has passed.
                uVariant.LatestNextCheck = vako.SonderpreisDatum;
                uVariant.FinalPreis = vako.FinalPreis;

                onVakoArtikel(uVariant);
            });
        }

        /// <summary>
        /// Marks the variant Processed with no message while writing its full identity and current
        /// values.
        /// </summary>
        public static void Save(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            SaveStatus(unicorn, shop, vakoArtikel, StatusValue.Processed, null);
        }

        /// <summary>
        /// Writes the variant's action, ids, origin, shop id, stock and price together with the
        /// given status and message. Error fields are kept as stored.
        /// </summary>
        public static void SaveStatus(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, StatusValue status, string message)
        {
            Update(unicorn, shop, vakoArtikel, uVariant =>
            {
                uVariant.Action = vakoArtikel.Action;
                // These self-assignments re-write the columns through their setters. For example,
                // a null ErrorCodes column reads as an empty list and is written back as [].
                uVariant.ErrorCodes = uVariant.ErrorCodes;
                uVariant.ErrorCount = uVariant.ErrorCount;
                uVariant.SuppressUntil = uVariant.SuppressUntil;
                uVariant.ErrorType = uVariant.ErrorType;
                // The row's article and variant ids are realigned with the incoming variant on
                // every call.
                uVariant.WawiArtId = vakoArtikel.Parent.WawiId;
                uVariant.SubWawiArtId = vakoArtikel.WawiId;
                if (!uVariant.ShopArtId.HasContent() || uVariant.ShopArtId.Contains(Artikel.RawPrefix) || !vakoArtikel.ShopId.Contains(Artikel.RawPrefix))
                {
                    uVariant.ShopArtId = vakoArtikel.ShopId;
                }
                // The origin columns are the text forms of the variant's properties.
                // GetFromEigenschaften and the Delete and ForAll queries match on OriginId and
                // OriginName.
                uVariant.OriginId = vakoArtikel.Eigenschaften.ToString(Interface.Info.ID);
                uVariant.OriginName = vakoArtikel.Eigenschaften.ToString(Interface.Info.Name);
                uVariant.OriginBoth = vakoArtikel.Eigenschaften.ToString(Interface.Info.Both);
                uVariant.Status = status;
                // The message is replaced, so a null message clears an earlier one.
                uVariant.Message = message;
                uVariant.LastCheck = vakoArtikel.LastCheck ?? DateTime.Now;
                uVariant.LatestNextCheck = vakoArtikel.SonderpreisDatum;
                uVariant.Bestand = Convert.ToInt64(vakoArtikel.Lagerbestand);
                uVariant.FinalPreis = vakoArtikel.FinalPreis;
            });
        }

        /// <summary>
        /// Single write path for main rows. It looks the row up, lets the callback change it,
        /// restores a shop id the callback blanked, and saves.
        /// </summary>
        private static void Update(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, Action<UVariant> onVariant)
        {
            var uVariant = GetOrCreate(unicorn, shop, vakoArtikel);
            // Snapshot of the shop id before the callback, used for the restore rule below.
            var shopId = uVariant.ShopArtId;
            onVariant(uVariant);
            // If the callback emptied a previously set shop id, the old id is put back unless the
            // action is now Delete or Pause. Success relies on this exception to drop the id after
            // a delete or pause.
            if (shopId.HasContent() && !uVariant.ShopArtId.HasContent() &&
                uVariant.Action != ActionValue.Delete && uVariant.Action != ActionValue.Pause)
            {
                if (!uVariant.ShopArtId.HasContent() || uVariant.ShopArtId.Contains(Artikel.RawPrefix) || !shopId.Contains(Artikel.RawPrefix))
                {
                    uVariant.ShopArtId = shopId;
                }
            }
            // Saving is what stores a row that came from Create.
            unicorn.Save(uVariant);
        }

        /// <summary>
        /// Looks the row up in order: by exact article and variant ids, then by origin properties
        /// under the same article, then as a new unsaved row. It never returns null, and a new row
        /// is stored only when a caller saves it.
        /// </summary>
        public static UVariant GetOrCreate(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            return GetFromWawiId(unicorn, shop, vakoArtikel, null) ??
                GetFromEigenschaften(unicorn, shop, vakoArtikel) ??
                Create(unicorn, shop, vakoArtikel);
        }

        /// <summary>
        /// Marks a sub-object row Processed and keeps the variant's LastCheck as its check time.
        /// </summary>
        public static void Save(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, MappingObject subObject)
        {
            SaveStatus(unicorn, shop, vakoArtikel, subObject, StatusValue.Processed, null, vakoArtikel.LastCheck);
        }

        /// <summary>
        /// Passes no check time, so the overload below stores null in LastCheck.
        /// </summary>
        public static void SaveStatus(DatabaseConnector unicorn, UShop shop, 
            VakoArtikel vakoArtikel, MappingObject subObject, StatusValue status, string message)
        {
            SaveStatus(unicorn, shop, vakoArtikel, subObject, status, message, null);
        }


        /// <summary>
        /// Writes status, message, shop id, check time, next-check date, stock and price on the
        /// sub-object row. The shop id follows the same overwrite rule as for main rows, using the
        /// sub object's id.
        /// </summary>
        public static void SaveStatus(DatabaseConnector unicorn, UShop shop,
            VakoArtikel vakoArtikel, MappingObject subObject, StatusValue status, string message, DateTime? lastCheck)
        {
            Update(unicorn, shop, vakoArtikel, subObject, uVariant =>
            {
                uVariant.Status = status;
                uVariant.Message = message;
                if (!uVariant.ShopArtId.HasContent() || uVariant.ShopArtId.Contains(Artikel.RawPrefix) || !subObject.ShopId.Contains(Artikel.RawPrefix))
                {
                    uVariant.ShopArtId = subObject.ShopId;
                }
                // Stored as given, null included, unlike the main-variant writes, which fall back
                // to the current time.
                uVariant.LastCheck = lastCheck;
                uVariant.LatestNextCheck = vakoArtikel.SonderpreisDatum;
                uVariant.Bestand = Convert.ToInt64(vakoArtikel.Lagerbestand);
                uVariant.FinalPreis = vakoArtikel.FinalPreis;
            });
        }

        /// <summary>
        /// Sub-object counterpart of the private Save. The shop id comes from the sub object, while
        /// time, stock and price come from the variant.
        /// </summary>
        private static void Save(DatabaseConnector unicorn, UShop shop, VakoArtikel vako, MappingObject subObject, Action<UVariant> onVakoArtikel)
        {
            Update(unicorn, shop, vako, subObject, uVariant =>
            {
                if (!uVariant.ShopArtId.HasContent() || uVariant.ShopArtId.Contains(Artikel.RawPrefix) || !subObject.ShopId.Contains(Artikel.RawPrefix))
                {
                    uVariant.ShopArtId = subObject.ShopId;
                }
                uVariant.LastCheck = vako.LastCheck ?? DateTime.Now;
                uVariant.Bestand = Convert.ToInt64(vako.Lagerbestand);
                uVariant.LatestNextCheck = vako.SonderpreisDatum;
                uVariant.FinalPreis = vako.FinalPreis;

                onVakoArtikel(uVariant);
            });
        }

        /// <summary>
        /// Unlike the main-variant Update, this overload does not restore a shop id that the
        /// callback blanked.
        /// </summary>
        private static void Update(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, MappingObject subObject, Action<UVariant> onVariant)
        {
            var uVariant = GetOrCreate(unicorn, shop, vakoArtikel, subObject);
            onVariant(uVariant);
            unicorn.Save(uVariant);
        }

        /// <summary>
        /// Looks up the sub-object row by article id, sub-object id, type name and origin. If none
        /// matches, it builds a new unsaved row.
        /// </summary>
        private static UVariant GetOrCreate(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, MappingObject subObject)
        {
            return GetFromEigenschaftenAndWawiId(unicorn, shop, vakoArtikel, subObject) ??
                Create(unicorn, shop, vakoArtikel, subObject);
        }

        #endregion
        #region Static Delete

        /// <summary>
        /// Removes every row of the shop, in both Playground modes and of every type.
        /// </summary>
        public static void Purge(DatabaseConnector unicorn, UShop shop)
        {
            unicorn.Delete<UVariant>()
                .Where(Columns.ShopId, shop.Id)
                .Execute();
        }

        /// <summary>
        /// Removes every row of the article in this shop and Playground mode, main and sub-object
        /// rows alike.
        /// </summary>
        public static void Delete(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            unicorn.Delete<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Execute();
        }

        /// <summary>
        /// Removes rows of the parent article whose type is not VakoArtikel and whose origin ID or
        /// name matches this variant. These are the sub-object rows that hang under it.
        /// </summary>
        public static void DeleteSubobjects(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            unicorn.Delete<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                .Where(Columns.Type, "!=", typeof(VakoArtikel).Name)
                .Where("AND (", Columns.OriginId, vakoArtikel.Eigenschaften.ToString(Interface.Info.ID))
                .Where("OR", Columns.OriginName, "=", vakoArtikel.Eigenschaften.ToString(Interface.Info.Name), ")")
                .Execute();
        }

        /// <summary>
        /// Removes the variant's rows, matched by origin ID or name. A variant without properties
        /// gets no origin filter, so every row of the parent article in this shop and mode is
        /// removed.
        /// </summary>
        public static void Delete(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var deleteAction = unicorn.Delete<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId);
            if (vakoArtikel.Eigenschaften != null && vakoArtikel.Eigenschaften.Count > 0)
            {
                deleteAction.Where("AND (", Columns.OriginId, vakoArtikel.Eigenschaften.ToString(Interface.Info.ID))
                    .Where("OR", Columns.OriginName, "=", vakoArtikel.Eigenschaften.ToString(Interface.Info.Name), ")");
            }
            deleteAction.Execute();
        }

        /// <summary>
        /// Removes the one sub-object row identified by the sub object's id under this variant's
        /// article and origin.
        /// </summary>
        public static void Delete(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, MappingObject subObject)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            unicorn.Delete<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                .Where(Columns.SubSubWawiArtId, subObject.WawiId)
                .Where("AND (", Columns.OriginId, vakoArtikel.Eigenschaften.ToString(Interface.Info.ID))
                .Where("Or", Columns.OriginName, "=", vakoArtikel.Eigenschaften.ToString(Interface.Info.Name), ")")
                .Execute();
        }
        #endregion

        /// <summary>
        /// Runs a callback for each main-variant row of the article that has one of the given
        /// statuses.
        /// </summary>
        public static void ForAll(DatabaseConnector unicorn, UShop shop, Artikel artikel, Action<UVariant> onAction, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name);
            selectAction.WhereOr(Columns.Status, status);

            var successList = new List<UVariant>();
            // Rows are collected first, so onAction runs only after the select has finished.
            selectAction.Execute(uVariant =>
            {
                successList.Add(uVariant);
                return true;
            }, exception => true);

            foreach (var uVariant in successList)
            {
                // A failing callback is logged at verbose level, and the remaining rows are still
                // processed.
                try
                {
                    onAction(uVariant);
                }
                catch (Exception exception)
                {
                    Log.Verbose(exception);
                }
            }
        }

        /// <summary>
        /// Counts the same set of rows that ForAll visits for these arguments.
        /// </summary>
        public static long Count(DatabaseConnector unicorn, UShop shop, Artikel artikel, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var countAction = unicorn.AggregateFunction<UVariant>()
                .Count(Columns.ID)
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name);
            countAction.WhereOr(Columns.Status, status);

            return countAction.ExecuteInt64();
        }

        /// <summary>
        /// Counts the article's main-variant rows that are in the shop by action and status alone,
        /// ignoring ShopArtId. The first query counts Processed rows whose action is not Pause,
        /// Delete or None. The second counts Scheduled rows with any other action than Create,
        /// None, Pause or Delete, such as Update, Enable or Disable. The result is the sum of both.
        /// </summary>
        public static long CountUploaded(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var countUploaded1 = unicorn.AggregateFunction<UVariant>()
                .Count(Columns.ID)
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name)
                .Where(Columns.Status, StatusValue.Processed)
                .Where(Columns.Action, "!=", ActionValue.Pause)
                .Where(Columns.Action, "!=", ActionValue.Delete)
                .Where(Columns.Action, "!=", ActionValue.None);

            var countUploaded2 = unicorn.AggregateFunction<UVariant>()
                .Count(Columns.ID)
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name)
                .Where(Columns.Status, StatusValue.Scheduled)
                .Where(Columns.Action, "!=", ActionValue.Create)
                .Where(Columns.Action, "!=", ActionValue.None)
                .Where(Columns.Action, "!=", ActionValue.Pause)
                .Where(Columns.Action, "!=", ActionValue.Delete);
            
            return countUploaded1.ExecuteInt64() + countUploaded2.ExecuteInt64();
        }

        /// <summary>
        /// Runs a callback for each row of type T under this variant's article and origin that has
        /// one of the given statuses. Callbacks are collected first and their errors are handled as
        /// in the main ForAll.
        /// </summary>
        public static void ForAll<T>(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, Action<UVariant> onAction, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .Where("AND (", Columns.OriginId, vakoArtikel.Eigenschaften.ToString(Interface.Info.ID))
                .Where("Or", Columns.OriginName, "=", vakoArtikel.Eigenschaften.ToString(Interface.Info.Name), ")")
                .Where(Columns.Type, typeof(T).Name);
            selectAction.WhereOr(Columns.Status, status);

            var successList = new List<UVariant>();
            selectAction.Execute(uVariant =>
            {
                successList.Add(uVariant);
                return true;
            }, exception => true);

            foreach (var uVariant in successList)
            {
                try
                {
                    onAction(uVariant);
                }
                catch (Exception exception)
                {
                    Log.Verbose(exception);
                }
            }
        }

        /// <summary>
        /// Counts the rows that ForAll&lt;T&gt; would visit.
        /// </summary>
        public static long Count<T>(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var countAction = unicorn.AggregateFunction<UVariant>()
                .Count(Columns.ID)
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .Where("AND (", Columns.OriginId, vakoArtikel.Eigenschaften.ToString(Interface.Info.ID))
                .Where("Or", Columns.OriginName, "=", vakoArtikel.Eigenschaften.ToString(Interface.Info.Name), ")")
                .Where(Columns.Type, typeof(T).Name);
            countAction.WhereOr(Columns.Status, status);

            return countAction.ExecuteInt64();
        }

        #region Create, Get and Update

        /// <summary>
        /// Builds an unsaved main row from the variant. SubSubWawiArtId -1 marks a main-variant
        /// row, and every main-row query filters on that value.
        /// </summary>
        private static UVariant Create(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);
            var uVariant = new UVariant
            {
                Playground = shopSettings.UsePlayground,
                WawiArtId = vakoArtikel.Parent.WawiId,
                SubWawiArtId = vakoArtikel.WawiId,
                SubSubWawiArtId = -1,
                ShopArtId = vakoArtikel.ShopId,
                ShopId = shop.Id,
                OriginId = vakoArtikel.Eigenschaften.ToString(Interface.Info.ID),
                OriginName = vakoArtikel.Eigenschaften.ToString(Interface.Info.Name),
                OriginBoth = vakoArtikel.Eigenschaften.ToString(Interface.Info.Both),
                Type = typeof(VakoArtikel).Name,
                // No action yet: IsUploaded would read a missing one as Delete, an uploaded row.
                Action = ActionValue.None,
            };
            return uVariant;
        }

        /// <summary>
        /// Builds an unsaved sub-object row. ShopArtId starts as the sub object's shop id and Type
        /// as its runtime type name, which GetFromEigenschaftenAndWawiId matches later.
        /// </summary>
        private static UVariant Create(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, MappingObject subObject)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);
            var uVariant = new UVariant
            {
                Playground = shopSettings.UsePlayground,
                WawiArtId = vakoArtikel.Parent.WawiId,
                SubWawiArtId = vakoArtikel.WawiId,
                SubSubWawiArtId = subObject.WawiId,
                ShopArtId = subObject.ShopId,
                ShopId = shop.Id,
                Type = subObject.GetType().Name,
                OriginId = vakoArtikel.Eigenschaften.ToString(Interface.Info.ID),
                OriginName = vakoArtikel.Eigenschaften.ToString(Interface.Info.Name),
                OriginBoth = vakoArtikel.Eigenschaften.ToString(Interface.Info.Both),
            };
            return uVariant;
        }

        /// <summary>
        /// A null status array, as passed by GetOrCreate, skips the status filter. Otherwise the
        /// row must have one of the given statuses. The first match is returned, or null when there
        /// is none.
        /// </summary>
        public static UVariant GetFromWawiId(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);
            
            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.SubWawiArtId, vakoArtikel.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof (VakoArtikel).Name);
            if (status != null)
            {
                selectAction.WhereOr(Columns.Status, status);
            }
            return selectAction.ExecuteFirst();
        }

        /// <summary>
        /// With include the rows must have one of the given statuses; without it they must have
        /// none of them.
        /// </summary>
        public static List<UVariant> GetAllFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel, bool include, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);
            
            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof (VakoArtikel).Name);
            var column = include ? "=" : "!=";
            selectAction.WhereOr(Columns.Status, column, status);

            return selectAction.Execute();
        }

        /// <summary>
        /// Returns Processed main-type rows of the shop with one of the given actions. Sub-object
        /// ids are not filtered. ReScheduleFalseInactive calls it with Pause and Delete.
        /// </summary>
        public static List<UVariant> GetAllUploadedFromAction(DatabaseConnector unicorn, UShop shop, params ActionValue[] action)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name)
                .Where(Columns.Status, StatusValue.Processed);
            if (action != null)
            {
                selectAction.WhereOr(Columns.Action, action);
            }

            return selectAction.Execute();
        }

        /// <summary>
        /// Returns main-variant rows that carry a non-empty InactiveReason, for one article or,
        /// when artikel is null, for the whole shop.
        /// </summary>
        public static List<UVariant> GetAllInactiveFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name);
            if (artikel != null)
            {
                selectAction.Where(Columns.WawiArtId, artikel.WawiId);
            }
            selectAction
                .WhereRaw("AND (", Columns.InactiveReason, "IS NOT NULL")
                .WhereRaw("AND", Columns.InactiveReason, "!= '')");

            return selectAction.Execute();
        }

        /// <summary>
        /// Variants with an error (ErrorValue.Error) that still carries a message; of all articles
        /// of the shop when artikel is null.
        /// </summary>
        public static List<UVariant> GetAllErrorFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel = null)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name)
                .Where(Columns.Error, ErrorValue.Error);
            if (artikel != null)
            {
                selectAction.Where(Columns.WawiArtId, artikel.WawiId);
            }
            selectAction
                .WhereRaw("AND (", Columns.Message, "IS NOT NULL")
                .WhereRaw("AND", Columns.Message, "!= '')");

            return selectAction.Execute();
        }

        /// <summary>
        /// Returns main-variant rows whose Error column holds ErrorValue.Inactive and that carry a
        /// message, for one article or the whole shop.
        /// </summary>
        public static List<UVariant> GetAllAssertsFromWawiId(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name)
                .Where(Columns.Error, ErrorValue.Inactive);
            if (artikel != null)
            {
                selectAction.Where(Columns.WawiArtId, artikel.WawiId);
            }
            selectAction
                .WhereRaw("AND (", Columns.Message, "IS NOT NULL")
                .WhereRaw("AND", Columns.Message, "!= '')");

            return selectAction.Execute();
        }

        /// <summary>
        /// Finds a main row by shop id through up to four queries. The first is the exact id. For a
        /// real incoming id, the second is RawPrefix+id in this shop and the third is RawPrefix+id
        /// in any shop. For a prefixed incoming id, the last is the id without the prefix. Example:
        /// incoming X with stored RawPrefix+X is found by the second query.
        /// </summary>
        private static UVariant GetFromShopId(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopArtId, vakoArtikel.ShopId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name);
            if (status != null)
            {
                selectAction.WhereOr(Columns.Status, status);
            }
            var result = selectAction.ExecuteFirst();
            if (result == null)
            {
                // The two prefixed queries run only for a real (non-prefixed) incoming id.
                if (vakoArtikel.ShopId != null && !vakoArtikel.ShopId.Contains(Artikel.RawPrefix))
                {
                    selectAction = unicorn.Select<UVariant>()
                        .Where(Columns.Playground, shopSettings.UsePlayground)
                        .Where(Columns.SubSubWawiArtId, -1)
                        .Where(Columns.ShopArtId, string.Format("{0}{1}", Artikel.RawPrefix, vakoArtikel.ShopId))
                        .Where(Columns.ShopId, shop.Id)
                        .Where(Columns.Type, typeof(VakoArtikel).Name);
                    if (status != null)
                    {
                        selectAction.WhereOr(Columns.Status, status);
                    }
                    result = selectAction.ExecuteFirst();
                    if (result == null)
                    {
                        // This query has no shop filter, so it can return a prefixed row of
                        // another shop.
                        selectAction = unicorn.Select<UVariant>()
                            .Where(Columns.Playground, shopSettings.UsePlayground)
                            .Where(Columns.SubSubWawiArtId, -1)
                            .Where(Columns.ShopArtId, string.Format("{0}{1}", Artikel.RawPrefix, vakoArtikel.ShopId))
                            .Where(Columns.Type, typeof(VakoArtikel).Name);
                        if (status != null)
                        {
                            selectAction.WhereOr(Columns.Status, status);
                        }
                        result = selectAction.ExecuteFirst();
                    }

                }
                // This query runs only for a prefixed incoming id and searches for its real form.
                if (result == null && vakoArtikel.ShopId != null && vakoArtikel.ShopId.Contains(Artikel.RawPrefix))
                {
                    selectAction = unicorn.Select<UVariant>()
                        .Where(Columns.Playground, shopSettings.UsePlayground)
                        .Where(Columns.SubSubWawiArtId, -1)
                        .Where(Columns.ShopArtId, vakoArtikel.ShopId.Replace(Artikel.RawPrefix, string.Empty))
                        .Where(Columns.ShopId, shop.Id)
                        .Where(Columns.Type, typeof(VakoArtikel).Name);
                    if (status != null)
                    {
                        selectAction.WhereOr(Columns.Status, status);
                    }
                    result = selectAction.ExecuteFirst();
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the article's main row whose OriginId or OriginName equals the variant's property
        /// text.
        /// </summary>
        private static UVariant GetFromEigenschaften(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var eigenschaftenID = vakoArtikel.Eigenschaften.ToString(Interface.Info.ID);
            var eigenschaftenName = vakoArtikel.Eigenschaften.ToString(Interface.Info.Name);
            // When both origin strings are empty there is nothing to match, so it returns null and
            // GetOrCreate goes on to Create.
            if (!eigenschaftenID.HasContent() && !eigenschaftenName.HasContent())
            {
                return null;
            }

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name)
                .Where("AND (", Columns.OriginId, eigenschaftenID)
                .Where("OR", Columns.OriginName, "=", eigenschaftenName, ")");
            if (status != null)
            {
                selectAction.WhereOr(Columns.Status, status);
            }
            return selectAction.ExecuteFirst();
        }

        /// <summary>
        /// Finds a main row of the parent article from the free-text Hinweis in three stages,
        /// matching its words against the stored OriginName and property values. Without a Hinweis
        /// the query has no token filter: a single row of the article is returned, and several rows
        /// give null.
        /// </summary>
        private static UVariant GetFromEigenschaftsWerte(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, params StatusValue[] status)
        {
            try
            {
                var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

                var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                .Where(Columns.SubSubWawiArtId, -1)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof(VakoArtikel).Name);
                if (vakoArtikel.Hinweis.HasContent())
                {
                    try
                    {
                        // Tokens are split at comma, semicolon, hyphen and space, and empty pieces
                        // are dropped.
                        var seperator = new[] { ',', ';', '-', ' ' };
                        var split = vakoArtikel.Hinweis.Split(seperator, StringSplitOptions.RemoveEmptyEntries);
                        var index = 0;
                        foreach (var s in split)
                        {
                            if (s.HasContent())
                            {
                                // Each token becomes OriginName LIKE '%=:token%', all joined with
                                // AND inside one pair of parentheses. Example: Hinweis "red, XL"
                                // gives tokens red and XL and the filter AND (OriginName LIKE
                                // '%=:red%' AND OriginName LIKE '%=:XL%').
                                selectAction.Where(index == 0 ? "AND (" : "AND", Columns.OriginName, "LIKE", "%=:" + s + "%", index >= split.Length - 1 ? ")" : string.Empty);
                            }
                            index++;
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception);
                        // A failure while building the token filter gives null.
                        return null;
                    }
                }
                if (status != null)
                {
                    selectAction.WhereOr(Columns.Status, status);
                }
                var variants = selectAction.Execute();
                // Exactly one row for the strict match is taken. No row falls back to a looser
                // match, and several rows go to a value-by-value comparison.
                if (variants != null && variants.Count == 1)
                {
                    return variants[0];
                }
                else if (variants == null || variants.Count == 0)
                {
                    // The second stage uses the plain token without the '=:' in front, so a token
                    // can also match inside longer text.
                    selectAction = unicorn.Select<UVariant>()
                        .Where(Columns.Playground, shopSettings.UsePlayground)
                        .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                        .Where(Columns.SubSubWawiArtId, -1)
                        .Where(Columns.ShopId, shop.Id)
                        .Where(Columns.Type, typeof(VakoArtikel).Name);
                    if (vakoArtikel.Hinweis.HasContent())
                    {
                        try
                        {
                            var seperator = new[] { ',', ';', '-', ' ' };
                            var split = vakoArtikel.Hinweis.Split(seperator, StringSplitOptions.RemoveEmptyEntries);
                            var index = 0;
                            foreach (var s in split)
                            {
                                if (s.HasContent())
                                {
                                    selectAction.Where(index == 0 ? "AND (" : "AND", Columns.OriginName, "LIKE", "%" + s + "%", index >= split.Length - 1 ? ")" : string.Empty);
                                }
                                index++;
                            }
                        }
                        catch (Exception exception)
                        {
                            Log.Warning(exception);
                            return null;
                        }
                    }

                    if (status != null)
                    {
                        selectAction.WhereOr(Columns.Status, status);
                    }
                    // The looser match returns its first row even when several rows match.
                    return selectAction.ExecuteFirst();
                }
                else
                {
                    if (vakoArtikel.Hinweis.HasContent())
                    {
                        try
                        {
                            var seperator = new[] { ',', ';', '-', ' ' };
                            var split = vakoArtikel.Hinweis.Split(seperator, StringSplitOptions.RemoveEmptyEntries);
                            if (split.Length > 0)
                            {
                                var splitCount = split.Length;
                                foreach (var variant in variants)
                                {
                                    // The count starts at the number of tokens for each candidate
                                    // and goes down once for every token found among its property
                                    // values.
                                    var internalSplitCount = splitCount;
                                    var vakoArtikelFromOrigin = new VakoArtikel
                                    {
                                        Parent = new VakoArtikel { WawiId = vakoArtikel.Parent.WawiId },
                                        Hinweis = vakoArtikel.Hinweis,
                                        Eigenschaften = new List<WertEigenschaft>(),
                                        InheritAttributeFromParent = shopSettings.InheritAttributeToParent
                                    };
                                    // Rebuilds the candidate's properties from its stored
                                    // OriginBoth text so that their values can be compared with
                                    // the tokens.
                                    vakoArtikelFromOrigin.Eigenschaften.AddRange(WertEigenschaft.FromString(variant.OriginBoth));
                                    WertEigenschaft.FromString(variant.OriginBoth, vakoArtikelFromOrigin.Eigenschaften);

                                    foreach (string s in split)
                                    {
                                        try
                                        {
                                            foreach (var dataEigenschaft in vakoArtikelFromOrigin.Eigenschaften)
                                            {
                                                try
                                                {
                                                    // The match ignores case and surrounding blanks.
                                                    // Each token counts at most once (break) against any
                                                    // value of the candidate.
                                                    if (dataEigenschaft.Wert != null && dataEigenschaft.Wert.Wert.HasContent() &&
                                                        dataEigenschaft.Wert.Wert.ToLower().Trim().Equals(s.ToLower().Trim()))
                                                    {
                                                        internalSplitCount--;
                                                        break;
                                                    }
                                                }
                                                catch (Exception exception)
                                                {
                                                    Log.Warning(exception);
                                                }
                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            Log.Warning(exception);
                                        }
                                    }
                                    // A candidate is returned only when every token matched.
                                    // Example: tokens red and XL against values Red and L leave 1,
                                    // so the next candidate is tried.
                                    if (internalSplitCount == 0)
                                    {
                                        return variant;
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Log.Warning(exception);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any other failure is logged, and the method returns null.
                Log.Warning(exception);
            }
            return null;
        }

        /// <summary>
        /// Finds a sub-object row by article id, sub-object id, the sub object's runtime type name
        /// and the variant's origin.
        /// </summary>
        private static UVariant GetFromEigenschaftenAndWawiId(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, MappingObject subObject, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                .Where(Columns.SubSubWawiArtId, subObject.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, subObject.GetType().Name)
                .Where("AND (", Columns.OriginId, vakoArtikel.Eigenschaften.ToString(Interface.Info.ID))
                .Where("Or", Columns.OriginName, "=", vakoArtikel.Eigenschaften.ToString(Interface.Info.Name), ")");
            selectAction.WhereOr(Columns.Status, status);
            return selectAction.ExecuteFirst();
        }

        /// <summary>
        /// Works like GetFromEigenschaftenAndWawiId, but identifies the sub object by its shop id
        /// instead of its id.
        /// </summary>
        private static UVariant GetFromEigenschaftenAndShopId(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, MappingObject subObject, params StatusValue[] status)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, vakoArtikel.Parent.WawiId)
                .Where(Columns.ShopArtId, subObject.ShopId)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, subObject.GetType().Name)
                .Where("AND (", Columns.OriginId, vakoArtikel.Eigenschaften.ToString(Interface.Info.ID))
                .Where("Or", Columns.OriginName, "=", vakoArtikel.Eigenschaften.ToString(Interface.Info.Name), ")");
            selectAction.WhereOr(Columns.Status, status);
            return selectAction.ExecuteFirst();
        }

        /// <summary>
        /// Copies ids, shop id, status, message and, if the variant has none, properties from the
        /// row found by shop id into the variant. It returns whether a row was found.
        /// </summary>
        public static bool UpdateForWawi(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            var uVariant = GetFromShopId(unicorn, shop, vakoArtikel);
            if (uVariant != null)
            {
                // A SubWawiArtId of 0 or less falls back to the article id.
                vakoArtikel.WawiId = uVariant.SubWawiArtId > 0 ? uVariant.SubWawiArtId : uVariant.WawiArtId;
                // A real incoming shop id is kept when the stored one is prefixed, mirroring
                // Save's rule in the other direction.
                if (!vakoArtikel.ShopId.HasContent() || vakoArtikel.ShopId.Contains(Artikel.RawPrefix) || !uVariant.ShopArtId.Contains(Artikel.RawPrefix))
                {
                    ExceptionUtils.DoCatched(() => vakoArtikel.ShopId = uVariant.ShopArtId);
                }
                ExceptionUtils.DoCatched(() => vakoArtikel.Status = uVariant.Status);
                ExceptionUtils.DoCatched(() => vakoArtikel.Message = uVariant.Message);
                try
                {
                    if (vakoArtikel.Eigenschaften.Count == 0)
                    {
                        vakoArtikel.Eigenschaften.AddRange(WertEigenschaft.FromString(uVariant.OriginBoth));
                    }
                }
                catch (Exception exception)
                {
                    Log.Warning(exception);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks the row up by shop id, then by properties. A stored price of 0.01 or less is
        /// treated as missing and gives 0. Example: 0.005 returns 0.
        /// </summary>
        public static decimal GetFinalPreis(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            decimal finalPreis = 0.00m;

            var uVariant = GetFromShopId(unicorn, shop, vakoArtikel) ?? GetFromEigenschaften(unicorn, shop, vakoArtikel);
            if (uVariant != null && uVariant.FinalPreis > 0.01m)
            {
                finalPreis = uVariant.FinalPreis;
            }
            return finalPreis;
        }

        /// <summary>
        /// Only a Processed row is accepted here, while UpdateFromShopIdAndParent accepts any
        /// status.
        /// </summary>
        public static bool UpdateFromShopId(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            return Update(GetFromShopId(unicorn, shop, vakoArtikel, StatusValue.Processed), vakoArtikel);
        }

        public static bool UpdateFromShopIdAndParent(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            return Update(GetFromShopId(unicorn, shop, vakoArtikel), vakoArtikel);
        }

        public static bool UpdateFromEigenschaften(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            return Update(GetFromEigenschaften(unicorn, shop, vakoArtikel), vakoArtikel);
        }

        public static bool UpdateFromEigenschaftsWerte(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            return Update(GetFromEigenschaftsWerte(unicorn, shop, vakoArtikel), vakoArtikel);
        }

        /// <summary>
        /// Copies the stored row into the variant: article and variant ids, shop id under the
        /// prefix rule, status, message, and properties rebuilt from OriginBoth when the variant
        /// has none. It returns false only for a missing row, and creates a Parent if needed.
        /// </summary>
        public static bool Update(UVariant uVariant, VakoArtikel vakoArtikel)
        {
            if (uVariant == null)
                return false;
            if (vakoArtikel.Parent == null)
                vakoArtikel.Parent = new Artikel();
            vakoArtikel.Parent.WawiId = uVariant.WawiArtId;
            vakoArtikel.WawiId = uVariant.SubWawiArtId;
            if (!vakoArtikel.ShopId.HasContent() || vakoArtikel.ShopId.Contains(Artikel.RawPrefix) || !uVariant.ShopArtId.Contains(Artikel.RawPrefix))
            {
                vakoArtikel.ShopId = uVariant.ShopArtId;
            }
            vakoArtikel.Status = uVariant.Status;
            vakoArtikel.Message = uVariant.Message;
            if (vakoArtikel.Eigenschaften.Count == 0)
            {
                vakoArtikel.Eigenschaften.AddRange(WertEigenschaft.FromString(uVariant.OriginBoth));
            }
            return true;
        }

        public static bool UpdateFromEigenschaftenAndWawiId(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, MappingObject subObject)
        {
            return Update(GetFromEigenschaftenAndWawiId(unicorn, shop, vakoArtikel, subObject, StatusValue.Processed), subObject);
        }

        public static bool UpdateFromEigenschaftenAndShopId(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, MappingObject subObject)
        {
            return Update(GetFromEigenschaftenAndShopId(unicorn, shop, vakoArtikel, subObject, StatusValue.Processed), subObject);
        }

        /// <summary>
        /// Copies the stored row's shop id (prefix rule), status and message into the sub object.
        /// It returns false for a missing row.
        /// </summary>
        public static bool Update(UVariant uVariant, MappingObject subObject)
        {
            if (uVariant == null)
                return false;
            if (!subObject.ShopId.HasContent() || subObject.ShopId.Contains(Artikel.RawPrefix) || !uVariant.ShopArtId.Contains(Artikel.RawPrefix))
            {
                subObject.ShopId = uVariant.ShopArtId;
            }
            subObject.Status = uVariant.Status;
            subObject.Message = uVariant.Message;
            return true;
        }

        /// <summary>
        /// Fills an article without a positive FinalPreis with the lowest positive FinalPreis among
        /// its variants, written to Preis. Example: variant prices 0, 12.50 and 9.99 give 9.99, and
        /// all-zero prices leave it unchanged.
        /// </summary>
        public static void AssumeMinPriceFromVariant(Artikel artikel)
        {
            if (artikel.FinalPreis > 0m)
                return;
            if (artikel.VakoArtikel.Count == 0)
                return;
            decimal minPrice = 0m;
            bool found = false;
            foreach (var vakoArtikel in artikel.VakoArtikel)
            {
                if (vakoArtikel.FinalPreis > 0m)
                {
                    if (!found || vakoArtikel.FinalPreis < minPrice)
                    {
                        found = true;
                        minPrice = vakoArtikel.FinalPreis;
                    }
                }
            }
            if (found)
                artikel.Preis = minPrice;
        }

        /// <summary>
        /// Routes an incoming variant. It goes to onAdd when no row matches its properties and is
        /// skipped while the row is InProgress. A Processed row leads to onChange or onRest
        /// depending on HasChanged, and any other status goes to onAdd again. Before routing, the
        /// stored ids, shop id, status and message are copied into the variant.
        /// </summary>
        public static void Filter(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, Action<VakoArtikel> onAdd, Action<VakoArtikel> onChange, Action<VakoArtikel> onRest)
        {
            var uVariant = GetFromEigenschaften(unicorn, shop, vakoArtikel);

            if (uVariant == null)
            {
                Log.Transaction("VakoArtikel {0} is new", vakoArtikel);
                // A WawiId of -1 is replaced by the negated CreateUniqueId value, giving the new
                // variant its own negative id.
                if (vakoArtikel.WawiId == -1)
                {
                    vakoArtikel.WawiId = -UEinstellungen.CreateUniqueId(unicorn);
                }
                onAdd(vakoArtikel);
                return;
            }
            if (object.Equals(uVariant.Status, StatusValue.InProgress))
            {
                return;
            }
            Update(uVariant, vakoArtikel);
            if (object.Equals(uVariant.Status, StatusValue.Processed))
            {
                if (HasChanged(unicorn, shop, vakoArtikel, uVariant))
                {
                    onChange(vakoArtikel);
                    return;
                }
                onRest(vakoArtikel);
                return;
            }
            // A row that exists but is not Processed, for example Scheduled or with an error, is
            // sent again as an addition.
            Log.Transaction("VakoArtikel {0} is new", vakoArtikel);
            if (vakoArtikel.WawiId < 0)
            {
                // A variant with a generated (negative) WawiId gets a generated shop id: "G-"
                // followed by a unique number.
                vakoArtikel.ShopId = "G-" + UEinstellungen.CreateUniqueId(unicorn);
            }
            onAdd(vakoArtikel);
        }

        /// <summary>
        /// A variant without a stored row counts as changed. A WawiId of -1 gets a generated
        /// negative id, as in Filter.
        /// </summary>
        public static bool HasChanged(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            bool changed = true;

            var uVariant = GetFromEigenschaften(unicorn, shop, vakoArtikel);
            if (uVariant != null)
            {
                Update(uVariant, vakoArtikel);
                changed = HasChanged(unicorn, shop, vakoArtikel, uVariant);
            }
            if (vakoArtikel.WawiId == -1)
            {
                vakoArtikel.WawiId = -UEinstellungen.CreateUniqueId(unicorn);
            }
            return changed;
        }

        /// <summary>
        /// Checks in order: stock (only under StockPolicy), then an overdue LatestNextCheck, then
        /// price, then a LastCheck earlier than LastChange. Stock and price are compared with
        /// MathUtils.IsApproximatelyEqual at tolerances 0.0001 and 0.001. A row never checked
        /// counts as changed.
        /// </summary>
        public static bool HasChanged(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, UVariant uVariant)
        {
            if (vakoArtikel.StockPolicy && !MathUtils.IsApproximatelyEqual(vakoArtikel.Lagerbestand, uVariant.Bestand, 0.0001m))
            {
                return true;
            }
            // A special-price date that has been reached forces a change even when stock and price
            // match.
            if (uVariant.LatestNextCheck != null && uVariant.LatestNextCheck <= DateTime.Now)
            {
                return true;
            }
            if (!MathUtils.IsApproximatelyEqual(vakoArtikel.FinalPreis, uVariant.FinalPreis, 0.001m))
            {
                return true;
            }
            if (uVariant.LastCheck != null)
            {
                return uVariant.LastCheck < vakoArtikel.LastChange;
            }
            return true;
        }

        /// <summary>
        /// For each stored main row of the article, builds a variant from the row. onDelete is
        /// called for variants that are missing from the incoming list, and membership uses
        /// VakoArtikel's equality.
        /// </summary>
        public static void FilterDeleted(DatabaseConnector unicorn, UShop shop, Artikel artikel, List<VakoArtikel> vakoArtikelList, Action<VakoArtikel> onDelete)
        {
            ForAll(unicorn, shop, artikel, uVariant =>
            {
                var vakoArtikel = new VakoArtikel(artikel);
                Update(uVariant, vakoArtikel);
                if (!vakoArtikelList.Contains(vakoArtikel))
                {
                    onDelete(vakoArtikel);
                    Log.Transaction("VakoArtikel {0} no longer exists", vakoArtikel, artikel);
                }
            });
        }

        /// <summary>
        /// Returns every row of the article in this shop and mode, sub-object rows included. Each
        /// row's parent is reloaded with UArtikel.UpdateFromWawiId, and rows whose parent cannot be
        /// loaded are left out.
        /// </summary>
        public static List<VakoArtikel> GetSpecific(DatabaseConnector unicorn, UShop shop, Artikel customArtikel)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);
            var result = new List<VakoArtikel>();
            var variants = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.WawiArtId, customArtikel.WawiId)
                .Execute();
            foreach (var uVariant in variants)
            {
                var artikel = new Artikel{WawiId = uVariant.WawiArtId};
                var vakoArtikel = new VakoArtikel(artikel);
                if (UArtikel.UpdateFromWawiId(unicorn, shop, vakoArtikel.Parent) &&
                    Update(uVariant, vakoArtikel))
                {
                    result.Add(vakoArtikel);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns Scheduled rows with one of the requested actions, each as a variant with a
        /// freshly loaded parent article. The split spreads articles over workers by article id.
        /// </summary>
        public static List<VakoArtikel> GetAll(DatabaseConnector unicorn, 
            UShop shop, ModuloSplit split, params ActionValue[] action)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            // Delete and Pause are always fetched together, so asking for either adds the other.
            // Example: [Update, Delete] becomes [Update, Delete, Pause].
            if (action.Contains(ActionValue.Delete) && !action.Contains(ActionValue.Pause))
            {
                var tempActions = action.ToList();
                tempActions.Add(ActionValue.Pause);
                action = tempActions.ToArray();
            }

            if (action.Contains(ActionValue.Pause) && !action.Contains(ActionValue.Delete))
            {
                var tempActions = action.ToList();
                tempActions.Add(ActionValue.Delete);
                action = tempActions.ToArray();
            }

            var result = new List<VakoArtikel>();
            var selectAction = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.ShopId, shop.Id)
                .WhereOr(Columns.Action, action)
                .Where(Columns.Status, StatusValue.Scheduled);

            // If Enable or Disable is requested, the suppression filter is left out for the whole
            // query. Otherwise only rows whose SuppressUntil is null or already past are returned.
            if (!action.Contains(ActionValue.Enable) && !action.Contains(ActionValue.Disable))
            {
                selectAction.WhereRaw("AND (", Columns.SuppressUntil, "IS NULL")
                .WhereRaw("OR", Columns.SuppressUntil, "<= GETDATE())");
            }

            if (split != null)
            {
                // Keeps rows whose article id modulo split.Modulo equals split.Id. Example: Modulo
                // 4 and Id 1 give articles 1, 5, 9 and so on.
                selectAction.Where(Columns.WawiArtId, "% {0} =".Fmt(split.Modulo), split.Id);
            }

            var variants = selectAction.Execute();
            foreach (var uVariant in variants)
            {
                var artikel = new Artikel { WawiId = uVariant.WawiArtId };
                var vakoArtikel = new VakoArtikel(artikel);
                if (UArtikel.UpdateFromWawiId(unicorn, shop, vakoArtikel.Parent) &&
                    Update(uVariant, vakoArtikel))
                {
                    result.Add(vakoArtikel);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns every row of the article in this shop and mode, sub-object rows included, each
        /// copied into a new variant under the given article. The parent is not reloaded.
        /// </summary>
        public static List<VakoArtikel> GetAll(DatabaseConnector unicorn, UShop shop, Artikel artikel)
        {
            var shopSettings = SettingsConnector.LoadSettings(unicorn, shop);

            var result = new List<VakoArtikel>();
            var variants = unicorn.Select<UVariant>()
                .Where(Columns.Playground, shopSettings.UsePlayground)
                .Where(Columns.WawiArtId, artikel.WawiId)
                .Where(Columns.ShopId, shop.Id)
                .Execute();
            foreach (var uVariant in variants)
            {
                var vakoArtikel = new VakoArtikel(artikel);
                if (Update(uVariant, vakoArtikel))
                {
                    result.Add(vakoArtikel);
                }
            }
            return result;
        }

        /// <summary>
        /// Passes the sub object to onAdd unless its row is InProgress or Processed. A row in any
        /// other status, or no row, leads to an addition.
        /// </summary>
        public static void Filter<T>(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, T t, Action<T> onAdd) where T : MappingObject
        {
            var uVariant = GetFromEigenschaftenAndWawiId(unicorn, shop, vakoArtikel, t);
            if (uVariant != null)
            {
                if (Equals(uVariant.Status, StatusValue.InProgress))
                {
                    return;
                }
                if (Equals(uVariant.Status, StatusValue.Processed))
                {
                    return;
                }
            }
            Log.Transaction("{0} {1} is new", t.GetType().Name, t);
            onAdd(t);
        }

        /// <summary>
        /// A missing row leads to onAdd, and an InProgress row is skipped. For any other row only
        /// the changed predicate decides. On a change, the row's shop id, status and message are
        /// copied into t before onChange.
        /// </summary>
        public static void Filter<T>(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, T t, Action<T> onAdd, Func<UVariant, T, bool> changed, Action<T> onChange) where T : MappingObject
        {
            var uVariant = GetFromEigenschaftenAndWawiId(unicorn, shop, vakoArtikel, t);
            if (uVariant == null)
            {
                Log.Transaction("{0} {1} is new", t.GetType().Name, t);
                onAdd(t);
                return;
            }
            if (Equals(uVariant.Status, StatusValue.InProgress))
            {
                return;
            }
            if (changed(uVariant, t))
            {
                Log.Transaction("{0} {1} has changed", t.GetType().Name, t);
                Update(uVariant, t);
                onChange(t);
            }
        }

        public static void FilterDeleted<T>(DatabaseConnector unicorn, UShop shop, 
            VakoArtikel vakoArtikel, List<T> tList, Action<T> onDelete) where T : MappingObject, new()
        {
            ForAll<T>(unicorn, shop, vakoArtikel, uVariant =>
            {
                // The sub object is rebuilt from the row. Its WawiId is SubSubWawiArtId, and tList
                // membership uses T's equality.
                var variant = uVariant.ToSubArtikel<T>();
                if (!tList.Contains(variant))
                {
                    Log.Transaction("{0} {1} no longer linked to {2}", variant.GetType().Name, variant, vakoArtikel);
                    onDelete(variant);
                }
            });
        }

        /// <summary>
        /// An image counts as changed when it has never been checked or when the last check is
        /// earlier than the image's last change.
        /// </summary>
        public static void Filter(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, ArtikelBild artikelBild, Action<ArtikelBild> onAdd, Action<ArtikelBild> onChange)
        {
            Filter(unicorn, shop, vakoArtikel, artikelBild, onAdd,
                (uVariant, bild) => uVariant.LastCheck == null || uVariant.LastCheck < bild.LastChange, onChange
            );
        }

        #endregion


        public UVariant()
            : base(typeof(Columns)) { }

        public override string TableName
        {
            get { return "tVariant"; }
        }

        /// <summary>
        /// A null or non-bool value reads as false.
        /// </summary>
        public bool Playground
        {
            get { return this[(int)Columns.Playground] as bool? ?? false; }
            private set { this[(int)Columns.Playground] = value; }
        }

        public long WawiArtId
        {
            get { return GetInt64((int)Columns.WawiArtId); }
            set { this[(int)Columns.WawiArtId] = value; }
        }

        public long SubWawiArtId
        {
            get { return GetInt64((int)Columns.SubWawiArtId); }
            set { this[(int)Columns.SubWawiArtId] = value; }
        }

        public long SubSubWawiArtId
        {
            get { return GetInt64((int)Columns.SubSubWawiArtId); }
            set { this[(int)Columns.SubSubWawiArtId] = value; }
        }

        public string ShopArtId
        {
            get { return (string)this[(int)Columns.ShopArtId]; }
            private set { this[(int)Columns.ShopArtId] = value; }
        }

        private long ShopId
        {
            set { this[(int)Columns.ShopId] = value; }
        }

        private string OriginId
        {
            set { this[(int)Columns.OriginId] = value; }
        }
        private string OriginName
        {
            set { this[(int)Columns.OriginName] = value; }
        }

        private string OriginBoth
        {
            get { return (string)this[(int)Columns.OriginBoth]; }
            set { this[(int)Columns.OriginBoth] = value; }
        }

        private string Type
        {
            get { return (string)this[(int)Columns.Type]; }
            set { this[(int)Columns.Type] = value; }
        }

        public ActionValue Action
        {
            get { return GetEnum<ActionValue>((int)Columns.Action); }
            set { SetEnum<ActionValue>((int)Columns.Action, value); }
        }

        private StatusValue Status
        {
            get { return GetEnum<StatusValue>((int)Columns.Status); }
            set { SetEnum<StatusValue>((int)Columns.Status, value); }
        }

        /// <summary>
        /// ErrorValue.No is never stored: setting it writes null to the Error column.
        /// </summary>
        private ErrorValue ErrorType
        {
            get { return GetEnum<ErrorValue>((int)Columns.Error); }
            set
            {
                if (value == ErrorValue.No)
                {
                    this[(int)Columns.Error] = null;
                    return;
                }
                SetEnum<ErrorValue>((int)Columns.Error, value);
            }
        }

        public string Message
        {
            get { return (string)this[(int)Columns.Message]; }
            private set { this[(int)Columns.Message] = value; }
        }

        private DateTime? LastCheck
        {
            get { return (DateTime?)this[(int)Columns.LastCheck]; }
            set { this[(int)Columns.LastCheck] = value; }
        }

        private DateTime? LatestNextCheck
        {
            get { return (DateTime?)this[(int)Columns.LatestNextCheck]; }
            set { this[(int)Columns.LatestNextCheck] = value; }
        }

        private long Bestand
        {
            get { return GetInt64((int)Columns.Bestand); }
            set { this[(int)Columns.Bestand] = value; }
        }

        private decimal FinalPreis
        {
            get { return GetDecimal((int)Columns.FinalPreis); }
            set { this[(int)Columns.FinalPreis] = value; }
        }

        public DateTime? SuppressUntil
        {
            get { return (DateTime?) this[(int)Columns.SuppressUntil]; }
            set { this[(int)Columns.SuppressUntil] = value; }
        }

        public long ErrorCount
        {
            get { return GetInt64((int)Columns.ErrorCount); }
            set { this[(int)Columns.ErrorCount] = value; }
        }

        /// <summary>
        /// A null column gives an empty list. Text that does not deserialize is logged and also
        /// gives an empty list. The setter stores the list as JSON, for example [12,34].
        /// </summary>
        public List<long> ErrorCodes
        {
            get
            {
                var codes = new List<long>();
                try
                {
                    var codesString = (string) this[(int)Columns.ErrorCodes];
                    if (codesString != null)
                    {
                        codes = JsonConvert.DeserializeObject<List<long>>(codesString);
                    }
                }
                catch (Exception exception)
                {
                    Log.Warning(exception);
                }

                return codes;
            }
            set
            {
                this[(int)Columns.ErrorCodes] = JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// A null column gives an empty set. Otherwise the ';'-separated parts are parsed as Flag
        /// names and collected. The setter joins the names with ';', for example
        /// UploadEan;EanUploaded.
        /// </summary>
        private HashSet<Flag> Flags
        {
            get
            {
                return Option<string>.Create((string)this[(int)Columns.Flags])
                    .Map(s => s.Split(new[] { ';' })).Unflatten()
                    .ParseEnum<string, Flag>()
                    .Flatten().ToHashSet();
            }
            set
            {
                this[(int)Columns.Flags] = value.ToList().Implode(";");
            }
        }

        public string ScheduledReason
        {
            get { return (string)this[(int)Columns.ScheduledReason]; }
            set { this[(int)Columns.ScheduledReason] = value; }
        }

        public string InactiveReason
        {
            get { return (string)this[(int)Columns.InactiveReason]; }
            set { this[(int)Columns.InactiveReason] = value; }
        }

        /// <summary>
        /// Binds each Columns slot to its database column. Hash is registered but has no property
        /// in this class.
        /// </summary>
        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Playground, "bPlayground");
            RegisterColumn((int)Columns.WawiArtId, "kWawiArtId");
            RegisterColumn((int)Columns.SubWawiArtId, "kSubWawiArtId");
            RegisterColumn((int)Columns.SubSubWawiArtId, "kSubSubWawiArtId");
            RegisterColumn((int)Columns.ShopArtId, "cShopArtId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.OriginId, "cOriginId");
            RegisterColumn((int)Columns.OriginName, "cOriginName");
            RegisterColumn((int)Columns.OriginBoth, "cOriginBoth");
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
            RegisterColumn((int)Columns.SuppressUntil, "dSuppressUntil");
            RegisterColumn((int)Columns.ErrorCount, "kErrorCount");
            RegisterColumn((int)Columns.ErrorCodes, "cErrorCodes");
            RegisterColumn((int)Columns.Flags, "cFlags");
            RegisterColumn((int)Columns.ScheduledReason, "cScheduledReason");
            RegisterColumn((int)Columns.InactiveReason, "cInactiveReason");
        }

        public VakoArtikel ToVakoArtikel(Artikel parent)
        {
            // WawiId takes the article id, not SubWawiArtId, and the stored Bestand becomes
            // LagerbestandWawi. The properties are rebuilt from OriginBoth.
            return new VakoArtikel(parent) { WawiId = WawiArtId, ShopId = ShopArtId, Status = Status, Message = Message, Eigenschaften = WertEigenschaft.FromString(OriginBoth), LagerbestandWawi = Bestand };
        }

        public T ToSubArtikel<T>() where T : MappingObject, new()
        {
            // The sub object's WawiId comes from SubSubWawiArtId and its shop id from ShopArtId.
            return new T { ShopId = ShopArtId, WawiId = SubSubWawiArtId, Status = Status, Message = Message };
        }

        public override string ToString()
        {
            return string.Format("{0}({1},{2}) [{3}]: {4}", Type, WawiArtId, SubWawiArtId, Status, Message);
        }

        #region VariantId Filter


        /// <summary>
        /// Returns the distinct article ids that have at least one Processed main-type row in the
        /// shop, from both Playground modes.
        /// </summary>
        public static IEnumerable<long> GetIds(DatabaseConnector unicorn, UShop shop)
        {
            return unicorn.Select<UVariant>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, typeof (VakoArtikel).Name)
                .Where(Columns.Status, StatusValue.Processed)
                .Execute()
                .Map(uVariant => uVariant.WawiArtId)
                .Distinct();
        }


        /// <summary>
        /// Requeues one stored row with the given action and reason. The row is found again through
        /// GetOrCreate using the variant rebuilt by ToVakoArtikel. A null row does nothing.
        /// </summary>
        public static void ReSchedule(DatabaseConnector unicorn, UVariant uVariant, UShop shop, ActionValue action, string reason)
        {
            if (uVariant != null)
            {
                var vakoArtikel = uVariant.ToVakoArtikel(new Artikel { WawiId = uVariant.WawiArtId });

                // A re-create deletes the variant's mapping before queuing.
                if (action == ActionValue.Create)
                {
                    UMapping.DeleteMapping(unicorn, shop, vakoArtikel);
                }

                // An Update for a row that is not uploaded becomes Create.
                if (action == ActionValue.Update && !IsUploaded(uVariant))
                {
                    action = ActionValue.Create;
                }

                // A row that is not uploaded is touched only for Create. Example: a Delete request
                // for a row that was never uploaded changes nothing.
                if (action == ActionValue.Create || IsUploaded(uVariant))
                {
                    Update(unicorn, shop, vakoArtikel, uV =>
                    {
                        uV.Action = action;
                        uV.Status = StatusValue.Scheduled;
                        uV.Message = null;
                        uV.SuppressUntil = null;
                        uV.ErrorCount = 0;
                        // A fixed timestamp parsed from a literal replaces the check time.
                        // HasChanged then reports a change whenever the variant's LastChange is
                        // later than that moment.
                        uV.LastCheck = DateTime.Parse("1988/07/07 17:48:00");
                        uV.ScheduledReason = reason;
                    });
                }
            }
        }

        /// <summary>
        /// Re-queues every stored row of the article. An update is turned into create for a row
        /// that is not uploaded; the other rows keep the action asked for.
        /// </summary>
        public static void ReSchedule(DatabaseConnector unicorn, Artikel artikel, UShop shop, ActionValue action, string reason)
        {
            var vakoArtikelList = GetAll(unicorn, shop, artikel);
            if (vakoArtikelList != null)
            {
                foreach (var vakoArtikel in vakoArtikelList)
                {
                    // Each variant is located again with GetOrCreate for the IsUploaded checks,
                    // and Update below repeats that lookup before saving.
                    var uVariant = GetOrCreate(unicorn, shop, vakoArtikel);
                    var variantAction = action;

                    if (variantAction == ActionValue.Update && !IsUploaded(uVariant))
                    {
                        variantAction = ActionValue.Create;
                    }

                    if (variantAction == ActionValue.Create || IsUploaded(uVariant))
                    {
                        Update(unicorn, shop, vakoArtikel, uA =>
                        {
                            uA.Action = variantAction;
                            uA.Status = StatusValue.Scheduled;
                            uA.Message = null;
                            uA.SuppressUntil = null;
                            uA.ErrorCount = 0;
                            // A price of -1 and a stock of -1 are written in place of the real
                            // values. HasChanged's price test then reports a change at the next
                            // Filter for any variant whose price is not near -1.
                            uA.FinalPreis = -1.00m;
                            uA.Bestand = -1;
                            uA.ScheduledReason = reason;
                        });
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// A row that is not stored yet comes from Create without a SuppressUntil, so it reads as
        /// not suppressed.
        /// </summary>
        public static bool IsSuppressed(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel)
        {
            var uVariant = GetOrCreate(unicorn, shop, vakoArtikel);
            return uVariant.SuppressUntil != null && uVariant.SuppressUntil > DateTime.Now;
        }

        /// <summary>
        /// Tells whether a queued action has become pointless given the row's current upload state.
        /// Delete and Pause are pointless once the row is no longer uploaded, and Create once it
        /// is. Enable, Disable and Update always answer true, and any other action answers false.
        /// </summary>
        public static bool ActionNotNeedetAnymore(DatabaseConnector unicorn, UShop shop, VakoArtikel vakoArtikel, ActionValue action)
        {
            var uVariant = GetOrCreate(unicorn, shop, vakoArtikel);
            if (uVariant == null)
            {
                return false;
            }
            switch (action)
            {
                case ActionValue.Delete:
                case ActionValue.Pause:
                    return !uVariant.IsUploaded();
                case ActionValue.Disable:
                case ActionValue.Enable:
                case ActionValue.Update:
                    return true;
                case ActionValue.Create:
                    return uVariant.IsUploaded();
                default:
                    return false;
            }
        }
    }
}
