namespace Draderel.Common.Settings.Shops
{
    /// <summary>
    /// Shop settings of a Hitmeister shop.
    /// </summary>
    public class HitmeisterShopSettings : ShopSettings
    {
        public bool NoCsvListing { get => GetBool(); set => Set(value); }
    }
}
