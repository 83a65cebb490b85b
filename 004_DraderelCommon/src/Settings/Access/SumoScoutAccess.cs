namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// Login to the SumoScout service.
    /// </summary>
    public class SumoScoutAccess : Access
    {
        public string User { get => GetString(); set => SetString(value); }

        public string Password { get => GetString(); set => SetString(value); }
    }
}
