namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// The API key of a Rakuten shop.
    /// </summary>
    public class RakutenAccess : Access
    {
        public string ApiKey { get => GetString(); set => SetString(value); }

        public string GetValidKey()
        {
            return this.ApiKey;
        }
    }
}
