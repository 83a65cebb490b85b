/*
 * Drives the Updater end to end as a separate mono process. Each test first calls SetUp, which
 * writes the shop's Wawi version and the skip list into the databases the Updater reads. It then
 * calls RunUpdater, which starts a private copy of Updater.exe whose config sends every update
 * server address to the local feed folder. The test finally asserts on the lines the process
 * logged and on the files left in its install folder. Every run gets a fresh folder under the
 * system temp path, so install folders and logs never mix between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Utils;
using Draderel.Interface;
using Xunit;
using static Draderel.Tests.StandIn;

namespace Draderel.Tests {
    /// <summary>
    /// The Updater (005) run as its temp copy runs once RunLocalTemp has started it, against the
    /// update feed in stubs/updatefeed (one package, 2.1.0.32, for Wawi versions 1.0.0.0 to
    /// 1.5.99.0), on the MariaDB stand-in: the database UNICORN made afresh with the product's
    /// schema, one shop whose Wawi is the database dbupdaterwawi.
    /// </summary>
    public class UpdaterTests {
        /// <summary>
        /// SetUp creates and fills this database, and the shop settings point the Updater's
        /// per-shop version check at it.
        /// </summary>
        private const string WawiDatabase = "dbupdaterwawi";

        /// <summary>
        /// Installed version 2.1.0.31; the settings' Wawi bounds start at 0.0.0.0 (the feed's
        /// bounds raise them); the shop's Wawi tells wawiVersion.
        /// </summary>
        private static void SetUp(string wawiVersion, List<Version> updatesToSkip) {
            SetUpInstance();
            VersionUtils.Version = new Version("2.1.0.31");
            // The database is created through the dbtest login before anything logs into it by
            // name, and IF NOT EXISTS lets repeated runs pass this step.
            DatabaseConnector.DoWith(db => db.Execute("CREATE DATABASE IF NOT EXISTS \"" + WawiDatabase + "\""), LoginTo("dbtest"));
            DatabaseConnector.DoWith(wawi => {
                // Dropping and recreating tversion leaves exactly one row, so the version the
                // Updater reads is the one the test passed in.
                wawi.Execute("DROP TABLE IF EXISTS \"tversion\"");
                wawi.Execute("CREATE TABLE \"tversion\" (\"cVersion\" VARCHAR(255) NULL)");
                wawi.Execute("INSERT INTO \"tversion\" (\"cVersion\") VALUES ('" + wawiVersion + "')");
            }, LoginTo(WawiDatabase));
            DatabaseConnector.DoWith(unicorn => {
                var settings = unicorn.LoadSettings();
                settings.MinWawiVersion = new Version("0.0.0.0");
                settings.MaxWawiVersion = new Version("0.0.0.0");
                settings.UpdatesToSkip = updatesToSkip;
                SettingsConnector.SaveSettings(unicorn, "test", settings);
                var shop = new UShop { Name = "Testshop", Marketplace = Marketplaces.Real };
                unicorn.Insert(shop);
                var shopSettings = unicorn.LoadSettings(shop);
                // The shop's Wawi access points at the local server and the database created
                // above, so the per-shop check reads the tversion row.
                shopSettings.JtlAccess.Instance = "127.0.0.1";
                shopSettings.JtlAccess.Database = WawiDatabase;
                shopSettings.JtlAccess.User = "sa";
                shopSettings.JtlAccess.Password = SaPassword;
                SettingsConnector.SaveSettings(unicorn, "test", shop, shopSettings);
            }, LoginTo(UnicornLogin.DatabaseName));
        }

        /// <summary>
        /// Starts Updater.exe from a copy below TMPDIR/Draderel whose environment.path names a fresh
        /// install folder, with this test's .config plus the feed for the update servers'
        /// addresses. Returns its log once it has ended, or once a line holds stopAt (then the
        /// process this test started is killed, before the Updater kills processes by name).
        /// </summary>
        private static string RunUpdater(string source, string stopAt, out string install) {
            // A new GUID-named root per call keeps the install folder, the temp copy and the
            // config of repeated runs apart.
            string root = Path.Combine(Path.GetTempPath(), "updatertest-" + Guid.NewGuid().ToString("N"));
            install = Path.Combine(root, "install");
            // The copy lies below root/tmp/Draderel, and TMPDIR is set to root/tmp further down,
            // so the process finds itself inside its own temp location.
            string copy = Path.Combine(root, "tmp", "Draderel", "copy");
            Directory.CreateDirectory(install);
            Directory.CreateDirectory(copy);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Every DLL next to the test binaries is copied along with Updater.exe, so the process
            // loads the same assemblies the tests were built against.
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(new[] { Path.Combine(bin, "Updater.exe") })) {
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            }
            // environment.path holds the install folder as plain text, and the rollup zip and
            // Update marker files the tests check are looked for below that folder.
            File.WriteAllText(Path.Combine(copy, "environment.path"), install);

            // source is this test file's compile-time path, and the feed folder is found relative
            // to it. The trailing slash makes the file URI name a directory.
            string feed = new Uri(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "stubs", "updatefeed")) + "/").AbsoluteUri;
            // The test runner's own config file is the base, so the appSettings it already holds
            // carry over to the Updater.
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // One appSettings entry is added for each of the three update server addresses, all
            // with the local feed URI as value.
            foreach (int server in new[] { 1, 2, 3 }) {
                config.Root.Element("appSettings").Add(new XElement("add",
                    new XAttribute("key", "updateSystem:http://update" + server + ".example/"), new XAttribute("value", feed)));
            }
            config.Save(Path.Combine(copy, "Updater.exe.config"));

            // Both output streams are redirected so every line can be collected, and
            // UseShellExecute must be false for that and for the TMPDIR override.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(copy, "Updater.exe") + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = copy
            };
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(root, "tmp");
            var log = new StringBuilder();
            using (var process = new Process { StartInfo = info }) {
                // The output handler sets this event once a line holds stopAt, and the polling
                // loop reads it.
                var stopped = new System.Threading.ManualResetEventSlim();
                process.OutputDataReceived += (s, e) => {
                    if (e.Data == null) return;
                    // The output and error handlers run on other threads, so every append and the
                    // final read take the lock on the shared builder.
                    lock (log) log.AppendLine(e.Data);
                    // With stopAt null the event is never set, and the loop ends only on exit or
                    // after the timeout.
                    if (stopAt != null && e.Data.Contains(stopAt)) stopped.Set();
                };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                var watch = Stopwatch.StartNew();
                // The loop polls every 100 ms for up to 90 seconds. A run stopped at "Wait 30
                // seconds" leaves the loop as soon as that line arrives, not after the wait.
                while (!process.HasExited && !stopped.IsSet && watch.Elapsed < TimeSpan.FromSeconds(90)) {
                    System.Threading.Thread.Sleep(100);
                }
                // This kills the started process whether the loop ended on the stop line or on the
                // timeout, so the run ends before the Updater's later steps.
                if (!process.HasExited) {
                    process.Kill();
                }
                // This waits at most ten seconds for the process to end after an exit or a kill.
                process.WaitForExit(10000);
            }
            lock (log) return log.ToString();
        }

        [Fact]
        public void WawiBelowTheUpdatesMinimumCancelsTheUpdate() {
            SetUp("0.9.0.0", new List<Version>());
            string install;
            string log = RunUpdater(Source(), null, out install);
            Assert.Contains("Update found, version 2.1.0.32", log);
            Assert.Contains("MinWawiVersion in update is 1.0.0.0", log);
            Assert.Contains("does not achieve minimum wawi version of update (shop is: 0.9.0.0, update needs at least: 1.0.0.0)", log);
            Assert.Contains("Cancel unicorn update now", log);
            Assert.False(File.Exists(Path.Combine(install, "Update-2.1.0.32.txt")));
        }

        [Fact]
        public void WawiAboveTheUpdatesMaximumCancelsTheUpdate() {
            SetUp("1.6.0.0", new List<Version>());
            string install;
            string log = RunUpdater(Source(), null, out install);
            Assert.Contains("does not achieve maximum wawi version of update (shop is: 1.6.0.0, update needs at most: 1.5.99.0)", log);
            Assert.Contains("Cancel unicorn update now", log);
            Assert.False(File.Exists(Path.Combine(install, "Update-2.1.0.32.txt")));
        }

        [Fact]
        public void WawiWithinTheUpdatesRangeGoesOnToInstall() {
            SetUp("1.2.0.0", new List<Version>());
            string install;
            string log = RunUpdater(Source(), "Wait 30 seconds", out install);
            Assert.Contains("Check wawi version for all shops", log);
            Assert.DoesNotContain("does not achieve", log);
            Assert.Contains("Create update-rollup-point: 2.1.0.31", log);
            Assert.Contains("Stopping services", log);
            Assert.True(File.Exists(Path.Combine(install, "Rollup", "2.1.0.31.zip")));
        }

        [Fact]
        public void SkippedVersionIsNeitherDownloadedNorInstalled() {
            // The skip list holds exactly the feed's version, so the Updater gives up before the
            // download even though the Wawi version fits the range.
            SetUp("1.2.0.0", new List<Version> { new Version("2.1.0.32") });
            string install;
            string log = RunUpdater(Source(), null, out install);
            Assert.Contains("Update skipped, because of rollup for this version already done!", log);
            Assert.DoesNotContain("Download update now", log);
            Assert.False(File.Exists(Path.Combine(install, "Update-2.1.0.32.txt")));
        }

        /// <summary>
        /// CallerFilePath fills source with the calling file's compile-time path, which RunUpdater
        /// needs to locate the feed folder.
        /// </summary>
        private static string Source([CallerFilePath] string source = null) {
            return source;
        }
    }
}
