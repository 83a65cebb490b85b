using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Draderel.Common.Logging;

namespace Draderel.Common.Upload
{
    /// <summary>
    /// Runs the added upload chains on background threads: each task is created, written in
    /// chunks (throttled to the upload speed), finished, and followed by the task Finish or
    /// HandleExeption returns.
    /// </summary>
    public static class UploadManager
    {
        private const int ChunkSize = 4096;

        private static readonly BlockingCollection<IUploadTask> Queue = new BlockingCollection<IUploadTask>();
        private static readonly List<Thread> Threads = new List<Thread>();
        private static long speed;

        /// <summary>
        /// Starts the upload threads (at least one; a second call only adds threads) and sets the
        /// upload speed in kilobytes per second over all threads, 0 for no limit.
        /// </summary>
        public static void Init(int threadCount, long upSpeed)
        {
            lock (Threads)
            {
                Interlocked.Exchange(ref speed, upSpeed);
                while (Threads.Count < Math.Max(1, threadCount))
                {
                    var thread = new Thread(Work) { IsBackground = true, Name = "Upload " + Threads.Count };
                    Threads.Add(thread);
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Queues a task (the first node of a chain); it runs once Init has started the threads.
        /// </summary>
        public static void Addd(IUploadTask task)
        {
            if (task != null)
            {
                Queue.Add(task);
            }
        }

        private static void Work()
        {
            foreach (IUploadTask task in Queue.GetConsumingEnumerable())
            {
                Run(task);
            }
        }

        private static void Run(IUploadTask current)
        {
            while (current != null)
            {
                IUploadTask next;
                try
                {
                    current.OnCreate();
                    while (current.Write(ChunkSize))
                    {
                        Throttle();
                    }
                    next = current.Finish();
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    try
                    {
                        next = current.HandleExeption(e);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex);
                        next = null;
                    }
                }
                // A task that is returned again is retried and keeps its resources.
                if (next != current)
                {
                    try
                    {
                        current.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e);
                    }
                }
                current = next;
            }
        }

        private static void Throttle()
        {
            long kiloBytesPerSecond = Interlocked.Read(ref speed);
            if (kiloBytesPerSecond > 0)
            {
                Thread.Sleep((int)Math.Min(int.MaxValue, ChunkSize * 1000L * Threads.Count / (kiloBytesPerSecond * 1024)));
            }
        }
    }
}
