using System;
using System.Collections.Generic;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// One settings row (group, key, value), with the user and time of its last change. The five
    /// settings tables share these columns at indexes 1 to 5 of their Columns enums and add the
    /// columns of their scope after them. The mappings are the rows of one scope as
    /// group -> key -> value.
    /// </summary>
    public abstract class UEinstellungenBase : UnicornTable
    {
        protected const int GroupColumn = 1;
        protected const int KeyColumn = 2;
        protected const int ValueColumn = 3;
        protected const int UserColumn = 4;
        protected const int ChangedColumn = 5;

        protected UEinstellungenBase(Type columns)
            : base(columns)
        {
        }

        public string Group
        {
            get { return (string)this[GroupColumn]; }
            set { this[GroupColumn] = value; }
        }

        public string Key
        {
            get { return (string)this[KeyColumn]; }
            set { this[KeyColumn] = value; }
        }

        public string Value
        {
            get { return (string)this[ValueColumn]; }
            set { this[ValueColumn] = value; }
        }

        public string User
        {
            get { return (string)this[UserColumn]; }
            set { this[UserColumn] = value; }
        }

        public DateTime? Changed
        {
            get { return (DateTime?)this[ChangedColumn]; }
            set { this[ChangedColumn] = value; }
        }

        protected static Dictionary<string, Dictionary<string, string>> ToMappings<T>(IEnumerable<T> rows) where T : UEinstellungenBase
        {
            var mappings = new Dictionary<string, Dictionary<string, string>>();
            foreach (var row in rows)
            {
                Dictionary<string, string> values;
                if (!mappings.TryGetValue(row.Group, out values))
                {
                    values = new Dictionary<string, string>();
                    mappings[row.Group] = values;
                }
                values[row.Key] = row.Value;
            }
            return mappings;
        }

        /// <summary>
        /// Writes the mappings over the stored rows of one scope: a new key is inserted, a changed
        /// value updated, an unchanged one only with forceRefresh (which renews user and time).
        /// With delete, stored rows missing from the mappings are deleted. newRow makes a row of
        /// the scope.
        /// </summary>
        protected static void SaveMappings<T>(DatabaseConnector unicorn, string user, List<T> stored,
            Dictionary<string, Dictionary<string, string>> mappings, bool delete, bool forceRefresh, Func<T> newRow)
            where T : UEinstellungenBase, new()
        {
            var byKey = new Dictionary<Tuple<string, string>, T>();
            foreach (var row in stored)
            {
                byKey[Tuple.Create(row.Group, row.Key)] = row;
            }

            foreach (var group in mappings ?? new Dictionary<string, Dictionary<string, string>>())
            {
                foreach (var pair in group.Value)
                {
                    var id = Tuple.Create(group.Key, pair.Key);
                    T row;
                    if (byKey.TryGetValue(id, out row))
                    {
                        byKey.Remove(id);
                        if (row.Value == pair.Value && !forceRefresh)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        row = newRow();
                        row.Group = group.Key;
                        row.Key = pair.Key;
                    }
                    row.Value = pair.Value;
                    row.User = user;
                    row.Changed = DateTime.Now;
                    unicorn.Save(row);
                }
            }

            if (delete)
            {
                foreach (var row in byKey.Values)
                {
                    unicorn.Delete(row).Execute();
                }
            }
        }
    }
}
