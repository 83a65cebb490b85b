using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// Settings of the service as a whole.
    /// </summary>
    public sealed class UEinstellungen : UEinstellungenBase
    {
        public enum Columns
        {
            ID = 0,
            Group = 1,
            Key = 2,
            Value = 3,
            User = 4,
            Changed = 5,
        }

        private const string UniqueIdGroup = "System";
        private const string UniqueIdKey = "UniqueId";

        public UEinstellungen()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tEinstellungen";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Group, "cGroup");
            RegisterColumn((int)Columns.Key, "cKey");
            RegisterColumn((int)Columns.Value, "cValue");
            RegisterColumn((int)Columns.User, "cUser");
            RegisterColumn((int)Columns.Changed, "dChanged");
        }

        public static Dictionary<string, Dictionary<string, string>> GetMappings(DatabaseConnector unicorn)
        {
            return ToMappings(GetRows(unicorn));
        }

        public static void SetMappings(DatabaseConnector unicorn, string user, Dictionary<string, Dictionary<string, string>> mappings, bool delete, bool forceRefresh)
        {
            var stored = GetRows(unicorn);
            SaveMappings(unicorn, user, stored, mappings, delete, forceRefresh, () => new UEinstellungen());
        }

        /// <summary>
        /// The settings rows without the counter of CreateUniqueId, which no settings object reads
        /// or writes.
        /// </summary>
        private static List<UEinstellungen> GetRows(DatabaseConnector unicorn)
        {
            return unicorn.Select<UEinstellungen>().Execute()
                .Where(row => !(row.Group == UniqueIdGroup && row.Key == UniqueIdKey))
                .ToList();
        }

        /// <summary>
        /// Returns a number not returned before, counting up from 1 in a row of its own. The row is
        /// only changed while it still holds the value read, so two callers never get the same
        /// number.
        /// </summary>
        public static long CreateUniqueId(DatabaseConnector unicorn)
        {
            while (true)
            {
                var row = unicorn.Select<UEinstellungen>()
                    .Where(Columns.Group, UniqueIdGroup)
                    .Where(Columns.Key, UniqueIdKey)
                    .ExecuteFirst();
                if (row == null)
                {
                    row = new UEinstellungen { Group = UniqueIdGroup, Key = UniqueIdKey, Value = "0", User = "CreateUniqueId" };
                    try
                    {
                        unicorn.Insert(row);
                    }
                    catch (DatabaseException)
                    {
                        // Another caller inserted the counter first; it is read again.
                    }
                    continue;
                }

                long next = long.Parse(row.Value, CultureInfo.InvariantCulture) + 1;
                int updated = unicorn.Update<UEinstellungen>()
                    .Set(Columns.Value, next.ToString(CultureInfo.InvariantCulture))
                    .Where(Columns.ID, row.Id)
                    .Where(Columns.Value, row.Value)
                    .Execute();
                if (updated == 1)
                {
                    return next;
                }
            }
        }
    }
}
