/*
 * Keeps a Draderel shop's MySQL server, database and login as text in the shop's Access settings
 * group.
 */
namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// The MySQL database of a Draderel shop.
    /// </summary>
    public class DraderelAccess : Access
    {
        /// <summary>
        /// The stored key is the property name, so renaming a property stops it reading values
        /// saved before; a missing key reads as null.
        /// </summary>
        public string Server { get => GetString(); set => SetString(value); }

        public string Database { get => GetString(); set => SetString(value); }

        public string Username { get => GetString(); set => SetString(value); }

        public string Password { get => GetString(); set => SetString(value); }
    }
}
