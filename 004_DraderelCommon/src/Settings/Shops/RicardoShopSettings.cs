namespace Draderel.Common.Settings.Shops
{
    /// <summary>
    /// Shop settings of a Ricardo shop; its access is RicardoAccess.
    /// </summary>
    public class RicardoShopSettings : ShopSettings
    {
    }
}
