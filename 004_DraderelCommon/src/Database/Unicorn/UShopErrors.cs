using System;
using System.Collections.Generic;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// Errors of a shop that are reported to the merchant (by SMS), with their time.
    /// </summary>
    public sealed class UShopErrors : UnicornTable
    {
        public enum Columns
        {
            ID,
            ShopId,
            DateTime,
            Message
        }

        public UShopErrors()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tShopErrors";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.DateTime, "dDateTime");
            RegisterColumn((int)Columns.Message, "cMessage");
        }

        /// <summary>
        /// Adds the errors of the shop since the date to errors, oldest first, each as an exception
        /// whose message names the shop.
        /// </summary>
        public static void GetRecentErrors(DatabaseConnector unicorn, UShop shop, DateTime date, ref List<Exception> errors)
        {
            foreach (UShopErrors error in unicorn.Select<UShopErrors>().Where(Columns.ShopId, shop.Id).Where(Columns.DateTime, ">=", date).OrderBy(Columns.DateTime).Execute())
            {
                errors.Add(new Exception(string.Format("{0}: {1}", shop.Name, error[(int)Columns.Message])));
            }
        }
    }
}
