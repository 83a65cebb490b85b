namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// SQL Server's view of the sessions waiting on a resource (sys.dm_os_waiting_tasks). It is a
    /// system view, not part of the product's schema, so the schema check leaves it out.
    /// </summary>
    public sealed class SysWaitingTasks : UnicornTable
    {
        public enum Columns
        {
            SessionId
        }

        public SysWaitingTasks()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "sys.dm_os_waiting_tasks";

        public override bool HasId => false;

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.SessionId, "session_id");
        }
    }
}
