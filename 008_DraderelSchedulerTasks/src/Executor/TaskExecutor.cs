namespace Draderel.Scheduler.Executor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Draderel.Common.Database;
    using Draderel.Common.Logging;

    /// <summary>
    /// Runs queued tasks on its own worker threads. A task equal to one that is queued or running
    /// is not queued again; tasks of one Group do not run at the same time. A serial executor runs
    /// its tasks one after the other in the order they were added and keeps its one worker.
    /// </summary>
    public class TaskExecutor
    {
        /// <summary>
        /// A task running longer than this counts as hanging for KillHangingThreads.
        /// </summary>
        private static readonly TimeSpan HangingAfter = TimeSpan.FromHours(2);

        private readonly object locker = new object();
        private readonly List<Entry> queue = new List<Entry>();
        private readonly List<Worker> workers = new List<Worker>();
        private readonly bool serial;
        private int workerCount;
        private int started;
        private volatile bool stopping;

        public TaskExecutor(string name, int threads, bool serial)
        {
            Name = name;
            this.serial = serial;
            workerCount = serial ? 1 : Math.Max(1, threads);
        }

        public string Name { get; }

        /// <summary>
        /// Set by Shutdown and Abort; running tasks see it in CheckForInterruptFlag.
        /// </summary>
        public bool IsStopping => stopping;

        /// <summary>
        /// The number of worker threads now alive and not told to end.
        /// </summary>
        public int WorkerCount
        {
            get
            {
                lock (locker)
                    return workers.Count(w => !w.Retire && w.Thread.IsAlive);
            }
        }

        public void StartUp()
        {
            lock (locker)
            {
                if (stopping || started++ > 0)
                    return;
                for (int i = 0; i < workerCount; i++)
                    StartWorker();
            }
            Log.Verbose("{0} started with {1} worker(s)", Name, workerCount);
        }

        /// <summary>
        /// Queues the task unless the executor stops or an equal task is queued or running.
        /// </summary>
        public bool AddTask(Task task)
        {
            return Add(null, task);
        }

        /// <summary>
        /// Like AddTask(task), and keeps the task's UTask row: saved as waiting here, as running
        /// on its worker, deleted when it ends.
        /// </summary>
        public bool AddTask(DatabaseConnector unicorn, Task task)
        {
            return Add(unicorn, task);
        }

        public void AddTasks(IEnumerable<Task> tasks)
        {
            foreach (var task in tasks)
                AddTask(task);
        }

        /// <summary>
        /// Stops taking tasks, drops the queued ones and waits until the running ones end; they
        /// end early at their next CheckForInterruptFlag.
        /// </summary>
        public void Shutdown()
        {
            List<Worker> running;
            lock (locker)
            {
                stopping = true;
                queue.Clear();
                running = workers.ToList();
                Monitor.PulseAll(locker);
            }
            Log.Info("Shutting down {0}", Name);
            foreach (var worker in running)
            {
                if (worker.Thread != Thread.CurrentThread)
                    worker.Thread.Join();
            }
        }

        /// <summary>
        /// Stops taking tasks, drops the queued ones and aborts every worker thread.
        /// </summary>
        public void Abort()
        {
            List<Worker> running;
            lock (locker)
            {
                stopping = true;
                queue.Clear();
                running = workers.ToList();
                Monitor.PulseAll(locker);
            }
            Log.Info("Aborting {0}", Name);
            foreach (var worker in running)
            {
                if (worker.Thread != Thread.CurrentThread)
                    worker.Thread.Abort();
            }
        }

        /// <summary>
        /// Replaces worker threads that died and aborts and replaces those whose task runs longer
        /// than HangingAfter.
        /// </summary>
        public void KillHangingThreads()
        {
            lock (locker)
            {
                foreach (var worker in workers.ToList())
                {
                    bool dead = !worker.Thread.IsAlive;
                    bool hanging = !dead && worker.Current != null && DateTime.Now - worker.Since > HangingAfter;
                    if (!dead && !hanging)
                        continue;

                    // a worker that was told to end needs no successor
                    bool replace = !worker.Retire && !stopping;
                    if (hanging)
                    {
                        Log.Warning("{0}: {1} runs since {2}, aborting its thread", Name, worker.Current.Task, worker.Since);
                        worker.Retire = true;
                        worker.Thread.Abort();
                    }
                    Forget(worker);
                    if (replace)
                        StartWorker();
                }
            }
        }

        /// <summary>
        /// Sets the number of worker threads of a parallel executor; surplus workers end after
        /// their current task. A serial executor keeps its one worker.
        /// </summary>
        public void ModifyWorkerCount(int count, ThrottleType throttle)
        {
            if (serial)
                return;

            lock (locker)
            {
                workerCount = Math.Max(1, count);
                if (started == 0 || stopping)
                    return;

                var alive = workers.Where(w => !w.Retire).ToList();
                // idle workers end first, so running tasks are not held up
                foreach (var worker in alive.OrderBy(w => w.Current != null).Take(Math.Max(0, alive.Count - workerCount)))
                    worker.Retire = true;
                for (int i = alive.Count; i < workerCount; i++)
                    StartWorker();
                Monitor.PulseAll(locker);
            }
        }

        private bool Add(DatabaseConnector unicorn, Task task)
        {
            if (task == null)
                return false;

            lock (locker)
            {
                if (stopping)
                    return false;
                if (queue.Any(e => e.Task.Equals(task)) || workers.Any(w => w.Current != null && w.Current.Task.Equals(task)))
                {
                    Log.Verbose("{0}: {1} is already queued", Name, task);
                    return false;
                }

                if (unicorn != null)
                {
                    try
                    {
                        task.Save(unicorn, Name, "Waiting");
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                    }
                }
                queue.Add(new Entry { Task = task, Tracked = unicorn != null });
                Monitor.Pulse(locker);
                return true;
            }
        }

        /// <summary>
        /// Call while holding the lock.
        /// </summary>
        private void StartWorker()
        {
            var worker = new Worker();
            worker.Thread = new Thread(() => Work(worker))
            {
                IsBackground = true,
                Name = string.Format("{0}#{1}", Name, workers.Count + 1)
            };
            workers.Add(worker);
            worker.Thread.Start();
        }

        /// <summary>
        /// Call while holding the lock.
        /// </summary>
        private void Forget(Worker worker)
        {
            worker.Retired = true;
            workers.Remove(worker);
            Monitor.PulseAll(locker);
        }

        private void Work(Worker worker)
        {
            try
            {
                while (true)
                {
                    Entry entry;
                    lock (locker)
                    {
                        while ((entry = Next(worker)) == null)
                        {
                            if (stopping || worker.Retire)
                                return;
                            Monitor.Wait(locker);
                        }
                        worker.Current = entry;
                        worker.Since = DateTime.Now;
                    }

                    try
                    {
                        Execute(entry);
                    }
                    finally
                    {
                        lock (locker)
                        {
                            worker.Current = null;
                            Monitor.PulseAll(locker);
                        }
                    }
                }
            }
            finally
            {
                lock (locker)
                {
                    if (!worker.Retired)
                        Forget(worker);
                }
            }
        }

        /// <summary>
        /// The first queued task whose group is not running; null when the worker is to end.
        /// Call while holding the lock.
        /// </summary>
        private Entry Next(Worker worker)
        {
            if (stopping || worker.Retire)
                return null;

            var busy = workers.Where(w => w.Current != null && w.Current.Task.Group != null).Select(w => w.Current.Task.Group).ToList();
            var entry = queue.FirstOrDefault(e => e.Task.Group == null || !busy.Contains(e.Task.Group));
            if (serial && entry != null && entry != queue[0])
                entry = null;
            if (entry != null)
                queue.Remove(entry);
            return entry;
        }

        private void Execute(Entry entry)
        {
            var task = entry.Task;
            try
            {
                if (entry.Tracked)
                    DoWithUnicorn(unicorn => task.Save(unicorn, Name, "Running"));

                Log.Verbose("{0}: starting {1}", Name, task);
                int count = task.Run(this);
                Log.Verbose("{0}: {1} done ({2})", Name, task, count);
            }
            catch (ThreadInterruptedException)
            {
                Log.Info("{0}: {1} interrupted", Name, task);
            }
            catch (ThreadAbortException)
            {
                Log.Info("{0}: {1} aborted", Name, task);
            }
            catch (Exception e)
            {
                Log.Error("{0}: {1} failed", Name, task);
                Log.Error(e);
            }
            finally
            {
                if (entry.Tracked)
                    DoWithUnicorn(unicorn => task.Delete(unicorn));
            }
        }

        private static void DoWithUnicorn(Action<DatabaseConnector> action)
        {
            try
            {
                DatabaseConnector.DoWithUnicorn(action);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }
        }

        private sealed class Entry
        {
            public Task Task;
            public bool Tracked;
        }

        private sealed class Worker
        {
            public Thread Thread;
            public volatile Entry Current;
            public DateTime Since;
            public volatile bool Retire;
            public bool Retired;
        }
    }
}
