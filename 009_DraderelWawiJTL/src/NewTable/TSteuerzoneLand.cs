/*
 * Maps tSteuerzoneLand rows, which tie a tax zone to a country ISO code and a region abbreviation.
 * It also resolves a tax zone id for a Land in a way that depends on the database version.
 */
namespace Draderel.Wawi.JTL.NewTable
{
    using Draderel.Common.Database;
    using Draderel.Common.Database.Unicorn;
    using Draderel.Interface;
    using Draderel.Wawi.JTL.Table;

    public sealed class TSteuerzoneLand : WawiTable
    {
        public enum Columns
        {
            Steuerzone,
            Iso,
            /// <summary>
            /// The property name keeps the umlaut, while RegisterColumns maps it to
            /// cKuerzelBundesland.
            /// </summary>
            KürzelBundesland,
            /// <summary>
            /// Registered as a column but exposed through no property.
            /// </summary>
            DefaultLand
        }

        public TSteuerzoneLand()
            : base(typeof(Columns))
        {
        }

        public override string TableName
        {
            get { return "tSteuerzoneLand"; }
        }

        public int Steuerzone
        {
            get { return this.GetInt32((int)Columns.Steuerzone); }
            set { this[(int)Columns.Steuerzone] = value; }
        }

        public string Iso
        {
            get { return (string)this[(int)Columns.Iso]; }
            set { this[(int)Columns.Iso] = value; }
        }

        public string KürzelBundesland
        {
            get { return (string)this[(int)Columns.KürzelBundesland]; }
            set { this[(int)Columns.KürzelBundesland] = value; }
        }

        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.Steuerzone, "kSteuerzone");
            this.RegisterColumn((int)Columns.Iso, "cISO");
            this.RegisterColumn((int)Columns.KürzelBundesland, "cKuerzelBundesland");
            this.RegisterColumn((int)Columns.DefaultLand, "nDefaultLand");
        }

        /// <summary>
        /// Databases older than JtlConnector.MinVersion are handed to TSteuerzoneLand2. Otherwise
        /// the method returns the Id of the first row whose ISO matches land.Iso2, or -1 when none
        /// matches, so callers treat -1 as not found.
        /// </summary>
        public static long GetSteuerzone(DatabaseConnector wawi, UShop shop, Land land)
        {
            if (TVersion.GetVersion(wawi, shop) < JtlConnector.MinVersion)
            {
                return TSteuerzoneLand2.GetSteuerzone(wawi, land);
            }

            TSteuerzoneLand steuerzone = wawi.Select<TSteuerzoneLand>().Where(Columns.Iso, land.Iso2).ExecuteFirst();

            if (steuerzone == null)
            {
                steuerzone = new TSteuerzoneLand();
                steuerzone.Id = -1;
            }

            return steuerzone.Id;
        }
    }
}
