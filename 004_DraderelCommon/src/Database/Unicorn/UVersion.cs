namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// The one row holding the Wawi version installed (kpKey) and the highest Wawi version the
    /// update check found (kvKey). Both read 0 while unknown.
    /// </summary>
    public sealed class UVersion : UnicornTable
    {
        private static long? kvKey;

        public enum Columns
        {
            ID,
            KpKey,
            KvKey
        }

        public UVersion()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tVersion";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.KpKey, "kpKey");
            RegisterColumn((int)Columns.KvKey, "kvKey");
        }

        /// <summary>
        /// The installed Wawi version as stored.
        /// </summary>
        public static long KpKey => Read().GetInt64(Columns.KpKey);

        /// <summary>
        /// The highest Wawi version: the value set here until Save stores it, else the stored one.
        /// </summary>
        public static long KvKey
        {
            get { return kvKey ?? Read().GetInt64(Columns.KvKey); }
            set { kvKey = value; }
        }

        /// <summary>
        /// Stores KvKey in the row, creating it when needed.
        /// </summary>
        public static void Save(DatabaseConnector unicorn)
        {
            UVersion version = unicorn.Select<UVersion>().OrderBy(Columns.ID).ExecuteFirst() ?? new UVersion();
            version[(int)Columns.KvKey] = KvKey;
            unicorn.Save(version);
        }

        private static UVersion Read()
        {
            return DatabaseConnector.DoWith(unicorn => unicorn.Select<UVersion>().OrderBy(Columns.ID).ExecuteFirst(), new UnicornLogin()) ?? new UVersion();
        }
    }
}
