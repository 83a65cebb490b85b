/*
 * Reads Wawi version updates not yet marked handled and marks entries in
 * draderel_tWawiVersionHistory as handled. GetUnhandled returns the newest entry and marks every
 * entry with a different version as handled, so only the newest version stays pending.
 */
namespace Draderel.Wawi.JTL.Views
{
    using System;
    using System.Linq;
    using Draderel.Common.Database;
    using Draderel.Common.Logging;
    using Draderel.Wawi.JTL.Table;

    /**
     * Klasse VUnhandledWawiVersionUpdate
     */
    public class VUnhandledWawiVersionUpdate : WawiTable
    {
        public VUnhandledWawiVersionUpdate() : base(typeof(Columns))
        {
        }

        public override string TableName
        {
            get { return "draderel_vUnhandledWawiVersionUpdate"; }
        }

        public string Version
        {
            get { return (string)base[(int)Columns.Version]; }
            set { base[(int)Columns.Version] = value; }
        }

        public DateTime InstallationDate
        {
            // A missing date reads as the current time, so the value can differ between two reads
            // of the same row.
            get { return (DateTime?)base[(int)Columns.InstallationDate] ?? DateTime.Now; }
            set { base[(int)Columns.InstallationDate] = value; }
        }


        protected override void RegisterColumns()
        {
            this.RegisterColumn((int)Columns.Version, "cVersion");
            this.RegisterColumn((int)Columns.InstallationDate, "dInstallationDate");
        }

        public static VUnhandledWawiVersionUpdate GetUnhandled(DatabaseConnector wawi)
        {
            var result = wawi.Select<VUnhandledWawiVersionUpdate>()
                             .OrderByDesc(VUnhandledWawiVersionUpdate.Columns.InstallationDate)
                             .Execute();

            if (result == null || result.Count == 0)
            {
                return null;
            }
            
            // For example, with rows 2.1 (newest), 2.0 and 2.1, version 2.0 is marked handled,
            // both 2.1 rows stay pending, and the newest 2.1 row is returned.
            if (result.Count > 1)
            {
                foreach (var unhandled in result)
                {
                    if (unhandled.Version.Equals(result[0].Version) == false)
                    {
                        SetHandled(wawi, unhandled.Version);
                    }
                }
            }

            return result[0];
        }

        /// <summary>
        /// Marks every history row as handled, with no filter; errors are swallowed by DoCatched.
        /// </summary>
        public static void SetHandled(DatabaseConnector wawi)
        {
            Common.Utils.ExceptionUtils.DoCatched(() =>
            {
                wawi.Execute($"UPDATE draderel_tWawiVersionHistory SET draderel_tWawiVersionHistory.bHandled = 1");
            });
        }

        public static void SetHandled(DatabaseConnector wawi, string version)
        {
            Common.Utils.ExceptionUtils.DoCatched(() =>
            {
                // Doubles single quotes so the version fits inside the SQL string literal; for
                // example, a'b becomes a''b. A null version becomes an empty string.
                var escapedVersion = (version ?? string.Empty).Replace("'", "''");
                wawi.Execute($"UPDATE draderel_tWawiVersionHistory SET draderel_tWawiVersionHistory.bHandled = 1 WHERE draderel_tWawiVersionHistory.cVersion = '{escapedVersion}'");
            });
        }

        public enum Columns
        {
            Version = 0,
            InstallationDate = 1
        }
    }
}
