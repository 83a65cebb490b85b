using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Draderel.Common.Database
{
    /// <summary>
    /// One row of a table. Subclasses name the table and register the column name of every member
    /// of their Columns enum; values are kept by the enum's int value. The column registered at
    /// index 0 is the Id.
    /// </summary>
    public abstract class TableObject
    {
        private readonly List<KeyValuePair<int, string>> columns = new List<KeyValuePair<int, string>>();
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        protected TableObject(Type enumType)
        {
            TimeStamp = DateTime.Now;
            RegisterColumns();
        }

        public abstract string TableName { get; }

        /// <summary>
        /// False for tables without an Id column: rows are then inserted with every value set, and
        /// updated or deleted only by the conditions the caller adds.
        /// </summary>
        public virtual bool HasId
        {
            get { return true; }
        }

        /// <summary>
        /// Of a table without Id: the columns that name a row, by which Save updates a row that was read.
        /// </summary>
        public virtual Enum[] Key
        {
            get { return null; }
        }

        /// <summary>
        /// The row was read from the database.
        /// </summary>
        internal bool Read { get; set; }

        /// <summary>
        /// The database generates the Id on insert.
        /// </summary>
        public virtual bool AutoIncrement
        {
            get { return true; }
        }

        /// <summary>
        /// The Id comes from the key procedure (see PreInsert of the Wawi tables).
        /// </summary>
        public virtual bool UsePkProcedure
        {
            get { return true; }
        }

        public virtual long Id
        {
            get { return GetInt64(0); }
            set { this[0] = value; }
        }

        /// <summary>
        /// When the object was created or read.
        /// </summary>
        public DateTime TimeStamp { get; set; }

        public object this[int column]
        {
            get
            {
                object value;
                return values.TryGetValue(column, out value) ? value : null;
            }
            set { values[column] = value is DBNull ? null : value; }
        }

        public object this[Enum column]
        {
            get { return this[Convert.ToInt32(column)]; }
            set { this[Convert.ToInt32(column)] = value; }
        }

        /// <summary>
        /// Runs before the row is inserted.
        /// </summary>
        public virtual void PreInsert(DatabaseConnector databaseConnector)
        {
        }

        protected abstract void RegisterColumns();

        protected void RegisterColumn(int column, string name)
        {
            columns.Add(new KeyValuePair<int, string>(column, name));
        }

        protected void RegisterColumn(Enum column, string name)
        {
            RegisterColumn(Convert.ToInt32(column), name);
        }

        public string GetColumnName(int column)
        {
            foreach (KeyValuePair<int, string> registered in columns)
            {
                if (registered.Key == column)
                {
                    return registered.Value;
                }
            }
            throw new DatabaseException(string.Format("Column {0} is not registered in {1}", column, TableName), null);
        }

        public string GetColumnName(Enum column)
        {
            return GetColumnName(Convert.ToInt32(column));
        }

        internal IList<KeyValuePair<int, string>> Columns
        {
            get { return columns; }
        }

        internal bool IsSet(int column)
        {
            return values.ContainsKey(column);
        }

        public short GetInt16(int column)
        {
            return Convert.ToInt16(this[column] ?? 0);
        }

        public short GetInt16(Enum column)
        {
            return GetInt16(Convert.ToInt32(column));
        }

        public int GetInt32(int column)
        {
            return Convert.ToInt32(this[column] ?? 0);
        }

        public int GetInt32(Enum column)
        {
            return GetInt32(Convert.ToInt32(column));
        }

        public long GetInt64(int column)
        {
            return Convert.ToInt64(this[column] ?? 0);
        }

        public long GetInt64(Enum column)
        {
            return GetInt64(Convert.ToInt32(column));
        }

        public byte GetByte(int column)
        {
            return Convert.ToByte(this[column] ?? 0);
        }

        public byte GetByte(Enum column)
        {
            return GetByte(Convert.ToInt32(column));
        }

        public decimal GetDecimal(int column)
        {
            return Convert.ToDecimal(this[column] ?? 0);
        }

        public decimal GetDecimal(Enum column)
        {
            return GetDecimal(Convert.ToInt32(column));
        }

        public float GetSingle(int column)
        {
            return Convert.ToSingle(this[column] ?? 0);
        }

        public float GetSingle(Enum column)
        {
            return GetSingle(Convert.ToInt32(column));
        }

        public bool GetBoolean(int column)
        {
            return Convert.ToBoolean(this[column] ?? false);
        }

        public bool GetBoolean(Enum column)
        {
            return GetBoolean(Convert.ToInt32(column));
        }

        /// <summary>
        /// Enums are stored by name; an empty column gives the enum's default.
        /// </summary>
        public T GetEnum<T>(int column) where T : struct
        {
            object value = this[column];
            if (value == null || value.ToString().Length == 0)
            {
                return default(T);
            }
            return (T)Enum.Parse(typeof(T), value.ToString(), true);
        }

        public T GetEnum<T>(Enum column) where T : struct
        {
            return GetEnum<T>(Convert.ToInt32(column));
        }

        public void SetEnum<T>(int column, T value) where T : struct
        {
            this[column] = EnumName((Enum)(object)value);
        }

        private static readonly ConcurrentDictionary<Enum, string> EnumNames = new ConcurrentDictionary<Enum, string>();

        /// <summary>
        /// The first declared name of the value, so that a value with several names is stored
        /// under one.
        /// </summary>
        internal static string EnumName(Enum value)
        {
            return EnumNames.GetOrAdd(value, key => Array.Find(Enum.GetNames(key.GetType()), name => Enum.Parse(key.GetType(), name).Equals(key)) ?? key.ToString());
        }

        public void SetEnum<T>(Enum column, T value) where T : struct
        {
            SetEnum(Convert.ToInt32(column), value);
        }

        /// <summary>
        /// A number column as bool: anything but 0 is true.
        /// </summary>
        public bool DecodeIntBool(int column)
        {
            return GetInt32(column) != 0;
        }

        public bool DecodeIntBool(Enum column)
        {
            return DecodeIntBool(Convert.ToInt32(column));
        }

        public void EncodeIntBool(int column, bool value)
        {
            this[column] = value ? 1 : 0;
        }

        public void EncodeIntBool(Enum column, bool value)
        {
            EncodeIntBool(Convert.ToInt32(column), value);
        }

        /// <summary>
        /// A 'Y'/'N' column as bool: only "Y" (any case) is true.
        /// </summary>
        public bool DecodeStringBool(int column)
        {
            return "Y".Equals(Convert.ToString(this[column]), StringComparison.OrdinalIgnoreCase);
        }

        public bool DecodeStringBool(Enum column)
        {
            return DecodeStringBool(Convert.ToInt32(column));
        }

        public void EncodeStringBool(int column, bool value)
        {
            this[column] = value ? "Y" : "N";
        }

        public void EncodeStringBool(Enum column, bool value)
        {
            EncodeStringBool(Convert.ToInt32(column), value);
        }
    }
}
