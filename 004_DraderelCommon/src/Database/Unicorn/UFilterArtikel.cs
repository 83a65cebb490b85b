using System.Collections.Generic;
using Draderel.Common.Exchange;
using Newtonsoft.Json;

namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// The article filter rules of a shop: kind (nType), whether they activate or deactivate
    /// (nAction), their phase (nPosition) and their options as JSON.
    /// </summary>
    public sealed class UFilterArtikel : UnicornTable
    {
        public enum Columns
        {
            ID,
            ShopId,
            Type,
            Active,
            Action,
            Position,
            Options
        }

        public UFilterArtikel()
            : base(typeof(Columns))
        {
        }

        public override string TableName => "tFilterArtikel";

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.Type, "nType");
            RegisterColumn((int)Columns.Active, "bActive");
            RegisterColumn((int)Columns.Action, "nAction");
            RegisterColumn((int)Columns.Position, "nPosition");
            RegisterColumn((int)Columns.Options, "cOptions");
        }

        /// <summary>
        /// The active filters of the shop in the order of their position. The type is set before
        /// the stored options, since setting it seeds the defaults the stored ones overwrite.
        /// </summary>
        public static List<FilterArtikel> Get(DatabaseConnector unicorn, UShop shop)
        {
            List<FilterArtikel> filters = new List<FilterArtikel>();
            foreach (UFilterArtikel row in unicorn.Select<UFilterArtikel>().Where(Columns.ShopId, shop.Id).Where(Columns.Active, 1)
                .OrderBy(Columns.Position).Execute())
            {
                FilterArtikel filter = (FilterArtikel)Filter.Create(Filter.Target.Article, (int)shop.Id);
                filter.Id = row.Id;
                filter.Type = row.GetByte(Columns.Type);
                filter.IsActive = true;
                filter.Action = (Filter.FilterAction)row.GetInt32(Columns.Action);
                filter.Position = row.GetInt32(Columns.Position);
                string options = (string)row[(int)Columns.Options];
                if (!string.IsNullOrEmpty(options))
                {
                    foreach (KeyValuePair<string, object> option in JsonConvert.DeserializeObject<Dictionary<string, object>>(options))
                    {
                        filter.Options[option.Key] = option.Value;
                    }
                }
                filters.Add(filter);
            }
            return filters;
        }
    }
}
