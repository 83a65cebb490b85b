/*
 * Shared base for change-cache views, where each row carries a Wawi id, an action status and a
 * change date. GetAll reads every row of a derived view and builds a dictionary from Wawi object
 * to action. It passes the ids of rows without a positive Wawi id to DeleteNonValid.
 * DeleteNonValid and both Delete overloads remove rows through Unicorn procedures, retrying each
 * call up to ten times with growing pauses.
 */
namespace Draderel.Wawi.JTL.Views
{
    using System;
    using System.Collections.Generic;
    using Draderel.Common.Database;
    using Draderel.Common.Logging;
    using Draderel.Common.Utils;
    using Draderel.Interface;
    using Draderel.Utils;
    using Draderel.Wawi.JTL.Procedures;
    using Draderel.Wawi.JTL.Table;

    /**
      * Klasse VChangeCache
      */
    public abstract class VChangeCache : WawiTable
    {
        #region Static Members

        /// <summary>
        /// Passed to Split to cut id lists into batches before each delete call.
        /// </summary>
        public const int Chunksize = 50;

        #endregion
        
        protected VChangeCache() : base(typeof(Columns))
        {
        }
        
        #region view data properties

        public long? WawiId
        {
            get { return (long?)base.GetInt64((int)Columns.WawiId); }
            // A null value is stored as 0, which GetAll treats as invalid and schedules for
            // deletion.
            set { base[(int)Columns.WawiId] = value ?? 0; }
        }

        public ActionValue? Status
        {
            get { return TextUtils.DecodeEnum<ActionValue>(TextUtils.ToString(base[(int)Columns.Status])); }
            // The enum name is stored as text and decoded again by DecodeEnum; setting null writes
            // an empty string, because Nullable.ToString returns "" when there is no value.
            set { base[(int)Columns.Status] = value.ToString(); }
        }

        public DateTime? Erstelldatum
        {
            get { return (DateTime?)base[(int)Columns.ChangedDate]; }
            set { base[(int)Columns.ChangedDate] = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Indices here must match the Columns enum, since the properties read and write through
        /// those indices.
        /// </summary>
        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.Id, "kId");
            this.RegisterColumn((int)Columns.WawiId, "kWawiId");
            this.RegisterColumn((int)Columns.Status, "cStatus");
            this.RegisterColumn((int)Columns.ChangedDate, "dChangedDate");
        }

        public enum Columns
        {
            Id = 0,
            WawiId = 1,
            Status = 2,
            ChangedDate = 3
        }

        protected static Dictionary<TObject, ActionValue> GetAll<TTable, TObject>(DatabaseConnector wawi)
            where TTable : VChangeCache, new() where TObject : WawiObject, new()
        {
            var result = new Dictionary<TObject, ActionValue>();
            var deleteIds = new List<long>();

            var tableData = wawi.Select<TTable>().Execute();
            foreach (var view in tableData)
            {
                // A null WawiId also fails this test, because a lifted comparison with null is
                // false; such rows and rows with 0 or less go to deleteIds.
                if (view.WawiId > 0)
                {
                    var key = new TObject() { WawiId = view.WawiId.Value};
                    // An entry is written only when Get returns Delete for the key; it then takes
                    // the row's status, or Delete when the status is empty. Every other case
                    // leaves the dictionary unchanged.
                    switch (result.Get<TObject, ActionValue>(key))
                    {
                        case ActionValue.Insert:
                            break;
                        case ActionValue.LowPrio:
                            break;
                        case ActionValue.PriceUpdate:
                            break;
                        case ActionValue.StockUpdate:
                            break;
                        case ActionValue.Update:
                            break;
                        case ActionValue.Delete:
                            result[key] = view.Status ?? ActionValue.Delete;
                            break;
                    }
                }
                else
                {
                    deleteIds.Add(view.Id);
                }
            }

            // Invalid rows are removed only after the whole view has been read, not while it is
            // being iterated.
            DeleteNonValid(wawi, deleteIds);

            return result;
        }

        public static void DeleteNonValid(DatabaseConnector wawi, List<long> idList)
        {
            if (idList == null || idList.Count == 0)
            {
                return;
            }

            // True only for the first batch; every attempt in later batches waits one second
            // before calling the procedure.
            var firstTry = true;
            foreach (var chunk in idList.Split(Chunksize))
            {
                try
                {
                    var deleteString = chunk.Implode(", ");

                    // Up to ten attempts per batch; a success breaks out, and after the tenth
                    // failure the batch is dropped without another log entry.
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            if (!firstTry)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            Unicorn.DeleteNonValid(wawi, deleteString);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // The pause after a failure grows as i*i*10 ms: 0, 10, 40, 90 and so
                            // on, up to 810 ms after the tenth failure. Only the fifth failure (i
                            // == 4) is logged.
                            System.Threading.Thread.Sleep(i * i * 10);
                            if(i == 4)
                            {
                                Log.Warning(ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the retry loop, such as building the id string, so
                    // one bad batch does not stop the batches after it.
                    Log.Warning(ex);
                }

                firstTry = false;
            }
        }

        /// <summary>
        /// Same batching, one-second pauses and retries as DeleteNonValid, but each batch goes to
        /// Unicorn.Delete.
        /// </summary>
        public static void Delete(DatabaseConnector wawi, List<long> idList)
        {
            if(idList == null || idList.Count == 0)
            {
                return;
            }

            var firstTry = true;
            foreach (var chunk in idList.Split(Chunksize))
            {
                try
                {
                    var deleteString = chunk.Implode(", ");

                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            if (!firstTry)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            Unicorn.Delete(wawi, deleteString);
                            break;
                        }
                        catch (Exception ex)
                        {
                            System.Threading.Thread.Sleep(i * i * 10);
                            if (i == 4)
                            {
                                Log.Warning(ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex);
                }

                firstTry = false;
            }
        }
        /// <summary>
        /// Retries the delete for one object's Wawi id up to ten times with the same back-off,
        /// without the one-second pause used for batches.
        /// </summary>
        public static void Delete(DatabaseConnector wawi, WawiObject wawiObject)
        {
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    Unicorn.Delete(wawi, wawiObject.WawiId);
                    break;
                }
                catch (Exception ex)
                {
                    System.Threading.Thread.Sleep(i * i * 10);
                    if (i == 4)
                    {
                        Log.Warning(ex);
                    }
                }
            }
        }
        #endregion
    }
}
