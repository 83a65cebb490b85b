namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// Credentials of the Shopgate merchant API.
    /// </summary>
    public class ShopgateAccess : Access
    {
        public string ApiKey { get => GetString(); set => SetString(value); }

        public string CustomerNumber { get => GetString(); set => SetString(value); }

        public string ShopNumber { get => GetString(); set => SetString(value); }
    }
}
