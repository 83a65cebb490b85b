namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// The shop's database access as far as SettingsConnector needs it; the base of JTLAccess,
    /// read from the same group.
    /// </summary>
    public class CylatroAccess : Access
    {
        public bool Pooling { get => GetBool(true); set => Set(value); }
    }
}
