namespace Draderel.Common.Settings.Shops
{
    /// <summary>
    /// Shop settings of a Shopgate shop; its access is ShopgateAccess.
    /// </summary>
    public class ShopgateShopSettings : ShopSettings
    {
        public bool UsePaypalAdress { get => GetBool(); set => Set(value); }
    }
}
