namespace Draderel.Common.Settings.Shops
{
    /// <summary>
    /// Shop settings of a Draderel shop; its access is DraderelAccess.
    /// </summary>
    public class DraderelShopSettings : ShopSettings
    {
    }
}
