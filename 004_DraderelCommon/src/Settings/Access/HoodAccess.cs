namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// Login of the shop's Hood account.
    /// </summary>
    public class HoodAccess : Access
    {
        public string User { get => GetString(); set => SetString(value); }

        public string Password { get => GetString(); set => SetString(value); }
    }
}
