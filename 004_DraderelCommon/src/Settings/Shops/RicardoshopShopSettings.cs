namespace Draderel.Common.Settings.Shops
{
    /// <summary>
    /// Shop settings of a ricardoshops shop.
    /// </summary>
    public class RicardoshopShopSettings : ShopSettings
    {
    }
}
