namespace Draderel.Scheduler.Executor
{
    using System;
    using System.Threading;
    using Draderel.Common.Database;
    using Draderel.Common.Database.Unicorn;

    /// <summary>
    /// One job run by a TaskExecutor on one of its worker threads: OnCreate, DoWork, DeleteJob and
    /// OnDestroy in that order. Equal tasks (Equals/GetHashCode of the subclass) are queued only
    /// once per executor.
    /// </summary>
    public abstract class Task
    {
        /// <summary>
        /// Name of the executor that last saved this task's status.
        /// </summary>
        protected string lastExecutor;

        /// <summary>
        /// The executor running this task; null while it is not running.
        /// </summary>
        private volatile TaskExecutor executor;

        /// <summary>
        /// Held while a task loads, changes and saves its count of running tasks in the
        /// application settings, so that tasks ending at once do not save the same count.
        /// </summary>
        protected static readonly object CounterLock = new object();

        /// <summary>
        /// Text naming this task in the log and in the executor's list of running tasks.
        /// </summary>
        public string TaskIdentifierName { get; set; }

        /// <summary>
        /// Tasks of the same group (e.g. the same shop) do not run at the same time on one
        /// executor; null means no group.
        /// </summary>
        public object Group { get; set; }

        /// <summary>
        /// The count of items handled; -1 when the Wawi version does not fit.
        /// </summary>
        protected abstract int DoWork();

        public virtual void OnCreate()
        {
        }

        public virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Stores the status of this task in its UTask row.
        /// </summary>
        public virtual void Save(DatabaseConnector unicorn, string executor, string status)
        {
            lastExecutor = executor;
            UTask.Save(unicorn, new UShop(), GetType(), null, -1, executor, status);
        }

        /// <summary>
        /// Deletes the UTask row of this task.
        /// </summary>
        public virtual void Delete(DatabaseConnector unicorn)
        {
            UTask.Delete(unicorn, new UShop(), GetType(), null, -1);
        }

        /// <summary>
        /// Removes the job text of this task once its work is done; tasks that record a job
        /// override it.
        /// </summary>
        public virtual void DeleteJob()
        {
        }

        /// <summary>
        /// Throws a ThreadInterruptedException when the executor running this task stops, so a
        /// long job ends between two items.
        /// </summary>
        protected void CheckForInterruptFlag()
        {
            var current = executor;
            if (current != null && current.IsStopping)
                throw new ThreadInterruptedException(string.Format("{0} stops", current.Name));
        }

        /// <summary>
        /// Runs the task on the calling thread for the given executor: OnCreate and DoWork, then
        /// DeleteJob and OnDestroy also when one of them throws (OnDestroy copes with a failed
        /// OnCreate).
        /// </summary>
        internal int Run(TaskExecutor runningOn)
        {
            executor = runningOn;
            try
            {
                OnCreate();
                return DoWork();
            }
            finally
            {
                try
                {
                    DeleteJob();
                    OnDestroy();
                }
                finally
                {
                    executor = null;
                }
            }
        }

        public override string ToString()
        {
            return TaskIdentifierName ?? GetType().Name;
        }
    }
}
