/*
 * Tests the TaskExecutor's rules for queueing, equal tasks, groups, shutdown, abort and worker
 * count, then runs real tasks against database logins prepared by SetUpInstance. StepTask blocks
 * until it is released, so a test decides exactly when work ends; BlockingTask never checks the
 * interrupt flag; LoginTask keeps connection failures instead of throwing them. The nested tasks
 * signal through events and volatile flags, because workers write them and the test thread reads
 * them. Every wait is bounded, either by an event timeout or by Within's ten seconds, so a hung
 * executor fails the test instead of stalling the run.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Scheduler.Executor;
using Draderel.Scheduler.Tasks;
using Xunit;
using Draderel.Wawi.JTL.NewTable;
using static Draderel.Tests.StandIn;
using Task = Draderel.Scheduler.Executor.Task;

namespace Draderel.Tests {
    /// <summary>
    /// The scheduler: TaskExecutor running tasks on its worker threads, and the tasks as an
    /// executor runs them against the MariaDB stand-in (stubs/mariadb.sh), whose databases UNICORN
    /// and LICENCE the logins reach through the instance's registry values.
    /// </summary>
    public partial class SchedulerTests {
        /// <summary>
        /// An active shop syncing articles.
        /// </summary>
        private static UShop AddShop() => StandIn.AddShop(settings => settings.SyncArtikel = true);

        /// <summary>
        /// Runs the task on a serial executor and waits until it is done.
        /// </summary>
        private static void Run(Task task) {
            // A serial executor with one worker runs tasks in the order they were added.
            var executor = new TaskExecutor("test", 1, true);
            executor.StartUp();
            // Queued after the task and released beforehand, this StepTask finishes as soon as it
            // starts, so its Finished flag shows that the task before it is done.
            var after = new StepTask();
            after.Release.Set();
            Assert.True(executor.AddTask(task));
            executor.AddTask(after);
            Assert.True(Within(() => after.Finished));
            executor.Shutdown();
        }

        /// <summary>
        /// A long job: runs until released, checking the interrupt flag between its steps.
        /// </summary>
        private sealed class StepTask : Task {
            public readonly ManualResetEventSlim Started = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();
            /// <summary>
            /// The flags are volatile because the worker thread writes them while the test thread
            /// polls them.
            /// </summary>
            public volatile Thread RanOn;
            public volatile bool Interrupted;
            public volatile bool Finished;

            protected override int DoWork() {
                RanOn = Thread.CurrentThread;
                Started.Set();
                try {
                    // Waits in 10 ms slices, so CheckForInterruptFlag runs often and a shutdown is
                    // noticed within about 10 ms.
                    while (!Release.Wait(10)) {
                        CheckForInterruptFlag();
                    }
                } catch (ThreadInterruptedException) {
                    Interrupted = true;
                    // Rethrown after being recorded, so the executor still sees the interrupt end
                    // the task.
                    throw;
                }
                // This is reached only on a normal release.
                Finished = true;
                return 1;
            }
        }

        /// <summary>
        /// A job that blocks without ever checking the interrupt flag.
        /// </summary>
        private sealed class BlockingTask : Task {
            public readonly ManualResetEventSlim Started = new ManualResetEventSlim();
            public volatile bool Aborted;

            protected override int DoWork() {
                Started.Set();
                try {
                    // Sleeps forever and never polls the flag, so only an abort of the thread ends
                    // it, which the catch records.
                    Thread.Sleep(Timeout.Infinite);
                } catch (ThreadAbortException) {
                    Aborted = true;
                }
                return 0;
            }
        }

        /// <summary>
        /// Polls every 10 ms for at most 10 seconds and returns false on timeout, so the caller's
        /// Assert.True fails instead of hanging.
        /// </summary>
        private static bool Within(Func<bool> condition) {
            var watch = Stopwatch.StartNew();
            while (!condition()) {
                if (watch.Elapsed > TimeSpan.FromSeconds(10)) {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }

        [Fact]
        public void RunsQueuedTasksOnItsWorkersAndQueuesAnEqualTaskOnce() {
            // Two workers and not serial, so the two StepTasks run at the same time on different
            // threads.
            var executor = new TaskExecutor("test", 2, false);
            executor.StartUp();
            var first = new StepTask();
            var second = new StepTask();
            var dummy = new DummyTask { Action = "test" };

            Assert.True(executor.AddTask(first));
            Assert.True(executor.AddTask(second));
            Assert.True(first.Started.Wait(10000) && second.Started.Wait(10000));
            Assert.NotSame(Thread.CurrentThread, first.RanOn);
            Assert.NotSame(first.RanOn, second.RanOn);

            // equal to a running task, then to a queued one
            Assert.False(executor.AddTask(first));
            // Both workers are busy, so dummy stays queued, and the next add of the same task is
            // refused as equal to a queued one.
            Assert.True(executor.AddTask(dummy));
            Assert.False(executor.AddTask(dummy));

            first.Release.Set();
            second.Release.Set();
            Assert.True(Within(() => first.Finished && second.Finished));
            // a finished task may be queued again
            Assert.True(Within(() => executor.AddTask(dummy)));
            executor.Shutdown();
        }

        [Fact]
        public void RunsTasksOfOneGroupOneAfterTheOther() {
            var executor = new TaskExecutor("test", 2, false);
            executor.StartUp();
            // Both tasks share a Group, so the second waits for the first even though a second
            // worker is free.
            var first = new StepTask { Group = "shop 1" };
            var second = new StepTask { Group = "shop 1" };
            executor.AddTasks(new Task[] { first, second });

            Assert.True(first.Started.Wait(10000));
            // 200 ms without a start shows that the second task is held back, not just slow.
            Assert.False(second.Started.Wait(200));
            first.Release.Set();
            Assert.True(second.Started.Wait(10000));
            second.Release.Set();
            executor.Shutdown();
        }

        [Fact]
        public void ShutdownInterruptsTheRunningTaskAndTakesNoMore() {
            var executor = new TaskExecutor("test", 1, true);
            executor.StartUp();
            var running = new StepTask();
            var queued = new StepTask();
            executor.AddTask(running);
            executor.AddTask(queued);
            Assert.True(running.Started.Wait(10000));

            // Shutdown returns only once its work is done, so the asserts after it need no
            // polling.
            executor.Shutdown();

            // The running task has seen the interrupt, the queued one never started, no workers
            // are left, and new tasks are refused.
            Assert.True(running.Interrupted);
            Assert.False(queued.Started.IsSet);
            Assert.Equal(0, executor.WorkerCount);
            Assert.False(executor.AddTask(new StepTask()));
        }

        [Fact]
        public void AbortEndsATaskThatNeverChecksTheFlag() {
            var executor = new TaskExecutor("test", 1, false);
            executor.StartUp();
            var task = new BlockingTask();
            executor.AddTask(task);
            Assert.True(task.Started.Wait(10000));

            // Abort ends the worker even though the task never checks the flag.
            executor.Abort();

            // The worker count drops asynchronously, so it is polled.
            Assert.True(Within(() => executor.WorkerCount == 0));
            Assert.True(task.Aborted);
        }

        [Fact]
        public void ModifyWorkerCountChangesTheWorkersOfAParallelExecutorOnly() {
            var parallel = new TaskExecutor("parallel", 1, false);
            var serial = new TaskExecutor("serial", 1, true);
            parallel.StartUp();
            serial.StartUp();
            Assert.True(Within(() => parallel.WorkerCount == 1));

            parallel.ModifyWorkerCount(3, ThrottleType.None);
            // A serial executor ignores the new count and keeps its single worker.
            serial.ModifyWorkerCount(3, ThrottleType.None);
            Assert.True(Within(() => parallel.WorkerCount == 3));
            Assert.Equal(1, serial.WorkerCount);

            // A parallel executor can shrink as well, and that change is also polled because
            // workers leave asynchronously.
            parallel.ModifyWorkerCount(1, ThrottleType.None);
            Assert.True(Within(() => parallel.WorkerCount == 1));
            parallel.Shutdown();
            serial.Shutdown();
        }

        /// <summary>
        /// A job that logs in to UNICORN and LICENCE, as the tasks do, and keeps what failed.
        /// </summary>
        private sealed class LoginTask : Task {
            public volatile bool Done;
            public Exception Failed;

            protected override int DoWork() {
                try {
                    // Each task opens its own connections, so 64 tasks on 8 workers log in
                    // concurrently through both logins.
                    DatabaseConnector.DoWithUnicorn(unicorn => unicorn.Select<UShop>().Execute());
                    DatabaseConnector.DoWith(licence => licence.Execute("SELECT 1"), new LicenceLogin());
                } catch (Exception e) {
                    // Failures are kept instead of thrown, so the test can list every message at
                    // the end.
                    Failed = e;
                }
                Done = true;
                return 1;
            }
        }

        [Fact]
        public void ParallelLoginsOnAMultiThreadedExecutorAllConnect() {
            SetUpInstance();
            var executor = new TaskExecutor("test", 8, false);
            executor.StartUp();
            var tasks = Enumerable.Range(0, 64).Select(_ => new LoginTask()).ToList();

            executor.AddTasks(tasks);

            Assert.True(Within(() => tasks.All(task => task.Done)));
            executor.Shutdown();
            // Asserting on the messages rather than on a count shows which logins failed.
            Assert.Empty(tasks.Where(task => task.Failed != null).Select(task => task.Failed.Message));
        }

        [Fact]
        public void CheckLicenceRefusesTheStandInsLicenceAndStopsTheServices() {
            SetUpInstance();
            // The licence starts active, so the test can see the task switch it off.
            var core = new ServiceExpander { LicenceActive = true };

            Run(new TaskCheckLicence(core));

            Assert.False(core.LicenceActive);
            // The refusal is also written to the Unicorn settings, where both run flags end up
            // false.
            var settings = DatabaseConnector.DoWith(SettingsConnector.LoadSettings, new UnicornLogin());
            Assert.False(settings.CoreAllowedToRun);
            Assert.False(settings.OtherServicesAllowedToRun);
        }

        [Fact]
        public void DetectDeletionsTurnsTheWawiDeletionQueueIntoDeleteActions() {
            SetUpInstance();
            var shop = AddShop();
            // Only the deleted article gets a Unicorn row, stored as a successful Add; the changed
            // one has none.
            var deleted = new Artikel { WawiId = 99101, ArtikelNummer = "A-99101", Name = "Artikel 99101", ShopId = "M-99101" };
            var changed = new Artikel { WawiId = 99102 };
            DatabaseConnector.DoWithUnicorn(unicorn => UArtikel.Success(unicorn, shop, deleted, string.Empty, ActionValue.Add));
            var wawiLogin = LoginTo("eazybusiness");
            DatabaseConnector.DoWith(wawi => {
                // Removes queue rows left for these two ids, so leftovers from earlier runs do not
                // change the outcome.
                wawi.Delete<TQueue>().WhereOr(TQueue.Columns.Wert, deleted.WawiId, changed.WawiId).Execute();
                // nAction 2 is a deletion; the change of the other article stays queued
                wawi.Insert(new TQueue { Shop = 0, Name = "tArtikel", Wert = 99101, Action = 2 });
                wawi.Insert(new TQueue { Shop = 0, Name = "tArtikel", Wert = 99102, Action = 1 });
            }, wawiLogin);

            Run(new TaskDetectDeletions());

            DatabaseConnector.DoWithUnicorn(unicorn => {
                var row = UArtikel.GetFromWawiId(unicorn, shop, deleted);
                // The deleted article's row is now a scheduled Delete.
                Assert.Equal(ActionValue.Delete, row.Action);
                Assert.Equal(StatusValue.Scheduled, row.Status);
                // The queued change creates no row for the other article.
                Assert.Null(UArtikel.GetFromWawiId(unicorn, shop, changed));
            });
            DatabaseConnector.DoWith(wawi => {
                // Only the deletion's queue entry was consumed, and the change's entry is still
                // there.
                Assert.Equal(new[] { changed.WawiId },
                    wawi.Select<TQueue>().WhereOr(TQueue.Columns.Wert, deleted.WawiId, changed.WawiId).Execute().Select(q => (long)q.Wert));
                // Removes the remaining entry, so the next run starts with no queue rows for these
                // ids.
                wawi.Delete<TQueue>().WhereOr(TQueue.Columns.Wert, deleted.WawiId, changed.WawiId).Execute();
            }, wawiLogin);
        }
    }
}
