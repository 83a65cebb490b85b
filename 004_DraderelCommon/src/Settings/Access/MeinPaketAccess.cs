namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// Login to the MeinPaket API.
    /// </summary>
    public class MeinPaketAccess : Access
    {
        public string User { get => GetString(); set => SetString(value); }

        public string Password { get => GetString(); set => SetString(value); }
    }
}
