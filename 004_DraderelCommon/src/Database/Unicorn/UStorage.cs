using System.Collections.Generic;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// A picture stored for the marketplaces: its hash, the Wawi picture it came from, its size
    /// and the URL it is served under.
    /// </summary>
    public sealed class UStorage : UnicornTable
    {
        public enum Columns
        {
            ID,
            Hash,
            WawiPicId,
            Size,
            Url
        }

        public UStorage()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tStorage";

        public string Hash => (string)this[(int)Columns.Hash];

        public long WawiPicId => GetInt64(Columns.WawiPicId);

        public long Size => GetInt64(Columns.Size);

        public string Url => (string)this[(int)Columns.Url];

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.Hash, "cHash");
            RegisterColumn((int)Columns.WawiPicId, "kWawiPicId");
            RegisterColumn((int)Columns.Size, "kSize");
            RegisterColumn((int)Columns.Url, "cUrl");
        }

        /// <summary>
        /// The URL of the stored picture with the hash; null when none is stored.
        /// </summary>
        public static string GetUrl(DatabaseConnector unicorn, string hash)
        {
            UStorage storage = unicorn.Select<UStorage>().Where(Columns.Hash, hash).OrderBy(Columns.ID).ExecuteFirst();
            return storage == null ? null : storage.Url;
        }

        /// <summary>
        /// The URL of the Wawi picture stored in that size; null when none is stored.
        /// </summary>
        public static string GetUrl(DatabaseConnector unicorn, long wawiPicId, long size)
        {
            UStorage storage = unicorn.Select<UStorage>().Where(Columns.WawiPicId, wawiPicId).Where(Columns.Size, size).OrderBy(Columns.ID).ExecuteFirst();
            return storage == null ? null : storage.Url;
        }

        /// <summary>
        /// Keeps the oldest row of each picture (same hash, Wawi picture and size) and deletes the
        /// others.
        /// </summary>
        public static void DeleteDuplicates(DatabaseConnector unicorn)
        {
            HashSet<string> seen = new HashSet<string>();
            foreach (UStorage storage in unicorn.Select<UStorage>().OrderBy(Columns.ID).Execute())
            {
                if (!seen.Add(storage.Hash + "|" + storage.WawiPicId + "|" + storage.Size))
                {
                    unicorn.Delete(storage).Execute();
                }
            }
        }
    }
}
