namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// Keys of the Hitmeister API.
    /// </summary>
    public class HitmeisterAccess : Access
    {
        public string ClientKey { get => GetString(); set => SetString(value); }

        public string SecretKey { get => GetString(); set => SetString(value); }
    }
}
