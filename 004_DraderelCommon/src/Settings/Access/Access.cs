namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// The access data of a shop: one group of the shop's settings data. To views the same group
    /// as the class of one marketplace, so the values written there are saved with the shop.
    /// </summary>
    public class Access : SettingsBase
    {
        public Access()
            : base("Access")
        {
        }

        public T To<T>() where T : Access, new()
        {
            return ViewAs<T>();
        }
    }
}
