/*
 * Logs its Action string through Log.Method and always returns zero.
 */
namespace Draderel.Scheduler.Tasks
{
  using System;
  using Draderel.Scheduler.Executor;
  using Draderel.Common.Logging;
  public class DummyTask : Task
  {
    public String Action { get; set; }

    protected override int DoWork()
    {
      Log.Method(Action);
      return 0;
    }
  }
}
