/*
 * A scheduler task that stores an Action<bool> callback and whose DoWork does nothing and returns
 * 0.
 */
using System;
using Draderel.Common.Utils;
using Draderel.Scheduler.Executor;

namespace Draderel.Scheduler.Tasks
{
    public class TaskResourcesControl : Task
    {
        public Action<bool> onCheckProcess { get; set; }

        public TaskResourcesControl(Action<bool> onCheckProcess)
        {
            this.onCheckProcess = onCheckProcess;

            // As in the other tasks, any failure while setting the identifier name is caught.
            ExceptionUtils.DoCatched(() =>
            {
                this.TaskIdentifierName = "TaskResourcesControl";
            });
        }
        
        protected override int DoWork()
        {
            return 0;
        }
    }
}
