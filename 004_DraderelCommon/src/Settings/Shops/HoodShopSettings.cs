/*
 * Typed settings of a Hood shop; each property reads its stored value through the base class's
 * GetEnum or GetDouble and writes it back through SetEnum or Set.
 */
namespace Draderel.Common.Settings.Shops
{
    /// <summary>
    /// Shop settings of a Hood shop.
    /// </summary>
    public class HoodShopSettings : ShopSettings
    {
        public enum ShopModeEnum
        {
            Standard,
            Bookstore,
            WeekDeal,
        }

        /// <summary>
        /// Standard is handed to GetEnum as the default value for this setting.
        /// </summary>
        public ShopModeEnum ShopMode { get => GetEnum(ShopModeEnum.Standard); set => SetEnum(value); }

        public double ShippingCostFreeNat { get => GetDouble(); set => Set(value); }

        public double ShippingCostFreeEu { get => GetDouble(); set => Set(value); }

        public double ShippingCostFreeAt { get => GetDouble(); set => Set(value); }

        public double ShippingCostFreeCh { get => GetDouble(); set => Set(value); }

        public double ShippingCostFreeInt { get => GetDouble(); set => Set(value); }
    }
}
