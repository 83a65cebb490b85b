using System;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// The running tasks, for the overview of what the service does: one row per shop, task type,
    /// sync type and split, with the executor running it, its status and its current job. Tasks
    /// without a shop use a new UShop (Id 0); no sync type is stored as empty text.
    /// </summary>
    public sealed class UTask : UnicornTable
    {
        public enum Columns
        {
            ID,
            ShopId,
            Type,
            SyncType,
            Split,
            Executor,
            Status,
            Job,
            Changed
        }

        public UTask()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tTask";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.Type, "cType");
            RegisterColumn((int)Columns.SyncType, "cSyncType");
            RegisterColumn((int)Columns.Split, "kSplit");
            RegisterColumn((int)Columns.Executor, "cExecutor");
            RegisterColumn((int)Columns.Status, "cStatus");
            RegisterColumn((int)Columns.Job, "cJob");
            RegisterColumn((int)Columns.Changed, "dChanged");
        }

        /// <summary>
        /// Stores executor and status of the task, creating its row when needed.
        /// </summary>
        public static void Save(DatabaseConnector unicorn, UShop shop, Type type, string syncType, int split, string executor, string status)
        {
            Store(unicorn, shop, type, syncType, split, executor, task => task[(int)Columns.Status] = status);
        }

        /// <summary>
        /// Stores the job the task works on, creating its row when needed.
        /// </summary>
        public static void SetJob(DatabaseConnector unicorn, UShop shop, Type type, string syncType, int split, string executor, string job)
        {
            Store(unicorn, shop, type, syncType, split, executor, task => task[(int)Columns.Job] = job);
        }

        /// <summary>
        /// Deletes the row of the task; without a split the rows of all its splits.
        /// </summary>
        public static void Delete(DatabaseConnector unicorn, UShop shop, Type type, string syncType, int? split = null)
        {
            DeleteAction delete = unicorn.Delete<UTask>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, type.FullName)
                .Where(Columns.SyncType, syncType ?? string.Empty);
            if (split.HasValue)
            {
                delete.Where(Columns.Split, split.Value);
            }
            delete.Execute();
        }

        /// <summary>
        /// Deletes all rows: no task runs when the service starts or stops.
        /// </summary>
        public static void Clear(DatabaseConnector unicorn)
        {
            unicorn.Delete<UTask>().Execute();
        }

        private static void Store(DatabaseConnector unicorn, UShop shop, Type type, string syncType, int split, string executor, Action<UTask> set)
        {
            UTask task = unicorn.Select<UTask>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Type, type.FullName)
                .Where(Columns.SyncType, syncType ?? string.Empty)
                .Where(Columns.Split, split)
                .ExecuteFirst() ?? new UTask();
            task[(int)Columns.ShopId] = shop.Id;
            task[(int)Columns.Type] = type.FullName;
            task[(int)Columns.SyncType] = syncType ?? string.Empty;
            task[(int)Columns.Split] = split;
            task[(int)Columns.Executor] = executor;
            task[(int)Columns.Changed] = DateTime.Now;
            set(task);
            unicorn.Save(task);
        }
    }
}
