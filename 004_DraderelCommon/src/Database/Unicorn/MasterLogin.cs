/*
 * Describes the server login "sa" on the "master" database with fixed settings: no pooling, a pool
 * of at most one connection, a 60 connection timeout and a 9999 command timeout. Password and
 * Instance are virtual so that subclasses can supply them.
 */
using System.Data.Common;
using System.Windows.Forms;
using Draderel.Utils;
using System.Security.Principal;

namespace Draderel.Common.Database.Unicorn
{
    public class MasterLogin : ILogin
    {
        public string User
        {
            get { return "sa"; }
        }

        public virtual string Password { get; set; }

        public virtual string Instance { get; set; }
        
        public string Database { get; set; }

        public bool Pooling => false;

        public int MinPoolSize => 0;

        public int MaxPoolSize => 1;

        public int ConnectionTimeout => 60;

        public int CommandTimeout => 9999;

        /// <summary>
        /// The parts are joined without separators. For example, instance "A" gives "Amastersa".
        /// </summary>
        public string ConnectionIdentifier => this.Instance + this.Database + this.User;

        public MasterLogin() : base()
        {
            this.Database = "master";
        }
    }
}
