/*
 * Checks the licence against the licence database while a unicorn connection is held, and records
 * the result in the shared ServiceExpander's LicenceActive flag. It logs a banner when the flag
 * turns from inactive to active. Any failure to check, validate or connect clears the run
 * permissions in the stored application settings through StopAll and then stops the service with
 * core.Stop. DoWork returns zero on every path.
 */
namespace Draderel.Scheduler.Tasks
{
  using Draderel.Licence;
  using Draderel.Common.Database;
  using Draderel.Common.Database.Licence;
  using Draderel.Common.Database.Unicorn;
  using Draderel.Scheduler.Executor;
  using System;
  using System.Threading;
  using Draderel.Common.Utils;
  using Draderel.Common.Settings;
  using Draderel.Common.Logging;

  public class TaskCheckLicence : Task
  {
    private ServiceExpander core;

    public TaskCheckLicence(ServiceExpander core)
    {
      this.core = core;
    }

    /// <summary>
    /// Opens its own unicorn connection and swallows every failure, so the callers always go on to
    /// core.Stop.
    /// </summary>
    private static void StopAll()
    {
      try
      {
        DatabaseConnector.DoWithUnicorn(delegate(DatabaseConnector unicornIntern)
        {
          ApplicationSettings appSettings = SettingsConnector.LoadSettings(unicornIntern);
          // When no settings load, nothing is changed or saved.
          if (appSettings != null)
          {
            appSettings.CoreAllowedToRun = false;
            appSettings.OtherServicesAllowedToRun = false;
            appSettings.LastRessourcesCheck = DateTime.Now;
            // The save is wrapped in ExceptionUtils.DoCatched at error level, so a failed write
            // does not reach the empty catch below.
            ExceptionUtils.DoCatched(delegate() { SettingsConnector.SaveSettings(unicornIntern, "ProcessUtils", appSettings, true); }, false, Log.LogLevel.Error);
          }
        });
      }
      catch { }
    }

    protected override int DoWork()
    {
      try
      {
        DatabaseConnector.DoWith(delegate(DatabaseConnector unicorn)
        {
          DatabaseConnector.DoWith(delegate(DatabaseConnector licence)
          {
            try
            {
              try
              {
                // An inactive result only logs a warning and updates the flag; the service is not
                // stopped here.
                bool licenceActive = Lic.CheckFullLicence(licence, Lic.GetLicence(licence));
                if (!licenceActive)
                {
                  Log.Warning("Licence not active");
                }
                else if (!core.LicenceActive)
                {
                  Log.Info("=========================");
                  Log.Info("Licence is active again!");
                  Log.Info("=========================");
                }
                // The flag is left at its last value when the check throws.
                core.LicenceActive = licenceActive;
              }
              catch (Exception e)
              {
                Log.Error("Could not check full licence");
                Log.Error(e);

                StopAll();

                core.Stop();
              }

              // Validate runs even when the check above failed and core.Stop was already called;
              // its two catch blocks differ only in log level.
              Lic.Validate(licence);
            }
            catch (DatabaseException e)
            {
              Log.Error("Could not validate licence");
              Log.Error(e);

              StopAll();

              core.Stop();
            }
            catch (Exception e)
            {
              Log.Wtf("Could not validate licence");
              Log.Wtf(e);

              StopAll();

              core.Stop();
            }
          }, new LicenceLogin());
        }, new UnicornLogin());

        return 0;
      }
      catch (ThreadAbortException)
      {
        // ResetAbort cancels the abort so the thread keeps running, and zero is returned.
        Thread.ResetAbort();

        return 0;
      }
      catch (DatabaseException e)
      {
        // This is reached mainly when opening a connection fails, since the inner handlers catch
        // everything thrown by the checks.
        Log.Error("Could not connect to unicorn/licence database");
        Log.Error(e);

        StopAll();

        core.Stop();

        return 0;
      }
      catch (Exception e)
      {
        Log.Wtf("Could not connect to unicorn/licence database");
        Log.Wtf(e);

        StopAll();

        core.Stop();

        return 0;
      }
    }
  }
}
