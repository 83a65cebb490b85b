/*
 * Typed settings of a Rakuten shop; each property reads and writes its value through the base
 * class's GetEnum, GetBool, SetEnum and Set helpers.
 */
namespace Draderel.Common.Settings.Shops
{
    /// <summary>
    /// Shop settings of a Rakuten shop; its access is RakutenAccess.
    /// </summary>
    public class RakutenShopSettings : ShopSettings
    {
        public enum HandleToManyEigenschaftenEnum
        {
            Error,
            IgnoreArtikel,
        }

        /// <summary>
        /// Error is handed to GetEnum as the default value for this setting.
        /// </summary>
        public HandleToManyEigenschaftenEnum HandleToManyEigenschaften { get => GetEnum(HandleToManyEigenschaftenEnum.Error); set => SetEnum(value); }

        public bool HostInPath { get => GetBool(); set => Set(value); }

        public bool NoManufacturer { get => GetBool(); set => Set(value); }

        /// <summary>
        /// Unlike the other flags, Connect passes true as its default to GetBool.
        /// </summary>
        public bool Connect { get => GetBool(true); set => Set(value); }

        public bool Max7500DescLength { get => GetBool(); set => Set(value); }
    }
}
