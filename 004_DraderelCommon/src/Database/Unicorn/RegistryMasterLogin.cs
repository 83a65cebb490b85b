/*
 * Keeps the master login's Password and Instance in a RegistryAccess store instead of in memory,
 * and passes each value through Crypter on the way in and out. Constructors that take no folder
 * use UnicornInstance.InstanceName, and writeAccess defaults to false.
 */
using System.Data.Common;
using System.Windows.Forms;
using Draderel.Utils;
using System.Security.Principal;

namespace Draderel.Common.Database.Unicorn
{
    public class RegistryMasterLogin : MasterLogin
    {
        readonly RegistryAccess reg;
        public RegistryMasterLogin()
            : this(UnicornInstance.InstanceName, false)
        {
        }

        public RegistryMasterLogin(string instancefolder)
            : this(instancefolder, false)
        { }

        public RegistryMasterLogin(bool writeAccess)
            :this(UnicornInstance.InstanceName, writeAccess)
        { }

        public RegistryMasterLogin(string instancefolder, bool writeAccess)
            :base()
        {
            // Every constructor ends here, after the base constructor has set Database to
            // "master".
            reg = RegistryAccess.Get(instancefolder, writeAccess);
        }

        public override string Password
        {
            get
            {
                // A missing entry becomes an empty string before Crypter.Decrypt is called.
                return Crypter.Decrypt(this.reg["SaPassword"] ?? string.Empty);
            }

            set { this.reg["SaPassword"] = Crypter.Encrypt(value); }
        }

        public override string Instance
        {
            get
            {
                return Crypter.Decrypt(reg["Instance"] ?? string.Empty);
            }

            set { reg["Instance"] = Crypter.Encrypt(value); }
        }
    }
}
