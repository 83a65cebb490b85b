using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings.Access;
using Draderel.Core.Service;
using Draderel.Interface;
using Draderel.Scheduler.Executor;
using Draderel.Scheduler.Tasks;
using Draderel.Utils;
using Newtonsoft.Json;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static Draderel.Tests.StandIn;

// A service whose licence check refused keeps its threads running, as its code says; they end
// with the test process, so the service's tests run after all others.
[assembly: TestCollectionOrderer("Draderel.Tests.CoreServiceTestsLast", "Draderel.Tests")]

namespace Draderel.Tests {
    public class CoreServiceTestsLast : ITestCollectionOrderer {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) {
            return testCollections.OrderBy(collection => collection.DisplayName.Contains(nameof(CoreServiceTests)));
        }
    }

    /// <summary>
    /// The CoreService (003) on the MariaDB stand-in (stubs/mariadb.sh): its start up to the
    /// licence check, which the stand-in's licence data (no licence) fails, and, behind the check,
    /// its lazy timer queueing the present task classes. The timers' intervals come from the
    /// parameters.json beside CoreService.exe, as the service reads it; all are 0 (no timer) but
    /// the one a test runs.
    /// </summary>
    public class CoreServiceTests : IDisposable {
        private static readonly string ParameterFile = Path.Combine(Path.GetDirectoryName(typeof(CoreService).Assembly.Location), "parameters.json");

        private CoreService service;

        /// <summary>
        /// parameters.json with every timer interval 0 but the ones given.
        /// </summary>
        private static void WriteParameters(Dictionary<string, int> intervals) {
            var file = new CoreParameterFile();
            foreach (var property in typeof(CoreParameterFile).GetProperties().Where(p => p.PropertyType == typeof(int?) && p.Name.Contains("Intervall"))) {
                property.SetValue(file, intervals.ContainsKey(property.Name) ? intervals[property.Name] : 0);
            }
            file.CheckCredentials = 0;
            file.CheckVersion = 0;
            file.CheckWawiUpdates = 0;
            File.WriteAllText(ParameterFile, JsonConvert.SerializeObject(file));
        }

        private static List<TaskExecutor> Executors() {
            return (List<TaskExecutor>)typeof(CoreService).GetField("Executors", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        /// <summary>
        /// Stops the service; OnStop shuts the executors down on a thread of its own, so this waits
        /// for that here, and no task of the service runs on into the next test.
        /// </summary>
        public void Dispose() {
            if (service != null) {
                service.TestStop();
                foreach (var executor in Executors().ToList()) executor.Shutdown();
            }
            File.Delete(ParameterFile);
        }

        /// <summary>
        /// The executors and timers of the service as StartTimers sets them up, behind the licence check.
        /// </summary>
        private void StartTimers() => typeof(CoreService).GetMethod("StartTimers", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);

        [Fact]
        public void StartStopsAtTheLicenceCheck() {
            SetUpInstance();
            AddShop(settings => settings.SyncArtikel = true);
            WriteParameters(new Dictionary<string, int>());
            DatabaseConnector.DoWithUnicorn(unicorn => {
                var settings = unicorn.LoadSettings();
                settings.ArticleSyncActive = 3;
                settings.CoreAllowedToRun = true;
                settings.OtherServicesAllowedToRun = true;
                unicorn.SaveSettings("test", settings);
            });

            service = new CoreService();
            var created = DatabaseConnector.DoWith(unicorn => unicorn.LoadSettings(), new UnicornLogin());
            Assert.Equal(0, created.ArticleSyncActive);

            service.TestStart();

            // No licence row: the check logs the manipulation, forbids the core and the other
            // services to run, and stops the core.
            Assert.False(service.LicenceActive);
            var started = DatabaseConnector.DoWith(unicorn => unicorn.LoadSettings(), new UnicornLogin());
            Assert.False(started.CoreAllowedToRun);
            Assert.False(started.OtherServicesAllowedToRun);
        }

        [Fact]
        public void LazyTimerQueuesThePresentTaskClassesForASyncingShop() {
            SetUpInstance();
            // Default settings else: the pass counter starts at 0.
            AddShop(settings => settings.SyncArtikel = settings.SyncStock = settings.SyncCategorie = settings.SyncOrder = true);
            WriteParameters(new Dictionary<string, int> { { "LazyIntervall", 1500 } });

            // Behind the licence check: the executors and timers as StartTimers sets them up.
            service = new CoreService();
            StartTimers();
            var executors = Executors().GroupBy(e => e.Name).ToDictionary(g => g.Key, g => g.Last());

            // Every worker of the four executors the tick fills is held, so its tasks stay queued.
            var held = new[] { executors["ExecutorAddParallel"], executors["ExecutorSetParallel"], executors["ExecutorAddSerial"], executors["ExecutorSetSerial"] };
            using (var release = new ManualResetEventSlim()) {
                var running = new CountdownEvent(held.Sum(e => e.WorkerCount));
                foreach (var executor in held) {
                    for (int i = executor.WorkerCount; i > 0; i--) executor.AddTask(new Hold(running, release));
                }
                Assert.True(running.Wait(TimeSpan.FromSeconds(10)));

                var until = DateTime.Now.AddSeconds(10);
                while (DateTime.Now < until && Queued(executors["ExecutorSetSerial"]).Count < 1) Thread.Sleep(100);

                Assert.Equal(new[] { "TaskSyncArtikel.LazyAdd", "TaskSyncBestellungGet", "TaskSyncBestellungRest", "TaskSyncBestellungSent", "TaskSyncLogistiker" }, Queued(executors["ExecutorAddParallel"]).OrderBy(n => n));
                Assert.Equal(new[] { "TaskSyncArtikel.LazyRest", "TaskSyncArtikel.QuickRest", "TaskSyncArtikel.QuickRestPrio" }, Queued(executors["ExecutorSetParallel"]));
                Assert.Equal(new[] { "TaskSyncArtikel.QuickDelete" }, Queued(executors["ExecutorSetSerial"]));
                Assert.Equal(new[] { "TaskSyncArtikel.Normal" }, Queued(executors["ExecutorAddSerial"]));
                release.Set();
            }
        }

        [Fact]
        public void LazyTimerQueuesNoOrderTasksWhileAnOrderTaskIsCountedAsRunning() {
            SetUpInstance();
            WriteParameters(new Dictionary<string, int> { { "LazyIntervall", 500 } });
            void OrderSyncActive(long count) => DatabaseConnector.DoWithUnicorn(unicorn => {
                var settings = unicorn.LoadSettings();
                settings.OrderSyncActive = count;
                unicorn.SaveSettings("test", settings);
            });

            // Behind the licence check, with an order task counted as running (after the
            // constructor's reset of the counters), for a shop added after the start: the
            // constructor gave it no modulo.
            service = new CoreService();
            AddShop(settings => settings.SyncArtikel = settings.SyncOrder = true);
            OrderSyncActive(1);
            StartTimers();
            var executor = Executors().Last(e => e.Name == "ExecutorAddParallel");
            using (var release = new ManualResetEventSlim()) {
                var running = new CountdownEvent(executor.WorkerCount);
                for (int i = executor.WorkerCount; i > 0; i--) executor.AddTask(new Hold(running, release));
                Assert.True(running.Wait(TimeSpan.FromSeconds(10)));

                Thread.Sleep(3000);
                Assert.Equal(new[] { "TaskSyncArtikel.LazyAdd" }, Queued(executor).Distinct());

                OrderSyncActive(0);
                var until = DateTime.Now.AddSeconds(10);
                while (DateTime.Now < until && !Queued(executor).Contains("TaskSyncBestellungGet")) Thread.Sleep(100);
                Assert.Contains("TaskSyncBestellungGet", Queued(executor));
                release.Set();
            }
        }

        [Fact]
        public void SettingsCheckResetsARootCategoryThatTheWawiLacks() {
            SetUpInstance();
            // Category 77 is in no Wawi: eazybusiness holds none of that id.
            var shop = AddShop(settings => (settings.SyncArtikel, settings.RootKategorie) = (true, 77));
            WriteParameters(new Dictionary<string, int> { { "CheckSettingsIntervall", 500 } });

            // Behind the licence check, as its success leaves the service.
            service = new CoreService { LicenceActive = true };
            StartTimers();

            long RootKategorie() => DatabaseConnector.DoWith(unicorn => unicorn.LoadSettings(shop), new UnicornLogin()).RootKategorie;
            var until = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < until && RootKategorie() != 0) Thread.Sleep(100);
            Assert.Equal(0, RootKategorie());
        }

        [Fact]
        public void StockPassOfTheLazyTimerSendsALowStockChangeToTheMarketplace() {
            // The Wawi as the sync tasks' tests set it up; item 10 listed on Rakuten as R-10 and, in
            // the Wawi's shop 1 (shop mode), changed at a stock of 1.
            using (new SyncTaskTests()) {
                var shop = AddShop(settings => {
                    (settings.SyncArtikel, settings.SyncStock, settings.ShopInsteadOfTrigger) = (true, true, 1);
                    settings.Access.To<RakutenAccess>().ApiKey = "key";
                }, Marketplaces.Rakuten);
                SyncTaskTests.MarkQuickChange(shop, "R-10", 1);
                WriteParameters(new Dictionary<string, int> { { "LazyIntervall", 1500 } });

                using (var edited = new ManualResetEventSlim()) {
                    var requests = WithProxy(request => {
                        if (request.Url.Contains("/editProduct")) edited.Set();
                        return "{\"result\":{\"success\":\"1\"}}";
                    }, () => {
                        var proxy = ProxyUtils.DefaultProxy;
                        service = new CoreService();
                        // The service takes its proxy from the settings (none here): the stand-in's stays.
                        ProxyUtils.DefaultProxy = proxy;
                        StartTimers();
                        Assert.True(edited.Wait(TimeSpan.FromSeconds(30)));
                        Dispose();
                    });

                    Assert.Contains("&stock=1&", Assert.Single(requests, request => request.Url.Contains("/editProduct")).Body + "&");
                }
            }
        }

        /// <summary>
        /// The type names of the tasks waiting in the executor's queue.
        /// </summary>
        private static List<string> Queued(TaskExecutor executor) {
            var queue = (System.Collections.IList)typeof(TaskExecutor).GetField("queue", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(executor);
            lock (typeof(TaskExecutor).GetField("locker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(executor)) {
                return queue.Cast<object>().Select(entry => entry.GetType().GetField("Task").GetValue(entry))
                    .Select(task => task is TaskSyncArtikel sync ? "TaskSyncArtikel." + sync.SyncType : task.GetType().Name).ToList();
            }
        }

        /// <summary>
        /// Holds a worker until released.
        /// </summary>
        private sealed class Hold : Draderel.Scheduler.Executor.Task {
            private readonly CountdownEvent running;
            private readonly ManualResetEventSlim release;

            public Hold(CountdownEvent running, ManualResetEventSlim release) {
                this.running = running;
                this.release = release;
            }

            protected override int DoWork() {
                running.Signal();
                release.Wait();
                return 0;
            }
        }
    }
}
