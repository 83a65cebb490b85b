using System;
using Draderel.Interface;

namespace Draderel.Common.Database.Unicorn.Procedures
{
    /// <summary>
    /// Bulk state changes on the sync tables of the Unicorn database. Only rows that are done
    /// (Uploaded) are set to a scheduled Modified: a pending Add, a running upload or an error is
    /// left as it is.
    /// </summary>
    public static class Unicorn
    {
        /// <summary>
        /// Schedules every uploaded row of the shop (article, images, attributes, ...) for an
        /// update.
        /// </summary>
        public static void SetModScheduled(DatabaseConnector unicorn, long shopId)
        {
            ScheduleModified(unicorn.Update<UArtikel>().Where(UArtikel.Columns.ShopId, shopId), "Unicorn.SetModScheduled");
        }

        /// <summary>
        /// Schedules every uploaded row of one Wawi article of the shop for an update.
        /// </summary>
        public static void SetModScheduled(DatabaseConnector unicorn, long shopId, long wawiArtId)
        {
            ScheduleModified(unicorn.Update<UArtikel>().Where(UArtikel.Columns.ShopId, shopId).Where(UArtikel.Columns.WawiArtId, wawiArtId),
                "Unicorn.SetModScheduled");
        }

        /// <summary>
        /// Schedules the uploaded article rows (type Artikel) of the shop for an update.
        /// </summary>
        public static void SetArtikelMod(DatabaseConnector unicorn, long shopId)
        {
            ScheduleModified(unicorn.Update<UArtikel>().Where(UArtikel.Columns.ShopId, shopId).Where(UArtikel.Columns.Type, typeof(Artikel).Name),
                "Unicorn.SetArtikelMod");
        }

        /// <summary>
        /// Schedules the uploaded variant rows of the shop for an update.
        /// </summary>
        public static void SetArtikelModVariants(DatabaseConnector unicorn, long shopId)
        {
            unicorn.Update<UVariant>()
                .Set(UVariant.Columns.Action, ActionValue.Modified)
                .Set(UVariant.Columns.Status, StatusValue.Scheduled.ToString())
                .Set(UVariant.Columns.ScheduledReason, "Unicorn.SetArtikelModVariants")
                .Where(UVariant.Columns.ShopId, shopId)
                .Where(UVariant.Columns.Status, StatusValue.Uploaded.ToString())
                .Execute();
        }

        /// <summary>
        /// Records how many rows of the shop wait for the sync (Scheduled) at this moment.
        /// </summary>
        public static void MonitorActvity(DatabaseConnector unicorn, long shopId)
        {
            long count = unicorn.AggregateFunction<UArtikel>()
                .Count(UArtikel.Columns.ID)
                .Where(UArtikel.Columns.ShopId, shopId)
                .Where(UArtikel.Columns.Status, StatusValue.Scheduled.ToString())
                .ExecuteInt64();
            UMonitor monitor = new UMonitor();
            monitor[(int)UMonitor.Columns.ShopId] = shopId;
            monitor[(int)UMonitor.Columns.Count] = count;
            monitor[(int)UMonitor.Columns.Datetime] = DateTime.Now;
            unicorn.Insert(monitor);
        }

        private static void ScheduleModified(UpdateAction update, string reason)
        {
            update.Set(UArtikel.Columns.Action, ActionValue.Modified)
                .Set(UArtikel.Columns.Status, StatusValue.Scheduled.ToString())
                .Set(UArtikel.Columns.ScheduledReason, reason)
                .Where(UArtikel.Columns.Status, StatusValue.Uploaded.ToString())
                .Execute();
        }
    }
}
