/*
 * Builds and runs an UPDATE statement. Each Set call adds one quoted "column = parameter"
 * assignment, and Execute joins them after SET, appends the WHERE part from the base class and
 * runs the statement through the connector with the collected parameters.
 */
using System;
using System.Collections.Generic;

namespace Draderel.Common.Database
{
    /// <summary>
    /// Sets columns on the rows that match.
    /// </summary>
    public class UpdateAction : WhereAction<UpdateAction>
    {
        private readonly List<string> sets = new List<string>();

        public UpdateAction(DatabaseConnector connector, TableObject table)
            : base(connector, table)
        {
        }

        /// <summary>
        /// At least one Set must come before Execute, or nothing follows SET. Setting the same
        /// column twice adds two assignments.
        /// </summary>
        public UpdateAction Set(Enum column, object value)
        {
            sets.Add(Quote(Table.GetColumnName(column)) + " = " + Parameter(value));
            return this;
        }

        /// <summary>
        /// Takes the column name as given instead of resolving an enum value through the table.
        /// </summary>
        internal UpdateAction Set(string columnName, object value)
        {
            sets.Add(Quote(columnName) + " = " + Parameter(value));
            return this;
        }

        public int Execute()
        {
            return Connector.NonQuery("UPDATE " + Quote(Table.TableName) + " SET " + string.Join(", ", sets) + WhereSql, Parameters);
        }
    }
}
