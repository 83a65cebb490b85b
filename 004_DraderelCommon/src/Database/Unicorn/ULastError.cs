/*
 * Maps logged errors to tLastError rows holding a time, a numeric log level and a message, and
 * Clear empties the table once it holds more than 1000 rows. Clear builds a master login from the
 * licence password and the unicorn login's database and instance, then runs the count and the
 * truncate through DatabaseConnector.DoWith. Any failure is logged as a warning instead of being
 * thrown.
 */
using System;
using Draderel.Common.Database.Licence;
using Draderel.Common.Logging;

namespace Draderel.Common.Database.Unicorn
{
    public class ULastError : UnicornTable
    {
        public ULastError()
            : base(typeof(Columns))
        { }

        public override string TableName => "tLastError";

        public DateTime? DateTime
        {
            get { return (DateTime?)this[(int)Columns.DateTime]; }
            set { this[(int)Columns.DateTime] = value; }
        }

        public Log.LogLevel Type
        {
            get { return (Log.LogLevel)Convert.ToInt16(this[(int)Columns.Type]); }
            // Stored as the LogLevel's integer value and read back through Convert.ToInt16; for
            // example, a stored 3 reads as the LogLevel whose value is 3.
            set { this[(int)Columns.Type] = (int)value; }
        }

        public string Message
        {
            get { return (string)this[(int)Columns.Message]; }
            set { this[(int)Columns.Message] = value; }
        }

        public enum Columns
        {
            ID,
            DateTime,
            Type,
            Message
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.DateTime, "dDateTime");
            RegisterColumn((int)Columns.Type, "kType");
            RegisterColumn((int)Columns.Message, "cMessage");
        }

        public static void Clear()
        {
            try
            {
                MasterLogin masterLogin = new MasterLogin();
                UnicornLogin unicornLogin = new UnicornLogin { Pooling = false };
                masterLogin.Password = new LicenceLogin().Password;
                masterLogin.Database = unicornLogin.Database;
                masterLogin.Instance = unicornLogin.Instance;

                DatabaseConnector.DoWith(unicorn =>
                {
                    // Counts rows by kId. At 1000 rows or fewer nothing is removed, and at 1001
                    // the whole table is emptied rather than trimmed.
                    if (unicorn.AggregateFunction<ULastError>()
                        .Count(Columns.ID)
                        .ExecuteInt64() > 1000)
                    {
                        unicorn.Execute(string.Format("TRUNCATE TABLE {0}", new ULastError().TableName));
                    }
                }, masterLogin);
            }
            catch (Exception ex)
            {
                Log.Warning(ex);
            }
        }
    }
}
