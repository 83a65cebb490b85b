using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Common.Database
{
    /// <summary>
    /// One connection to the database of a login, over the ADO.NET provider named by the
    /// appSettings key "DbProvider" of the program's .config (SQL Server's System.Data.SqlClient
    /// when unset). Failing statements throw DatabaseException, a failing connect ConnectException.
    /// </summary>
    public class DatabaseConnector
    {
        public const string ProviderSetting = "DbProvider";
        public const string DefaultProvider = "System.Data.SqlClient";

        /// <summary>
        /// Read once: under Mono, System.Web's HttpUtility swaps the process's configuration for a
        /// web one, after which the program's .config is no longer read.
        /// </summary>
        private static readonly Lazy<DbProviderFactory> Factory = new Lazy<DbProviderFactory>(() =>
        {
            string provider = ConfigurationManager.AppSettings[ProviderSetting];
            return DbProviderFactories.GetFactory(string.IsNullOrEmpty(provider) ? DefaultProvider : provider);
        }, System.Threading.LazyThreadSafetyMode.PublicationOnly);

        private DbConnection connection;
        private int commandTimeout;

        #region static

        public static void DoWith(Action<DatabaseConnector> action)
        {
            DoWith(action, new UnicornLogin());
        }

        /// <summary>
        /// Connects, runs the action and disconnects, also when the action throws.
        /// </summary>
        public static void DoWith(Action<DatabaseConnector> action, ILogin login)
        {
            DoWith<object>(connector =>
            {
                action(connector);
                return null;
            }, login);
        }

        public static T DoWith<T>(Func<DatabaseConnector, T> func, ILogin login)
        {
            DatabaseConnector connector = new DatabaseConnector();
            try
            {
                connector.Connect(login);
                return func(connector);
            }
            finally
            {
                connector.Disconnect();
            }
        }

        public static void DoWithUnicorn(Action<DatabaseConnector> action)
        {
            DoWith(action, new UnicornLogin());
        }

        /// <summary>
        /// Runs the action on the Wawi database of the shop, reached with the shop's JtlAccess.
        /// </summary>
        public static void DoWithWawi(DatabaseConnector unicorn, UShop shop, Action<DatabaseConnector> action)
        {
            DoWith(action, unicorn.LoadSettings(shop).JtlAccess);
        }

        #endregion static

        /// <summary>
        /// Opens the connection of the login. A failure is thrown as ConnectException; it is not
        /// logged here, since the DatabaseProvider of the log connects through this too.
        /// </summary>
        public void Connect(ILogin login, bool logErrors = true)
        {
            Disconnect();
            try
            {
                DbProviderFactory factory = Factory.Value;
                DbConnectionStringBuilder builder = factory.CreateConnectionStringBuilder();
                builder["Data Source"] = login.Instance;
                builder["Initial Catalog"] = login.Database;
                builder["User ID"] = login.User;
                builder["Password"] = login.Password;
                builder["Pooling"] = login.Pooling;
                if (login.Pooling)
                {
                    builder["Min Pool Size"] = login.MinPoolSize;
                    builder["Max Pool Size"] = login.MaxPoolSize;
                }
                builder["Connect Timeout"] = login.ConnectionTimeout;
                connection = factory.CreateConnection();
                connection.ConnectionString = builder.ConnectionString;
                commandTimeout = login.CommandTimeout;
                connection.Open();
            }
            catch (Exception ex)
            {
                Disconnect();
                throw new ConnectException(string.Format("Connecting to {0} on {1} as {2} failed: {3}", login.Database, login.Instance, login.User, ex.Message), ex);
            }
        }

        public void Disconnect()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        #region actions

        public SelectAction<T> Select<T>() where T : TableObject, new()
        {
            return new SelectAction<T>(this);
        }

        public T First<T>() where T : TableObject, new()
        {
            return Select<T>().ExecuteFirst();
        }

        public AggregateAction AggregateFunction<T>(long defaultValue = 0) where T : TableObject, new()
        {
            return new AggregateAction(this, new T(), defaultValue);
        }

        public ExistsAction ExistsFunction<T>() where T : TableObject, new()
        {
            return new ExistsAction(this, new T());
        }

        public DeleteAction Delete<T>() where T : TableObject, new()
        {
            return new DeleteAction(this, new T());
        }

        /// <summary>
        /// Deletes the row by its Id; a table without Id by all values set.
        /// </summary>
        public DeleteAction Delete(TableObject row)
        {
            DeleteAction delete = new DeleteAction(this, row);
            foreach (KeyValuePair<int, string> column in row.Columns.Where(column => row.HasId ? column.Key == 0 : row.IsSet(column.Key)))
            {
                delete.WhereEquals(column.Value, row[column.Key]);
            }
            return delete;
        }

        public UpdateAction Update<T>() where T : TableObject, new()
        {
            return new UpdateAction(this, new T());
        }

        /// <summary>
        /// Sets all values set on the row; a row with Id is updated by its Id, conditions added
        /// to the action narrow it further.
        /// </summary>
        public UpdateAction Update(TableObject row)
        {
            UpdateAction update = new UpdateAction(this, row);
            foreach (KeyValuePair<int, string> column in row.Columns.Where(column => row.IsSet(column.Key) && !(row.HasId && column.Key == 0)))
            {
                update.Set(column.Value, row[column.Key]);
            }
            if (row.HasId)
            {
                update.WhereEquals(row.GetColumnName(0), row.Id);
            }
            return update;
        }

        /// <summary>
        /// Inserts the values set on the row after its PreInsert; a generated Id is read back.
        /// </summary>
        public void Insert(TableObject row)
        {
            row.PreInsert(this);
            bool generated = row.HasId && row.AutoIncrement;
            List<KeyValuePair<int, string>> columns = row.Columns.Where(column => row.IsSet(column.Key) && !(generated && column.Key == 0)).ToList();
            string sql = "INSERT INTO \"" + row.TableName + "\" (" + string.Join(", ", columns.Select(column => "\"" + column.Value + "\""))
                + ") VALUES (" + string.Join(", ", columns.Select((column, i) => "@p" + i)) + ")";
            List<object> values = columns.Select(column => row[column.Key]).ToList();
            if (generated)
            {
                row.Id = Convert.ToInt64(Scalar(sql + "; SELECT SCOPE_IDENTITY()", values));
            }
            else
            {
                NonQuery(sql, values);
            }
        }

        /// <summary>
        /// Updates a row that has an Id, or that was read and has a Key; inserts any other.
        /// </summary>
        public void Save(TableObject row)
        {
            if (row.HasId && row.Id > 0)
            {
                Update(row).Execute();
            }
            else if (row.Read && row.Key != null)
            {
                UpdateAction update = Update(row);
                foreach (Enum column in row.Key)
                {
                    update.WhereEquals(row.GetColumnName(column), row[column]);
                }
                update.Execute();
            }
            else
            {
                Insert(row);
            }
        }

        /// <summary>
        /// Runs SQL as it is; a lone name runs as stored procedure.
        /// </summary>
        public void Execute(string sql)
        {
            Run(sql, new List<object>(), command =>
            {
                if (sql.Trim().IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) < 0)
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = sql.Trim();
                }
                return command.ExecuteNonQuery();
            });
        }

        #endregion actions

        #region schema

        /// <summary>
        /// "table!column" for every column of every table and view of the database.
        /// </summary>
        public List<string> GetTableInfos()
        {
            List<string> infos = new List<string>();
            Read("SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_CATALOG = @p0 OR TABLE_SCHEMA = @p0",
                new List<object> { connection == null ? null : connection.Database }, int.MaxValue, 2, values =>
                {
                    infos.Add(values[0] + "!" + values[1]);
                    return true;
                });
            return infos;
        }

        /// <summary>
        /// CheckConsistencyOf all Unicorn tables but the given types.
        /// </summary>
        public Dictionary<Type, List<string>> CheckConsistencyExcept(params Type[] except)
        {
            return CheckConsistencyOf(typeof(UnicornTable).Assembly.GetTypes()
                .Where(type => typeof(UnicornTable).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                .Except(except).ToArray());
        }

        /// <summary>
        /// The tables of the types that are missing (with an empty list) or lack columns (with
        /// 'Column "name" not found' per column). Names compare without case.
        /// </summary>
        public Dictionary<Type, List<string>> CheckConsistencyOf(params Type[] types)
        {
            ILookup<string, string> existing = GetTableInfos().Select(info => info.Split('!'))
                .ToLookup(info => info[0].ToLowerInvariant(), info => info[1].ToLowerInvariant());
            Dictionary<Type, List<string>> errors = new Dictionary<Type, List<string>>();
            foreach (Type type in types)
            {
                TableObject table = (TableObject)Activator.CreateInstance(type);
                string name = table.TableName.ToLowerInvariant();
                if (!existing.Contains(name))
                {
                    errors[type] = new List<string>();
                    continue;
                }
                List<string> missing = table.Columns.Where(column => !existing[name].Contains(column.Value.ToLowerInvariant()))
                    .Select(column => string.Format("Column \"{0}\" not found", column.Value)).ToList();
                if (missing.Count > 0)
                {
                    errors[type] = missing;
                }
            }
            return errors;
        }

        #endregion schema

        #region commands

        internal int NonQuery(string sql, IList<object> parameters)
        {
            return Run(sql, parameters, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Runs the stored procedure name with the given parameters (name, value, name, value, ...);
        /// the first column of its first row, null for no row or NULL.
        /// </summary>
        internal object Procedure(string name, params object[] namesAndValues)
        {
            object value = Run(name, new List<object>(), command =>
            {
                command.CommandType = CommandType.StoredProcedure;
                for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
                {
                    AddParameter(command, "@" + namesAndValues[i], namesAndValues[i + 1]);
                }
                return command.ExecuteScalar();
            });
            return value is DBNull ? null : value;
        }

        /// <summary>
        /// The first column of the first row, null for no row or NULL.
        /// </summary>
        internal object Scalar(string sql, IList<object> parameters)
        {
            object value = Run(sql, parameters, command => command.ExecuteScalar());
            return value is DBNull ? null : value;
        }

        /// <summary>
        /// Reads at most maxRows rows of count columns (NULL as null) while onRow returns true.
        /// </summary>
        internal void Read(string sql, IList<object> parameters, int maxRows, int count, Func<object[], bool> onRow)
        {
            Run(sql, parameters, command =>
            {
                using (DbDataReader reader = command.ExecuteReader())
                {
                    for (int row = 0; row < maxRows && reader.Read(); row++)
                    {
                        object[] values = new object[count];
                        for (int i = 0; i < count; i++)
                        {
                            values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        if (!onRow(values))
                        {
                            break;
                        }
                    }
                }
                return 0;
            });
        }

        private T Run<T>(string sql, IList<object> parameters, Func<DbCommand, T> run)
        {
            if (connection == null)
            {
                throw new DatabaseException("Not connected: " + sql, null);
            }
            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.CommandTimeout = commandTimeout;
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        AddParameter(command, "@p" + i, parameters[i]);
                    }
                    return run(command);
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DatabaseException(ex.Message + " in: " + sql, ex);
            }
        }

        internal static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value == null ? DBNull.Value : value is Enum ? TableObject.EnumName((Enum)value) : value is char ? value.ToString() : value;
            command.Parameters.Add(parameter);
        }

        #endregion commands
    }
}
