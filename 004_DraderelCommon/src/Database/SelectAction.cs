using System;
using System.Collections.Generic;
using System.Linq;

namespace Draderel.Common.Database
{
    /// <summary>
    /// Reads rows of T. Top, Limit and Select(n) read at most n rows.
    /// </summary>
    public class SelectAction<T> : WhereAction<SelectAction<T>> where T : TableObject, new()
    {
        private string join = string.Empty;
        private string orderBy = string.Empty;
        private int maxRows = int.MaxValue;

        public SelectAction(DatabaseConnector connector)
            : base(connector, new T())
        {
        }

        public SelectAction<T> Top(int count)
        {
            maxRows = count;
            return this;
        }

        public SelectAction<T> Limit(int count)
        {
            return Top(count);
        }

        public SelectAction<T> Select(int count)
        {
            return Top(count);
        }

        /// <summary>
        /// Joins the table of other where its otherColumn equals column of this table.
        /// </summary>
        public SelectAction<T> Join(TableObject other, Enum otherColumn, Enum column)
        {
            join += " JOIN " + Quote(other.TableName) + " ON " + Column(other, otherColumn) + " = " + Column(column);
            return this;
        }

        /// <summary>
        /// The suffix follows the column as it is, e.g. "DESC" or " DESC, len(cName)".
        /// </summary>
        public SelectAction<T> OrderBy(Enum column, string suffix = "")
        {
            orderBy += (orderBy.Length == 0 ? " ORDER BY " : ", ") + Column(column) + " " + suffix;
            return this;
        }

        public SelectAction<T> OrderByDesc(Enum column)
        {
            return OrderBy(column, "DESC");
        }

        public List<T> Execute()
        {
            List<T> rows = new List<T>();
            Connector.Read(Sql, Parameters, maxRows, Table.Columns.Count, values =>
            {
                rows.Add(Create(values));
                return true;
            });
            return rows;
        }

        public T ExecuteFirst()
        {
            maxRows = Math.Min(maxRows, 1);
            return Execute().FirstOrDefault();
        }

        public TResult ExecuteFirst<TResult>() where TResult : T
        {
            return (TResult)ExecuteFirst();
        }

        /// <summary>
        /// Hands over row by row while onRow returns true. An error, of the query or of a row, goes
        /// to onError, which returns true to go on with the next row.
        /// </summary>
        public void Execute(Func<T, bool> onRow, Func<Exception, bool> onError)
        {
            try
            {
                Connector.Read(Sql, Parameters, maxRows, Table.Columns.Count, values =>
                {
                    try
                    {
                        return onRow(Create(values));
                    }
                    catch (Exception ex)
                    {
                        return onError(ex);
                    }
                });
            }
            catch (DatabaseException ex)
            {
                onError(ex);
            }
        }

        private string Sql
        {
            get
            {
                string columns = string.Join(", ", Table.Columns.Select(column => Quote(Table.TableName) + "." + Quote(column.Value)));
                return "SELECT " + columns + " FROM " + Quote(Table.TableName) + join + WhereSql + orderBy;
            }
        }

        private T Create(object[] values)
        {
            T row = new T();
            for (int i = 0; i < values.Length; i++)
            {
                row[Table.Columns[i].Key] = values[i];
            }
            row.Read = true;
            return row;
        }
    }
}
