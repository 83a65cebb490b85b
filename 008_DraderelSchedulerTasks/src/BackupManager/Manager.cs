namespace Draderel.BackupManager
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Draderel.Common.Database;
    using Draderel.Common.Database.Unicorn;
    using Draderel.Common.Logging;
    using Draderel.Utils;

    /// <summary>
    /// Backups of the Unicorn database, written by the database server to a file.
    /// </summary>
    public static class Manager
    {
        /// <summary>
        /// Backs the Unicorn database up into the file path; null means a new file in the folder
        /// Backup of the installation, named by the time.
        /// </summary>
        public static void Backup(DatabaseConnector unicorn, string path)
        {
            if (path == null)
            {
                string folder = Path.Combine(UnicornEnvironment.EnvironmentPath, "Backup");
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, string.Format("{0}_{1:yyyyMMdd_HHmmss}.bak", UnicornLogin.DatabaseName, DateTime.Now));
            }

            Log.Info("Backup of {0} to {1}", UnicornLogin.DatabaseName, path);
            unicorn.NonQuery("BACKUP DATABASE \"" + UnicornLogin.DatabaseName + "\" TO DISK = @p0 WITH INIT", new List<object> { path });
        }
    }
}
