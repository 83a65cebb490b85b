namespace Draderel.Common.Settings.Shops
{
    /// <summary>
    /// Shop settings of a MeinPaket shop.
    /// </summary>
    public class MeinPaketShopSettings : ShopSettings
    {
        public bool HideInsteadDelete { get => GetBool(); set => Set(value); }
    }
}
