/*
 * Supplies connection settings for the LICENCE database as the fixed sa account. The password is
 * kept encrypted in per-instance registry storage, and the server instance name is delegated to a
 * Unicorn login built for the same folder.
 */
namespace Draderel.Common.Database.Licence {
    using System.Data.SqlClient;
    using Draderel.Common.Database;

    public class LicenceLogin : ILogin {
        public const string UserName = "sa";
        public const string DatabaseName = "LICENCE";
        private readonly RegistryAccess reg;
        private readonly Unicorn.UnicornLogin unicornLogin;

        public LicenceLogin() : this(UnicornInstance.InstanceName, false) {
        }

        public LicenceLogin(string instancefolder) : this(instancefolder, false) {
        }

        public LicenceLogin(bool writeAccess) : this(UnicornInstance.InstanceName, writeAccess) {
        }

        /// <summary>
        /// The registry handle and the Unicorn login get the same folder and write flag.
        /// </summary>
        public LicenceLogin(string instancefolder, bool writeAccess) {
            this.reg = RegistryAccess.Get(instancefolder, writeAccess);
            this.unicornLogin = new Unicorn.UnicornLogin(instancefolder, writeAccess);
        }

        public string User => UserName;

        public string Password { 
            // A missing SaPassword entry reaches Decrypt as an empty string rather than null.
            get => Crypter.Decrypt(this.reg["SaPassword"] ?? string.Empty);
            set => this.reg["SaPassword"] = Crypter.Encrypt(value);
        }

        public string Database => DatabaseName;

        public string Instance {
            get => this.unicornLogin.Instance;
            set => this.unicornLogin.Instance = value;
        }

        public bool Pooling => false;

        public int MinPoolSize => 0;

        public int MaxPoolSize => 1;

        public int ConnectionTimeout => 60;

        public int CommandTimeout => 9999;

        /// <summary>
        /// The parts are joined without separators, so instance "SRV" gives "SRVLICENCEsa".
        /// </summary>
        public string ConnectionIdentifier => this.Instance + this.Database + this.User;
    }
}
