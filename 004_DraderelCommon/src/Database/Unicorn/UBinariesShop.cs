/*
 * Maps the tBinariesShop table, which stores a byte blob and a version string for each shop and
 * key, and converts rows to and from the Binary transfer object. Both static methods look up the
 * row by shop id and key. Saving updates the row it finds or inserts a new one, and loading builds
 * a Binary from the row.
 */
using Draderel.Interface;
using Draderel.Utils;
using System;
using System.Linq;
using System.Text;

namespace Draderel.Common.Database.Unicorn
{
    public sealed class UBinariesShop : UnicornTable
    {
        public enum Columns
        {
            ID,
            ShopId,
            Key,
            Binary,
            Version
        }

        public UBinariesShop()
            : base(typeof(UBinariesShop.Columns))
        {
        }

        #region methods
        public override string TableName
        {
            get { return "tBinariesShop"; }
        }

        /// <summary>
        /// This property is write-only. The shop id is set when a row is created, and queries
        /// filter through Columns.ShopId instead.
        /// </summary>
        private int ShopId
        {
            set { this[(int)Columns.ShopId] = value; }
        }

        private string Key
        {
            get { return (string)this[(int)Columns.Key]; }
            set { this[(int)Columns.Key] = value; }
        }

        private byte[] Binary
        {
            get { return (byte[])this[(int)Columns.Binary]; }
            set { this[(int)Columns.Binary] = value; }
        }

        private string Version
        {
            get { return (string)this[(int)Columns.Version]; }
            set { this[(int)Columns.Version] = value; }
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.ShopId, "kShopId");
            RegisterColumn((int)Columns.Key, "cKey");
            RegisterColumn((int)Columns.Binary, "xBinary");
            RegisterColumn((int)Columns.Version, "cVersion");
        }

        /// <summary>
        /// This is an upsert keyed on shop and key. An existing row keeps its id and gets the new
        /// Version and bytes; otherwise a new row with ShopId and Key is saved.
        /// </summary>
        public static void SaveBinary(DatabaseConnector unicorn, UShop shop, Binary binary)
        {
            var instance = unicorn.Select<UBinariesShop>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Key, binary.Key)
                .ExecuteFirst() ?? new UBinariesShop
                {
                    ShopId = (int)shop.Id,
                    Key = binary.Key
                };

            instance.Version = binary.Version;
            instance.Binary = binary.BinaryBytes;

            unicorn.Save(instance);
        }

        public static Binary LoadBinary(DatabaseConnector unicorn, UShop shop, string binarykey)
        {
            // When no row exists, an unsaved row is built so that the returned Binary still
            // carries the requested key. Its Version and BinaryBytes are whatever unset columns
            // hold, and nothing is written.
            var instance = unicorn.Select<UBinariesShop>()
                .Where(Columns.ShopId, shop.Id)
                .Where(Columns.Key, binarykey)
                .ExecuteFirst() ?? new UBinariesShop
                {
                    ShopId = (int)shop.Id,
                    Key = binarykey
                };
            return new Binary
            {
                ShopId = shop.Id.ToString(),
                Key = instance.Key,
                Shop = shop.Convert(),
                Version = instance.Version,
                BinaryBytes = instance.Binary
            };
        }
        #endregion
    }

}
