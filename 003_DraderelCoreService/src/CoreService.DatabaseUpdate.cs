/*
 * Checks the stored licence record and shuts the core down when it is missing or unreadable, and
 * keeps the database schemas in line with the model types. Database updates run on a background
 * thread when the settings flag is set, when a consistency check finds differences, or when a
 * marker file is present. The steps run in a fixed order: schema repair, clearing of old triggers,
 * views and procedures, a second schema repair, then ExecuteSqlFile. Schema repair compares the
 * consistency results with the tables that exist on the server and takes CREATE blocks from
 * embedded SQL scripts, either to create a missing table or to ALTER in missing columns. All
 * shared state lives in the ApplicationSettings row, which is read and written through
 * SettingsConnector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FileUtils = Draderel.Utils.FileUtils;
using TextUtils = Draderel.Utils.TextUtils;
using UnicornEnvironment = Draderel.Utils.UnicornEnvironment;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings;
using Draderel.Common.Settings.Access;
using Draderel.Common.Utils;
using Draderel.Scheduler.Tasks;

namespace Draderel.Core.Service
{
  public partial class CoreService : ServiceExpander
  {
    /// <summary>
    /// Returns true only when a licence row exists and its decrypted Active value equals "Y". A
    /// missing row, a failed read or decrypt, or a failed connection all take the same path:
    /// CoreAllowedToRun and OtherServicesAllowedToRun are set false, LastRessourcesCheck is
    /// stamped, and core.OnStop runs. An inactive licence only logs a warning and returns false
    /// without stopping anything.
    /// </summary>
    private static bool CheckLicenceActive(CoreService core)
    {
      bool active = false;
      try
      {
        // The outer DoWith opens a connection with UnicornLogin and the inner one opens a
        // connection with LicenceLogin. A failure to open either connection therefore surfaces in
        // the catch blocks at the end of the method, not inside the lambda.
        DatabaseConnector.DoWith(new Action<DatabaseConnector>((Action<DatabaseConnector>) (unicorn => DatabaseConnector.DoWith(new Action<DatabaseConnector>((Action<DatabaseConnector>) (licence =>
        {
          try
          {
            try
            {
              // Only the first ULicence row is read. An empty licence table yields null here and
              // is treated as tampering.
              ULicence uLicence = licence.Select<ULicence>().ExecuteFirst<ULicence>();
              if ((object) uLicence == null)
              {
                Log.Error("Licence was manipulated, initiate core shutdown.");
                // The settings write sits in a try with an empty catch, so core.OnStop below still
                // runs when the database cannot be reached. Inside the lambda, a null settings
                // object returns early and nothing is written.
                try
                {
                  DatabaseConnector.DoWithUnicorn(new Action<DatabaseConnector>((Action<DatabaseConnector>) (unicornIntern =>
                  {
                    ApplicationSettings applicationSettings = SettingsConnector.LoadSettings(unicornIntern);
                    if (applicationSettings == null)
                      return;
                    applicationSettings.OtherServicesAllowedToRun = false;
                    applicationSettings.CoreAllowedToRun = false;
                    applicationSettings.LastRessourcesCheck = DateTime.Now;
                    ExceptionUtils.DoCatched((Action) (() => SettingsConnector.SaveSettings(unicornIntern, "ProcessUtils", applicationSettings, true)));
                  })));
                }
                catch
                {
                }
                core.OnStop();
              }
              else if (Crypter.Decrypt(uLicence.Active).Equals("Y"))
              {
                active = true;
                Log.Info("=============================================");
                Log.Info("Licence is valid");
                Log.Info("This unicorn 2 installation is registered to:");
                Log.Info("{0}, {1}", (object) Crypter.Decrypt(uLicence.Firma), (object) Crypter.Decrypt(uLicence.Inhaber));
                Log.Info("=============================================");
              }
              else
              {
                Log.Warning("=============================================");
                Log.Warning("Licence is not active");
                Log.Warning("=============================================");
              }
            }
            catch (Exception ex)
            {
              Log.Error(ex);
              Log.Error("Licence was manipulated, initiate core shutdown.");
              try
              {
                DatabaseConnector.DoWithUnicorn(new Action<DatabaseConnector>((Action<DatabaseConnector>) (unicornIntern =>
                {
                  ApplicationSettings applicationSettings = SettingsConnector.LoadSettings(unicornIntern);
                  if (applicationSettings == null)
                    return;
                  applicationSettings.CoreAllowedToRun = false;
                  applicationSettings.OtherServicesAllowedToRun = false;
                  applicationSettings.LastRessourcesCheck = DateTime.Now;
                  ExceptionUtils.DoCatched((Action) (() => SettingsConnector.SaveSettings(unicornIntern, "ProcessUtils", applicationSettings, true)));
                })));
              }
              catch
              {
              }
              core.OnStop();
            }
          }
          catch (DatabaseException ex)
          {
            Log.Error("Could not validate licence, initiate core shutdown.");
            Log.Error((Exception) ex);
            try
            {
              DatabaseConnector.DoWithUnicorn(new Action<DatabaseConnector>((Action<DatabaseConnector>) (unicornIntern =>
              {
                ApplicationSettings applicationSettings = SettingsConnector.LoadSettings(unicornIntern);
                if (applicationSettings == null)
                  return;
                applicationSettings.CoreAllowedToRun = false;
                applicationSettings.OtherServicesAllowedToRun = false;
                applicationSettings.LastRessourcesCheck = DateTime.Now;
                ExceptionUtils.DoCatched((Action) (() => SettingsConnector.SaveSettings(unicornIntern, "ProcessUtils", applicationSettings, true)));
              })));
            }
            catch
            {
            }
            core.OnStop();
          }
          catch (Exception ex)
          {
            Log.Error("Could not validate licence, initiate core shutdown.");
            Log.Wtf(ex);
            try
            {
              DatabaseConnector.DoWithUnicorn(new Action<DatabaseConnector>((Action<DatabaseConnector>) (unicornIntern =>
              {
                ApplicationSettings applicationSettings = SettingsConnector.LoadSettings(unicornIntern);
                if (applicationSettings == null)
                  return;
                applicationSettings.CoreAllowedToRun = false;
                applicationSettings.OtherServicesAllowedToRun = false;
                applicationSettings.LastRessourcesCheck = DateTime.Now;
                ExceptionUtils.DoCatched((Action) (() => SettingsConnector.SaveSettings(unicornIntern, "ProcessUtils", applicationSettings, true)));
              })));
            }
            catch
            {
            }
            core.OnStop();
          }
        })), (ILogin) new LicenceLogin()))), (ILogin) new UnicornLogin());
      }
      catch (ThreadAbortException)
      {
        // ResetAbort cancels the pending thread abort, so the method carries on and returns
        // active, which is still false unless the licence was already confirmed.
        Thread.ResetAbort();
      }
      catch (DatabaseException ex)
      {
        // Reached when the unicorn or licence connection cannot be opened. Both failures are
        // handled by writing the disallow flags and stopping the core.
        Log.Error("Could not connect to unicorn/licence database, initiate core shutdown.");
        Log.Error((Exception) ex);
        try
        {
          DatabaseConnector.DoWithUnicorn(new Action<DatabaseConnector>((Action<DatabaseConnector>) (unicornIntern =>
          {
            ApplicationSettings applicationSettings = SettingsConnector.LoadSettings(unicornIntern);
            if (applicationSettings == null)
              return;
            applicationSettings.CoreAllowedToRun = false;
            applicationSettings.OtherServicesAllowedToRun = false;
            applicationSettings.LastRessourcesCheck = DateTime.Now;
            ExceptionUtils.DoCatched((Action) (() => SettingsConnector.SaveSettings(unicornIntern, "ProcessUtils", applicationSettings, true)));
          })));
        }
        catch
        {
        }
        core.OnStop();
      }
      catch (Exception ex)
      {
        Log.Wtf("Could not connect to unicorn/licence database, initiate core shutdown.");
        Log.Wtf(ex);
        try
        {
          DatabaseConnector.DoWithUnicorn(new Action<DatabaseConnector>((Action<DatabaseConnector>) (unicornIntern =>
          {
            ApplicationSettings applicationSettings = SettingsConnector.LoadSettings(unicornIntern);
            if (applicationSettings == null)
              return;
            applicationSettings.CoreAllowedToRun = false;
            applicationSettings.OtherServicesAllowedToRun = false;
            applicationSettings.LastRessourcesCheck = DateTime.Now;
            ExceptionUtils.DoCatched((Action) (() => SettingsConnector.SaveSettings(unicornIntern, "ProcessUtils", applicationSettings, true)));
          })));
        }
        catch
        {
        }
        core.OnStop();
      }
      // Stays false on every path except the one where the decrypted Active value is "Y".
      return active;
    }

    /// <summary>
    /// Starts the update on a new thread and returns at once. The surrounding try covers only
    /// creating and starting the thread, so exceptions raised inside the thread body are not caught
    /// here.
    /// </summary>
    private static void UpdateDatabases()
    {
      try
      {
        new Thread((ThreadStart) (() =>
        {
          DatabaseConnector unicorn = new DatabaseConnector();
          // Connects with RegistryMasterLogin but takes the database name from UnicornLogin, so
          // the update runs against the unicorn database under those credentials.
          unicorn.Connect((ILogin) new RegistryMasterLogin()
          {
            Database = new UnicornLogin().Database
          });
          ApplicationSettings applicationSettings = SettingsConnector.LoadSettings(unicorn);
          // Differences in the unicorn tables, a licence database that cannot be reached, or
          // differences in ULicence all make this true.
          bool schemeUpdateNeeded = CoreService.SchemeUpdateNeedet(unicorn);
          if (schemeUpdateNeeded)
            Log.Info("Database inconsistency detectet, update scheme");
          bool manualUpdate = false;
          // The presence of this marker file forces an update and also triggers the post-update
          // steps further down.
          string path = Path.Combine(UnicornEnvironment.EnvironmentPath, "manuellesupdate.txt");
          if (File.Exists(path))
          {
            manualUpdate = true;
            Log.Info("Manual update detectet, update database");
          }
          // The flag is cleared and saved before the steps run, so a failed update is not retried
          // because of the flag. A remaining schema difference would still trigger the update on
          // the next run.
          if (applicationSettings.UpdateDatabases | schemeUpdateNeeded | manualUpdate)
          {
            Log.Info("Update databases");
            applicationSettings.UpdateDatabases = false;
            SettingsConnector.SaveSettings(unicorn, "CoreService", applicationSettings, false);
            // Each step goes through its own DoCatched call. UpdateScheme checks the licence
            // database only when the unicorn tables show no differences, so the second
            // UpdateScheme call is the one that reaches the licence tables after the first call
            // has repaired unicorn tables.
            ExceptionUtils.DoCatched(() => CoreService.UpdateScheme(unicorn));
            ExceptionUtils.DoCatched(() => CoreService.ClearOldSql(unicorn));
            ExceptionUtils.DoCatched(() => CoreService.UpdateScheme(unicorn));
            ExceptionUtils.DoCatched(ExecuteSqlFile);
            Log.Info("Databases updated");
          }
          if (manualUpdate)
          {
            // The marker is deleted before the rest of the manual steps, so this branch runs once
            // per marker file even if a later step fails.
            FileUtils.DeleteIfExists(path);
            try
            {
              // Reloads the settings so that resetting ClrProblemCounter to 0 is saved onto the
              // current row, not onto the copy loaded at the start of the thread.
              ApplicationSettings currentSettings = SettingsConnector.LoadSettings(unicorn);
              currentSettings.ClrProblemCounter = 0L;
              SettingsConnector.SaveSettings(unicorn, "Core", currentSettings, true);
            }
            catch (Exception)
            {
            }
            ExceptionUtils.DoCatched(() => Draderel.Updater.Program.RemoveUpdateFlags());
            // Passes the settings Token, or the literal fallback when Token is null.
            ExceptionUtils.DoCatched(() => Draderel.Updater.Program.SetToken(applicationSettings.Token ?? "12345"));
            // The version steps run only when the running Version is below Standardversion. The
            // updater, the stored settings and the static VersionUtils.Version are each set to
            // Standardversion, and each of these writes fails on its own without blocking the
            // others.
            if (VersionUtils.Version < VersionUtils.Standardversion)
            {
              ExceptionUtils.DoCatched(() => Draderel.Updater.Program.SetVersion(VersionUtils.Standardversion));
              try
              {
                try
                {
                  ApplicationSettings currentSettings = SettingsConnector.LoadSettings(unicorn);
                  currentSettings.Version = VersionUtils.Standardversion;
                  SettingsConnector.SaveSettings(unicorn, "Core", currentSettings, true);
                }
                catch (Exception)
                {
                }
                try
                {
                  VersionUtils.Version = VersionUtils.Standardversion;
                }
                catch (Exception)
                {
                }
              }
              catch (Exception ex)
              {
                Log.Warning(ex);
              }
              ExceptionUtils.DoCatched(() => Log.Update("Successfully MANUALLY updated to version {0}", VersionUtils.Standardversion));
              try
              {
                // Saves the settings object loaded at the start of the thread, with
                // LastUpdateInstall stamped to now.
                applicationSettings.LastUpdateInstall = DateTime.Now;
                SettingsConnector.SaveSettings(unicorn, "GUI", applicationSettings, true);
              }
              catch
              {
              }
              // Shows a GUI notice that names the new Standardversion.
              ApplicationSettings.SetGuiNotification(string.Format("unicorn 2 wurde erfolgreich manuell geupdatet (Version: {0})", VersionUtils.Standardversion));
            }
          }
        })).Start();
      }
      catch (Exception ex)
      {
        Log.Warning(ex);
      }
    }

    /// <summary>
    /// Returns true as soon as the unicorn tables, other than ULicence and SysWaitingTasks, show
    /// any difference. It also returns true when the licence database cannot be connected, or when
    /// ULicence differs there. Exceptions other than ConnectException pass through to the caller.
    /// </summary>
    private static bool SchemeUpdateNeedet(DatabaseConnector unicorn)
    {
      if (unicorn.CheckConsistencyExcept(typeof (ULicence), typeof (SysWaitingTasks)).Count > 0)
        return true;
      DatabaseConnector databaseConnector = new DatabaseConnector();
      try
      {
        databaseConnector.Connect((ILogin) new LicenceLogin());
      }
      catch (ConnectException ex)
      {
        Log.Error("Error on connecting to licence database", ex);
        return true;
      }
      return databaseConnector.CheckConsistencyOf(typeof (ULicence)).Count > 0;
    }

    /// <summary>
    /// Repairs the unicorn tables when they differ. Only when they show no differences does it
    /// connect to the licence database and repair ULicence, so a single call never touches both
    /// databases.
    /// </summary>
    private static void UpdateScheme(DatabaseConnector unicorn)
    {
      Dictionary<Type, List<string>> dictionary = new Dictionary<Type, List<string>>();
      try
      {
        Log.Info("Check unicorn database consistency");
        // A failed check leaves the dictionary empty, which is then handled as "no updates needed"
        // and leads on to the licence check.
        dictionary = unicorn.CheckConsistencyExcept(typeof (ULicence), typeof (SysWaitingTasks));
      }
      catch (Exception ex)
      {
        Log.Error("Error on checkConsistency {0}", ex.Message);
      }
      if (dictionary.Count > 0)
      {
        try
        {
          Log.Info("Unicorn database updates needet");
          CoreService.UpdateDatabase(dictionary);
        }
        catch (Exception ex)
        {
          Log.Error("Error on updating unicorn database {0}", ex.Message);
        }
      }
      else
      {
        Log.Info("No unicorn database updates needet");
        DatabaseConnector databaseConnector = new DatabaseConnector();
        Log.Info("Try connecting to licence database");
        try
        {
          // A failed connect is only logged. The consistency check below then runs on the
          // unconnected connector, and any error it raises is caught there, leaving the dictionary
          // empty.
          databaseConnector.Connect((ILogin) new LicenceLogin());
          Log.Info("Successfully connected");
        }
        catch (ConnectException ex)
        {
          Log.Error("Error on connecting to licence database", ex);
        }
        Dictionary<Type, List<string>> unicornErrors = new Dictionary<Type, List<string>>();
        try
        {
          Log.Info("Check licence database consistency");
          unicornErrors = databaseConnector.CheckConsistencyOf(typeof (ULicence));
        }
        catch (Exception ex)
        {
          Log.Error("Error on checkConsistency {0}", ex.Message);
        }
        if (unicornErrors.Count > 0)
        {
          try
          {
            Log.Info("Licence database updates needet");
            CoreService.UpdateDatabase(unicornErrors);
          }
          catch (Exception ex)
          {
            Log.Error("Error on updating licence database {0}", ex.Message);
          }
        }
        else
          Log.Info("No licence database updates needet");
      }
    }

    /// <summary>
    /// Joins the five embedded scripts with blank lines between them. UpdateDatabase takes the
    /// first matching block it finds, so a table defined in an earlier script wins over a later
    /// one.
    /// </summary>
    private static string GetSql()
    {
      return string.Empty + Properties.Resources.draderel + "\r\n\r\n" + Properties.Resources.licence + "\r\n\r\n" + Properties.Resources.unicornProcedure + "\r\n\r\n" + Properties.Resources.draderelTrigger + "\r\n\r\n" + Properties.Resources.draderelView;
    }

    /// <summary>
    /// For each model type with differences it works out the table name, lists the tables that
    /// exist, and finds that table's CREATE block in the combined script. It runs the whole block
    /// when the table is missing, or one ALTER TABLE ADD per missing column when the table exists.
    /// </summary>
    private static void UpdateDatabase(Dictionary<Type, List<string>> unicornErrors)
    {
      Log.Info("Updating database");
      string appToken = string.Empty;
      DatabaseConnector.DoWith(unicorn =>
      {
        try
        {
          ApplicationSettings applicationSettings = SettingsConnector.LoadSettings(unicorn);
          if (applicationSettings == null)
            return;
          appToken = applicationSettings.Token;
        }
        catch
        {
        }
      }, (ILogin) new UnicornLogin());
      Log.Info("Check permissions");
      string registryToken = string.Empty;
      try
      {
        registryToken = RegistryAccess.Get()["Token"];
      }
      catch
      {
      }
      if (unicornErrors.Count > 0)
        Log.Info("Update database schema");
      else
        Log.Info("No database schema update required");
      foreach (KeyValuePair<Type, List<string>> unicornError in unicornErrors)
      {
        // Entries with a null type or an empty type name are skipped.
        if (!(unicornError.Key == (Type) null) && TextUtils.HasContent(unicornError.Key.Name, false))
        {
          bool tableExists = false;
          char firstChar = unicornError.Key.Name[0];
          // A leading 'U' is replaced with 't', so UShop maps to tShop, while SysWaitingTasks
          // stays SysWaitingTasks. isView only changes the log wording.
          string tableName = firstChar.Equals('U') ? "t" + unicornError.Key.Name.Substring(1) : unicornError.Key.Name;
          bool isView = tableName.ToLower().StartsWith("v");
          Log.Info("{0}: {1}", isView ? "View" : "Table", tableName);
          List<string> existingTables = new List<string>();
          MasterLogin masterLogin = new MasterLogin();
          // Licence types use the licence password, database and instance. All other types use the
          // unicorn database and instance but still take the licence password.
          if (TextUtils.HasContent(unicornError.Key.FullName, false) && unicornError.Key.FullName.Contains("Licence"))
          {
            LicenceLogin licenceLogin = new LicenceLogin();
            masterLogin.Password = licenceLogin.Password;
            masterLogin.Database = licenceLogin.Database;
            masterLogin.Instance = licenceLogin.Instance;
          }
          else
          {
            UnicornLogin unicornLogin = new UnicornLogin();
            masterLogin.Password = new LicenceLogin().Password;
            masterLogin.Database = unicornLogin.Database;
            masterLogin.Instance = unicornLogin.Instance;
          }
          DatabaseConnector lookup = new DatabaseConnector();
          lookup.Connect((ILogin) masterLogin);
          // Each table info entry must contain '!', and the text before the first '!' is the table
          // name. An entry without '!' makes Substring(0, -1) throw ArgumentOutOfRangeException,
          // which ends this method.
          foreach (string tableInfo in lookup.GetTableInfos())
          {
            string existingTable = tableInfo.Substring(0, tableInfo.IndexOf('!'));
            if (!existingTables.Contains(existingTable))
              existingTables.Add(existingTable);
          }
          if (existingTables.Contains(tableName))
            tableExists = true;
          // A table also counts as existing under the draderel_ prefix.
          if (!tableExists && existingTables.Contains("draderel_" + tableName))
            tableExists = true;
          string sql = CoreService.GetSql();
          // Scans the script line by line. A start line opens the block, every later line is
          // appended, and the first appended line containing ");" closes it. The start line itself
          // is not checked for ");". Example: for tShop, the line CREATE TABLE "tShop" ( starts
          // the query, a column line such as kShop INT, is appended, and ); ends the loop.
          bool inCreateBlock = false;
          string query = string.Empty;
          if (!TextUtils.HasContent(sql, false))
          {
            Log.Warning("No SQL found");
          }
          else
          {
            using (StringReader stringReader = new StringReader(sql))
            {
              string line;
              while ((line = stringReader.ReadLine()) != null)
              {
                if (inCreateBlock)
                {
                  query = query + line + "\r\n";
                  if (line.Contains(");"))
                    break;
                }
                // A block starts at a CREATE TABLE with the quoted name, or at an IF NOT EXISTS
                // sysobjects guard with one or two spaces before WITH, with or without the
                // draderel_ prefix. Both sides are upper-cased, so case is ignored. The closing
                // quote keeps tShop from matching tShopItem.
                if (!inCreateBlock && (line.ToUpper().Contains(string.Format("CREATE TABLE \"{0}\"", tableName.ToUpper())) || line.ToUpper().Contains(string.Format("IF NOT EXISTS (SELECT * FROM SYSOBJECTS WITH (NOLOCK) WHERE NAME = '{0}'", tableName.ToUpper())) || line.ToUpper().Contains(string.Format("IF NOT EXISTS (SELECT * FROM SYSOBJECTS  WITH (NOLOCK) WHERE NAME = '{0}'", tableName.ToUpper())) || (line.ToUpper().Contains(string.Format("IF NOT EXISTS (SELECT * FROM SYSOBJECTS WITH (NOLOCK) WHERE NAME = 'DRADEREL_{0}'", tableName.ToUpper())) || line.ToUpper().Contains(string.Format("IF NOT EXISTS (SELECT * FROM SYSOBJECTS  WITH (NOLOCK) WHERE NAME = 'DRADEREL_{0}'", tableName.ToUpper())))))
                {
                  inCreateBlock = true;
                  query = line + "\r\n";
                }
              }
            }
            if (TextUtils.HasContent(query, false))
            {
              if (tableExists)
              {
                Log.Info("{0} already exists: {1}", isView ? "View" : "Table", tableName.ToUpper());
                // An existing table with an empty column list only logs a warning and makes no
                // change.
                if (unicornError.Value != null && unicornError.Value.Count == 0)
                  Log.Warning("No missed column found");
                foreach (string columnError in unicornError.Value)
                {
                  // Strips the error text down to the column name. Example: Column "cName" not
                  // found loses "Column", then "not found", then the quotes become spaces, and
                  // removing all spaces leaves cName.
                  string missingColumn = columnError.Replace("Column", string.Empty);
                  missingColumn = missingColumn.Replace("not found", string.Empty);
                  missingColumn = missingColumn.Replace('"', ' ');
                  missingColumn = missingColumn.Replace(" ", string.Empty);
                  if (TextUtils.HasContent(missingColumn, false))
                  {
                    Log.Info("missing column found: {0}", missingColumn);
                    Log.ReleaseVerbose("Query is {0}", query);
                    string columnQuery = string.Empty;
                    using (StringReader queryReader = new StringReader(query))
                    {
                      string queryLine;
                      while ((queryLine = queryReader.ReadLine()) != null)
                      {
                        Log.ReleaseVerbose("Check line for missing column: {0}", queryLine);
                        // Case-insensitive substring test: the first line of the block that
                        // contains the name is used, including a line for a longer column whose
                        // name contains it.
                        if (queryLine.ToUpper().Contains(missingColumn.ToUpper()))
                        {
                          Log.ReleaseVerbose("Found column");
                          // Example: the line   cName NVARCHAR(255) NULL, becomes ALTER TABLE
                          // tShop ADD   cName NVARCHAR(255) NULL, which is then trimmed, loses the
                          // trailing comma, and gets a closing semicolon.
                          columnQuery = string.Format("ALTER TABLE {0} ADD {1}", tableName, queryLine);
                          Log.ReleaseVerbose("ColumnQuery is: {0}", columnQuery);
                          break;
                        }
                      }
                    }
                    if (TextUtils.HasContent(columnQuery, false))
                    {
                      columnQuery = columnQuery.Trim();
                      if (TextUtils.LastChar(columnQuery).Equals(","))
                        columnQuery = columnQuery.Substring(0, columnQuery.Length - 1);
                      columnQuery = columnQuery + ";";
                      // Each column is added in its own statement over the master login chosen
                      // above.
                      DatabaseConnector.DoWith(master => master.Execute(columnQuery), (ILogin) masterLogin);
                    }
                    else
                      Log.Warning("ColumnQuery is empty!");
                  }
                }
              }
              else
              {
                Log.Info("{0} is missing: {1}", isView ? "View" : "Table", tableName.ToUpper());
                // Executes the whole CREATE block, including any IF NOT EXISTS guard line it
                // started with.
                DatabaseConnector.DoWith(master => master.Execute(query), (ILogin) masterLogin);
              }
            }
            else
              Log.ReleaseVerbose("Couldn't build query");
          }
        }
      }
    }

    /// <summary>
    /// Runs the wawiClear script once on each distinct JtlAccess of shops with SyncArtikel set,
    /// then runs draderelClear on the unicorn database. The two parts sit in separate try blocks,
    /// so a failure on a shop database does not skip the unicorn cleanup.
    /// </summary>
    private static void ClearOldSql(DatabaseConnector unicorn)
    {
      Log.Info("Clear old wawi trigger, views, procedures, functions, ...");
      try
      {
        List<UShop> shops = UShop.GetShops(unicorn, true);
        // The HashSet drops equal JtlAccess entries, so several shops sharing one access run the
        // script only once.
        HashSet<JTLAccess> jtlAccessSet = new HashSet<JTLAccess>();
        foreach (UShop uShop in shops)
        {
          ShopSettings shopSettings = ShopSettings.Load(unicorn, uShop);
          if (shopSettings.SyncArtikel)
            jtlAccessSet.Add(shopSettings.JtlAccess);
        }
        foreach (ILogin login in jtlAccessSet)
          DatabaseConnector.DoWith(wawi => wawi.Execute(Properties.Resources.wawiClear), login);
      }
      catch (Exception ex)
      {
        Log.Warning(ex);
      }
      Log.Info("Clear old unicorn trigger, views, procedures, functions");
      try
      {
        unicorn.Execute(Properties.Resources.draderelClear);
      }
      catch (Exception ex)
      {
        Log.Warning(ex);
      }
    }
  }
}
