/*
 * Connection settings for the UNICORN database as user sa. Password and instance name are read
 * from and written to the instance's registry folder through Crypter on every access. The pooling
 * values start at 0 to 100 connections and can be changed afterwards.
 */
namespace Draderel.Common.Database.Unicorn
{
    /// <summary>
    /// The sa account on the Unicorn database. Password and instance are kept encrypted in the
    /// registry folder of the given instance, as for LicenceLogin.
    /// </summary>
    public class UnicornLogin : ILogin
    {
        public const string DatabaseName = "UNICORN";
        private readonly RegistryAccess reg;

        /// <summary>
        /// Uses the current instance's folder, with write access turned off.
        /// </summary>
        public UnicornLogin()
            : this(UnicornInstance.InstanceName, false)
        {
        }

        public UnicornLogin(string instancefolder, bool writeAccess)
        {
            reg = RegistryAccess.Get(instancefolder, writeAccess);
            Pooling = true;
            MinPoolSize = 0;
            MaxPoolSize = 100;
        }

        public string User => "sa";

        public string Password
        {
            // A missing registry value is passed to Decrypt as an empty string rather than null.
            get { return Crypter.Decrypt(reg["SaPassword"] ?? string.Empty); }
            set { reg["SaPassword"] = Crypter.Encrypt(value); }
        }

        public string Instance
        {
            get { return Crypter.Decrypt(reg["Instance"] ?? string.Empty); }
            set { reg["Instance"] = Crypter.Encrypt(value); }
        }

        public string Database => DatabaseName;

        public bool Pooling { get; set; }

        public int MinPoolSize { get; set; }

        public int MaxPoolSize { get; set; }

        public int ConnectionTimeout => 60;

        public int CommandTimeout => 9999;

        /// <summary>
        /// Plain concatenation with no separator, so instance "X" gives "XUNICORNsa". Instance is
        /// read and decrypted each time this property is read.
        /// </summary>
        public string ConnectionIdentifier => this.Instance + this.Database + this.User;
    }
}
