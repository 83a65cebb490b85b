using System;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// The login to the shop's Wawi database, read from the shop settings. Two accesses are equal
    /// when instance, database, user, password and company are equal, so shops sharing a Wawi
    /// database can be grouped by their access.
    /// </summary>
    public class JTLAccess : CylatroAccess, ILogin
    {
        public static JTLAccess Load(DatabaseConnector unicorn, UShop shop)
        {
            return SettingsConnector.LoadSettings(unicorn, shop).JtlAccess;
        }

        public string Instance { get => GetString(); set => SetString(value); }

        public string Database { get => GetString(); set => SetString(value); }

        public string User { get => GetString(); set => SetString(value); }

        public string Password { get => GetString(); set => SetString(value); }

        /// <summary>
        /// The user, under the name the service's messages read it by.
        /// </summary>
        public string Username => this.User;

        /// <summary>
        /// The Wawi company (kFirma) the shop works in.
        /// </summary>
        public int Company { get => GetInt(1); set => Set(value); }

        public int MinPoolSize => 0;

        public int MaxPoolSize => 100;

        public int ConnectionTimeout => 60;

        public int CommandTimeout => 9999;

        /// <summary>
        /// Plain concatenation without separators, as the other logins build it.
        /// </summary>
        public string ConnectionIdentifier => this.Instance + this.Database + this.User;

        public override bool Equals(object obj)
        {
            var other = obj as JTLAccess;
            return other != null
                && string.Equals(this.Instance, other.Instance)
                && string.Equals(this.Database, other.Database)
                && string.Equals(this.User, other.User)
                && string.Equals(this.Password, other.Password)
                && this.Company == other.Company;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (this.Instance ?? string.Empty).GetHashCode();
                hash = hash * 31 + (this.Database ?? string.Empty).GetHashCode();
                hash = hash * 31 + (this.User ?? string.Empty).GetHashCode();
                hash = hash * 31 + (this.Password ?? string.Empty).GetHashCode();
                return hash * 31 + this.Company;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}/{1} ({2}, Firma {3})", this.Instance, this.Database, this.User, this.Company);
        }
    }
}
