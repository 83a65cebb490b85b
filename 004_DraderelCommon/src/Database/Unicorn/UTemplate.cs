using System.Collections.Generic;
using Draderel.Common.Exchange;
using Newtonsoft.Json;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// The description templates: a shop's own one (kShopId = the shop) or the global one
    /// (kShopId = 0), with its variables as JSON.
    /// </summary>
    public sealed class UTemplate : UnicornTable
    {
        public enum Columns
        {
            ID,
            ShopId,
            Name,
            Code,
            Active,
            Vars
        }

        public UTemplate()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tTemplate";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.Name, "cName");
            RegisterColumn((int)Columns.Code, "cCode");
            RegisterColumn((int)Columns.Active, "bActive");
            RegisterColumn((int)Columns.Vars, "cVars");
        }

        /// <summary>
        /// The shop's template, else the global one; null when neither exists. Its Id is the shop
        /// it belongs to (0 = global).
        /// </summary>
        public static Template GetTemplate(DatabaseConnector unicorn, UShop shop)
        {
            UTemplate row = unicorn.Select<UTemplate>().Where(Columns.ShopId, shop.Id).ExecuteFirst()
                ?? unicorn.Select<UTemplate>().Where(Columns.ShopId, 0).ExecuteFirst();
            if (row == null)
            {
                return null;
            }
            string vars = (string)row[(int)Columns.Vars];
            return new Template
            {
                Id = row.GetInt32(Columns.ShopId),
                Name = (string)row[(int)Columns.Name],
                Code = (string)row[(int)Columns.Code],
                Active = row.DecodeIntBool(Columns.Active),
                TemplateVars = string.IsNullOrEmpty(vars) ? new List<TemplateVar>() : JsonConvert.DeserializeObject<List<TemplateVar>>(vars)
            };
        }
    }
}
