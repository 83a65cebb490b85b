using System;
using System.IO;
using System.Threading;
using Draderel.Common;
using Draderel.Scheduler.Executor;
using Newtonsoft.Json;

namespace Draderel.Logistican
{
    /// <summary>
    /// The Logistican, the program the Updater stops before an update: gives the shipping methods
    /// their export templates, then queues TaskCheckLogistican every LogistikerIntervall (from the
    /// parameters.json beside it, as the core reads it) until its executor stops.
    /// </summary>
    public static class Program
    {
        public static readonly TaskExecutor Executor = new TaskExecutor("ExecutorLogistican", 1, true);

        public static void Main()
        {
            TaskCheckLogistican.SetExportForWorkplace();
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "parameters.json");
            var intervall = new CoreParameter(File.Exists(file) ? JsonConvert.DeserializeObject<CoreParameterFile>(File.ReadAllText(file)) : null).LogistikerIntervall;
            // One task: while it is queued or running, the executor does not queue it again.
            var task = new TaskCheckLogistican();
            Executor.StartUp();
            while (!Executor.IsStopping)
            {
                Executor.AddTask(task);
                Thread.Sleep(intervall);
            }
        }
    }
}
