/*
 * Opens its own unicorn connection, loads the application settings and runs Manager.Backup only
 * when AutoBackupAktiv is set. It logs any failure and returns zero.
 */
namespace Draderel.Scheduler.Tasks
{
  using Draderel.BackupManager;
  using Draderel.Common.Settings;
  using Draderel.Common.Database.Unicorn;
  using Draderel.Common.Database;
  using Draderel.Scheduler.Executor;
  using Draderel.Common.Logging;
  using System;
  using System.Threading;

  public class TaskBackup : Task
  {

    protected override int DoWork()
    {
      try
      {
        Log.Method();

        try
        {
          DatabaseConnector.DoWith(delegate(DatabaseConnector unicorn)
          {
            ApplicationSettings appSettings = SettingsConnector.LoadSettings(unicorn);

            if (appSettings.AutoBackupAktiv)
              Manager.Backup(unicorn, null);

            // This is set on the loaded settings object whether or not a backup ran.
            appSettings.LastAutoBackup = DateTime.Now;
          }, new UnicornLogin());
        }
        catch (Exception e)
        {
          Log.Error("Error during backup");
          Log.Error(e);
        }

        return 0;
      }
      catch (ThreadAbortException)
      {
        // ResetAbort cancels the pending abort, so the thread carries on and the task reports zero
        // instead of ending the thread.
        Thread.ResetAbort();

        return 0;
      }
    }

  }
}
