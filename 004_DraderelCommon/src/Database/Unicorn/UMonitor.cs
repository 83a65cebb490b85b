/*
 * Maps the tMonitor table, whose rows hold a shop id, a count and a timestamp. HasId is false and
 * no ID column is registered, so rows carry only these three columns; no property accessors are
 * defined here.
 */
using System;
using System.Linq;

namespace Draderel.Common.Database.Unicorn
{
    public class UMonitor : UnicornTable
    {
        public UMonitor()
            : base(typeof(UMonitor.Columns))
        {
        }

        #region methods

        public override string TableName => "tMonitor";

        public override bool HasId => false;

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.Count, "kCount");
            RegisterColumn((int)Columns.Datetime, "dDatetime");
        }

        #endregion methods

        public enum Columns
        {
            ShopId,
            Count,
            Datetime
        }
    }
}
