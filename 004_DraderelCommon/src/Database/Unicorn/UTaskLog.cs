using System;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// The log of the finished task runs: when, which task, whether it failed and why.
    /// </summary>
    public sealed class UTaskLog : UnicornTable
    {
        public enum Columns
        {
            ID,
            DateTime,
            Task,
            Error,
            Message
        }

        public UTaskLog()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tTaskLog";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.DateTime, "dDateTime");
            RegisterColumn((int)Columns.Task, "cTask");
            RegisterColumn((int)Columns.Error, "bError");
            RegisterColumn((int)Columns.Message, "cMessage");
        }

        /// <summary>
        /// True when a task run failed since the date.
        /// </summary>
        public static bool HasSomeErrorsSinceDate(DatabaseConnector unicorn, DateTime date)
        {
            return unicorn.ExistsFunction<UTaskLog>().Where(Columns.DateTime, ">=", date).Where(Columns.Error, 1).Execute();
        }

        /// <summary>
        /// The count of task runs since the date.
        /// </summary>
        public static long Count(DatabaseConnector unicorn, DateTime date)
        {
            return unicorn.AggregateFunction<UTaskLog>().Count(Columns.ID).Where(Columns.DateTime, ">=", date).ExecuteInt64();
        }
    }
}
