/*
 * Builds and runs one aggregate SELECT over the table, limited by the WHERE clause and parameters
 * that the WhereAction base collects. Count, Sum and Max only replace the function text, so the
 * last one called before ExecuteInt64 is the one used.
 */
using System;

namespace Draderel.Common.Database
{
    /// <summary>
    /// COUNT, SUM or MAX over the rows that match; an empty result gives the default value.
    /// </summary>
    public class AggregateAction : WhereAction<AggregateAction>
    {
        private readonly long defaultValue;
        /// <summary>
        /// Starts as COUNT(*), so calling ExecuteInt64 without a prior call counts the matching
        /// rows.
        /// </summary>
        private string function = "COUNT(*)";

        public AggregateAction(DatabaseConnector connector, TableObject table, long defaultValue)
            : base(connector, table)
        {
            this.defaultValue = defaultValue;
        }

        public AggregateAction Count()
        {
            function = "COUNT(*)";
            return this;
        }

        public AggregateAction Count(Enum column)
        {
            function = "COUNT(" + Column(column) + ")";
            return this;
        }

        public AggregateAction Sum(Enum column)
        {
            function = "SUM(" + Column(column) + ")";
            return this;
        }

        public AggregateAction Max(Enum column)
        {
            function = "MAX(" + Column(column) + ")";
            return this;
        }

        public long ExecuteInt64()
        {
            object value = Connector.Scalar("SELECT " + function + " FROM " + Quote(Table.TableName) + WhereSql, Parameters);
            // A null scalar falls back to defaultValue; any other value is converted to long.
            return value == null ? defaultValue : Convert.ToInt64(value);
        }
    }
}
