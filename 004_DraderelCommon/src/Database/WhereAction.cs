using System;
using System.Collections.Generic;
using System.Text;

namespace Draderel.Common.Database
{
    /// <summary>
    /// The conditions of a statement on one table. Each Where adds "conjunction column operator
    /// @value tail"; the conjunction is AND unless given (e.g. "AND (" or "OR" to group), an
    /// operator such as "% 4 =" or "LIKE" replaces "=", and an operator naming NULL takes no value.
    /// Values always go as parameters; raw parts are taken as they are.
    /// </summary>
    public abstract class WhereAction<TAction> where TAction : WhereAction<TAction>
    {
        private readonly StringBuilder where = new StringBuilder();

        protected WhereAction(DatabaseConnector connector, TableObject table)
        {
            Connector = connector;
            Table = table;
            Parameters = new List<object>();
        }

        protected DatabaseConnector Connector { get; private set; }

        protected TableObject Table { get; private set; }

        protected List<object> Parameters { get; private set; }

        protected string WhereSql
        {
            get { return where.Length == 0 ? string.Empty : " WHERE 1 = 1" + where; }
        }

        public TAction Where(Enum column, object value)
        {
            return Where("AND", column, "=", value, string.Empty);
        }

        public TAction Where(Enum column, string op, object value)
        {
            return Where("AND", column, op, value, string.Empty);
        }

        public TAction Where(Enum column, string op, object value, string tail)
        {
            return Where("AND", column, op, value, tail);
        }

        public TAction Where(string conjunction, Enum column, object value)
        {
            return Where(conjunction, column, "=", value, string.Empty);
        }

        public TAction Where(string conjunction, Enum column, string op, object value)
        {
            return Where(conjunction, column, op, value, string.Empty);
        }

        public TAction Where(string conjunction, Enum column, string op, object value, string tail)
        {
            string operand = op.ToUpperInvariant().Contains("NULL") ? string.Empty : " " + Parameter(value);
            return WhereRaw(conjunction + " " + Column(column) + " " + op + operand + tail);
        }

        public TAction WhereRaw(Enum column, string raw)
        {
            return WhereRaw("AND", column, raw);
        }

        public TAction WhereRaw(string conjunction, Enum column, string raw)
        {
            return WhereRaw(conjunction + " " + Column(column) + " " + raw);
        }

        public TAction WhereRaw(string raw)
        {
            where.Append(' ').Append(raw);
            return (TAction)this;
        }

        /// <summary>
        /// The column matches any of the values; with "!=" or "&lt;&gt;" it matches none of them.
        /// No values add no condition.
        /// </summary>
        public TAction WhereOr<TValue>(Enum column, params TValue[] values)
        {
            return WhereOr(column, "=", values);
        }

        public TAction WhereOr<TValue>(Enum column, string op, params TValue[] values)
        {
            if (values == null || values.Length == 0)
            {
                return (TAction)this;
            }
            string join = op.Trim() == "!=" || op.Trim() == "<>" ? " AND " : " OR ";
            List<string> parts = new List<string>();
            foreach (TValue value in values)
            {
                parts.Add(Column(column) + " " + op + " " + Parameter(value));
            }
            return WhereRaw("AND (" + string.Join(join, parts) + ")");
        }

        internal TAction WhereEquals(string columnName, object value)
        {
            return WhereRaw("AND " + Quote(Table.TableName) + "." + Quote(columnName) + " = " + Parameter(value));
        }

        protected string Column(Enum column)
        {
            return Column(Table, column);
        }

        protected static string Column(TableObject table, Enum column)
        {
            return Quote(table.TableName) + "." + Quote(table.GetColumnName(column));
        }

        protected static string Quote(string name)
        {
            return "\"" + name + "\"";
        }

        /// <summary>
        /// Adds the value as a parameter and gives its name.
        /// </summary>
        protected string Parameter(object value)
        {
            Parameters.Add(value);
            return "@p" + (Parameters.Count - 1);
        }
    }
}
