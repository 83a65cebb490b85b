namespace Draderel.Scheduler.Executor
{
    /// <summary>
    /// How TaskExecutor.ModifyWorkerCount lowers the workers of an executor (the setting
    /// ApplicationSettings.ThrottleAction). None: surplus workers end after their current task.
    /// </summary>
    public enum ThrottleType
    {
        None
    }
}
