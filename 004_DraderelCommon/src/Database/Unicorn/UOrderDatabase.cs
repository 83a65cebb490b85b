using System.Collections.Generic;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// A Wawi database whose orders are watched for status changes, with the shop it belongs to.
    /// </summary>
    public sealed class UOrderDatabase : UnicornTable
    {
        public enum Columns
        {
            ID,
            ShopId,
            Name
        }

        public UOrderDatabase()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tOrderDatabase";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.Name, "cName");
        }

        public static List<UOrderDatabase> GetAll(DatabaseConnector unicorn)
        {
            return unicorn.Select<UOrderDatabase>().OrderBy(Columns.ID).Execute();
        }
    }
}
