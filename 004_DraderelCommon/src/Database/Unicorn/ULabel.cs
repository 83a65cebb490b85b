/*
 * Tracks the label-printing state of each Wawi id within a shop in the tLabel table, one row per
 * shop and Wawi id. Each Set* method goes through GetOrCreate, which loads or creates the row and
 * resets the four flags, the timestamp, the computer name and the label bytes. The method then
 * sets one flag and saves, logging any save failure as a warning instead of throwing. The Is*
 * methods count matching rows that have a flag set, and GetPrint returns the stored label bytes.
 */
using Draderel.Common.Logging;
using Draderel.Utils;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Draderel.Common.Database.Unicorn
{
    public class ULabel : UnicornTable
    {
        public ULabel()
            : base(typeof(ULabel.Columns))
        {
        }

        public override string TableName =>"tLabel";

        #region properties
        /// <summary>
        /// This property is write-only; queries filter on Columns.ShopId directly.
        /// </summary>
        private Int64 ShopId { set => this[(int)Columns.ShopId] = value; }
        public Int64 WawiId { get => GetInt64((int)Columns.WawiId); private set => this[(int)Columns.WawiId] = value; }
        public string LieferscheinNr { get => (string)this[(int)Columns.LieferscheinNr]; set => this[(int)Columns.LieferscheinNr] = value; }
        public DateTime? Datetime { get => (DateTime?)this[(int)Columns.Datetime]; set => this[(int)Columns.Datetime] = value; }
        public string ComputerName { get => (string)this[(int)Columns.ComputerName]; set => this[(int)Columns.ComputerName] = value; }
        /// <summary>
        /// The flag getters treat a null or non-Boolean column value as false.
        /// </summary>
        public Boolean InProcess { get => this[(int)Columns.InProcess] as Boolean? ?? false; private set => this[(int)Columns.InProcess] = value; }
        public Boolean Abort { get => this[(int)Columns.Abort] as Boolean? ?? false; private set => this[(int)Columns.Abort] = value; }
        public Boolean Print { get => this[(int)Columns.Print] as Boolean? ?? false; private set => this[(int)Columns.Print] = value; }
        public Boolean Error { get => this[(int)Columns.Error] as Boolean? ?? false; private set => this[(int)Columns.Error] = value; }
        public byte[] Label { get => (byte[])this[(int)Columns.Label]; private set => this[(int)Columns.Label] = value; }
        public string Message { get => (string)this[(int)Columns.Message]; private set => this[(int)Columns.Message] = value; }
        #endregion

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.WawiId, "kWawiId");
            RegisterColumn((int)Columns.LieferscheinNr, "cLieferscheinNr");
            RegisterColumn((int)Columns.Datetime, "dDateTime");
            RegisterColumn((int)Columns.ComputerName, "cComputerName");
            RegisterColumn((int)Columns.InProcess, "bInProcess");
            RegisterColumn((int)Columns.Abort, "bAbort");
            RegisterColumn((int)Columns.Print, "bPrint");
            RegisterColumn((int)Columns.Error, "bError");
            RegisterColumn((int)Columns.Label, "xLabel");
            RegisterColumn((int)Columns.Message, "cMessage");
        }

        public static void DeleteOldLabels(DatabaseConnector unicorn)
        {
            // The deletion rules live in the stored procedure draderel_spDeleteOldLabels.
            unicorn.Execute("draderel_spDeleteOldLabels");
        }

        #region static
        /// <summary>
        /// Returns true when at least one row for this shop and Wawi id has Abort set. IsPrinted
        /// and IsError work the same way on their own flags.
        /// </summary>
        public static bool IsAborted(DatabaseConnector unicorn, UShop shop, long wawiId)
        {
            return unicorn.AggregateFunction<ULabel>(0)
                .Count(ULabel.Columns.ID)
                .Where(ULabel.Columns.ShopId, shop.Id)
                .Where(ULabel.Columns.WawiId, wawiId)
                .Where(ULabel.Columns.Abort, true)
                .ExecuteInt64() > 0;
        }

        public static bool IsPrinted(DatabaseConnector unicorn, UShop shop, long wawiId)
        {
            return unicorn.AggregateFunction<ULabel>(0)
                .Count(ULabel.Columns.ID)
                .Where(ULabel.Columns.ShopId, shop.Id)
                .Where(ULabel.Columns.WawiId, wawiId)
                .Where(ULabel.Columns.Print, true)
                .ExecuteInt64() > 0;
        }

        public static bool IsError(DatabaseConnector unicorn, UShop shop, long wawiId)
        {
            return unicorn.AggregateFunction<ULabel>(0)
                .Count(ULabel.Columns.ID)
                .Where(ULabel.Columns.ShopId, shop.Id)
                .Where(ULabel.Columns.WawiId, wawiId)
                .Where(ULabel.Columns.Error, true)
                .ExecuteInt64() > 0;
        }

        /// <summary>
        /// Unlike the other checks, an InProcess flag counts only if Datetime falls within the last
        /// hour. A row marked at 10:00 therefore reads as not in process from 11:00 on.
        /// </summary>
        public static bool IsInProcess(DatabaseConnector unicorn, UShop shop, long wawiId)
        {
            return unicorn.AggregateFunction<ULabel>(0)
                .Count(ULabel.Columns.ID)
                .Where(ULabel.Columns.ShopId, shop.Id)
                .Where(ULabel.Columns.WawiId, wawiId)
                .Where(ULabel.Columns.InProcess, true)
                .Where(ULabel.Columns.Datetime, ">=", DateTime.Now.AddHours(-1))
                .ExecuteInt64() > 0;
        }

        /// <summary>
        /// Rows come back newest first by Datetime. A query failure is logged, and the empty list
        /// is returned instead of an exception.
        /// </summary>
        public static List<ULabel> GetAll(DatabaseConnector unicorn, UShop shop)
        {
            List<ULabel> list = new List<ULabel>();
            try
            {
                list = unicorn.Select<ULabel>()
                        .Where(ULabel.Columns.ShopId, shop.Id)
                        .OrderBy(ULabel.Columns.Datetime, "DESC")
                        .Execute();
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
            return list;
        }

        /// <summary>
        /// Deletes by row id, not by shop and Wawi id, whatever flags the row has.
        /// </summary>
        public static void DeleteAbortOrError(DatabaseConnector unicorn, long id)
        {
            unicorn.Delete<ULabel>()
                .Where(ULabel.Columns.ID, id)
                .Execute();
        }

        /// <summary>
        /// Prefers SystemInformation.ComputerName. If that throws, is empty or equals "unknown",
        /// the method falls back to the current Windows identity's name. If the result is still
        /// empty, it becomes "unknown".
        /// </summary>
        public static String GetComputerName()
        {
            String result = "unknown";
            try
            {
                result = SystemInformation.ComputerName;
            }
            catch (Exception ex)
            {
                Log.Verbose(ex);
            }

            if (!result.HasContent() || result.Equals("unknown"))
            {
                try
                {
                    var user = System.Security.Principal.WindowsIdentity.GetCurrent();
                    if (user != null)
                    {
                        result = user.Name;
                    }
                }
                catch (Exception ex)
                {
                    Log.Verbose(ex);
                }
            }

            if (!result.HasContent())
            {
                result = "unknown";
            }
            return result;
        }

        /// <summary>
        /// Loads the first row for the shop and Wawi id, or creates an unsaved one, then resets it
        /// to a neutral state stamped with the current time and this machine's name. Message and
        /// LieferscheinNr are not reset and keep their earlier values.
        /// </summary>
        static ULabel GetOrCreate(DatabaseConnector unicorn, UShop shop, long wawiId)
        {
            ULabel label = unicorn.Select<ULabel>()
                         .Where(ULabel.Columns.ShopId, shop.Id)
                         .Where(ULabel.Columns.WawiId, wawiId)
                         .ExecuteFirst();
            if (label == null)
            {
                label = new ULabel();
                label.ShopId = shop.Id;
                label.WawiId = wawiId;
            }
            label.InProcess = false;
            label.Abort = false;
            label.Print = false;
            label.Error = false;
            label.Datetime = DateTime.Now;
            label.ComputerName = GetComputerName();
            // The label becomes one random byte, so any earlier label bytes are discarded unless
            // the caller assigns new ones, as SetPrint does when it gets non-null bytes.
            label.Label = new Byte[1];

            new Random().NextBytes(label.Label);

            return label;

        }

        /// <summary>
        /// The row ends with only InProcess set, and lieferscheinNr defaults to "unknown".
        /// </summary>
        public static void SetInProcess(DatabaseConnector unicorn, UShop shop, long wawiId, string lieferscheinNr = "unknown")
        {
            ULabel label = GetOrCreate(unicorn, shop, wawiId);

            label.InProcess = true;
            label.LieferscheinNr = lieferscheinNr;

            try
            {
                unicorn.Save(label);
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }

        public static void SetAbort(DatabaseConnector unicorn, UShop shop, long wawiId)
        {
            ULabel label = GetOrCreate(unicorn, shop, wawiId);

            label.Abort = true;


            try
            {
                unicorn.Save(label);
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// Clears Message so that an earlier error text is not kept. With null labelBytes, the
        /// random one-byte label from GetOrCreate is what gets saved.
        /// </summary>
        public static void SetPrint(DatabaseConnector unicorn, UShop shop, long wawiId, Byte[] labelBytes)
        {
            ULabel label = GetOrCreate(unicorn, shop, wawiId);

            label.Print = true;
            label.Message = string.Empty;

            if (labelBytes != null)
            {
                label.Label = labelBytes;
            }

            try
            {
                unicorn.Save(label);

            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// This method never saves. For a missing row it returns the Label column of a new unsaved
        /// row, whatever an unset column holds.
        /// </summary>
        public static Byte[] GetPrint(DatabaseConnector unicorn, UShop shop, long wawiId)
        {
            var label = unicorn.Select<ULabel>()
                            .Where(ULabel.Columns.ShopId, shop.Id)
                            .Where(ULabel.Columns.WawiId, wawiId)
                            .ExecuteFirst();
            if (label == null)
            {
                label = new ULabel();
                label.ShopId = shop.Id;
                label.WawiId = wawiId;
            }
 
            return label.Label;
        }

        public static void SetError(DatabaseConnector unicorn, UShop shop, long wawiId, string message = null)
        {
            ULabel label = GetOrCreate(unicorn, shop, wawiId);

            label.Error = true;
            // Without a message, the row keeps the Message from an earlier call, because
            // GetOrCreate does not clear it.
            if (message.HasContent())
            {
                label.Message = message;
            }


            try
            {
                unicorn.Save(label);

            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }

        /// <summary>
        /// Saving the row as GetOrCreate left it clears every flag, InProcess included, and
        /// refreshes the timestamp. The lookup is inside the try, so its failures are logged as
        /// well.
        /// </summary>
        public static void RemoveInProcess(DatabaseConnector unicorn, UShop shop, long wawiId, string message = null)
        {
            try
            {
                ULabel label = GetOrCreate(unicorn, shop, wawiId);
                unicorn.Save(label);

            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }
        #endregion

        /// <summary>
        /// These ordinal values index the row through this[(int)...], and RegisterColumns binds
        /// them to column names.
        /// </summary>
        public enum Columns
        {
            ID,
            ShopId,
            WawiId,
            LieferscheinNr,
            Datetime,
            ComputerName,
            InProcess,
            Abort,
            Print,
            Error,
            Label,
            Message
        }
    }
}
