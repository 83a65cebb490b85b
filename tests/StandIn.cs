using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Resources = Draderel.Properties.Resources;

namespace Draderel.Tests {
    /// <summary>
    /// The MariaDB stand-in (stubs/mariadb.sh) as the tests reach it, as sa.
    /// </summary>
    internal static class StandIn {
        public static readonly string SaPassword = Environment.GetEnvironmentVariable("MARIADB_SA_PASSWORD") ?? "Draderel-Stub-1";

        public static MasterLogin LoginTo(string database) {
            return new MasterLogin { Instance = "127.0.0.1", Password = SaPassword, Database = database };
        }

        /// <summary>
        /// The stub files' text as the client runs it: no DELIMITER lines, procedures ending in ";".
        /// </summary>
        public static string Script(params string[] stubFiles) {
            string sql = string.Join("\n", stubFiles.Select(file => File.ReadAllText(Path.Combine(Stubs(), file))));
            return string.Join("\n", sql.Split('\n').Where(line => !line.StartsWith("DELIMITER"))).Replace("END //", "END;");
        }

        private static string Stubs([CallerFilePath] string source = null) {
            return Path.Combine(Path.GetDirectoryName(source), "..", "stubs");
        }

        /// <summary>
        /// The database dropped, created anew and loaded with the scripts.
        /// </summary>
        public static void NewDatabase(string name, params string[] scripts) {
            DatabaseConnector.DoWith(db => {
                db.Execute("DROP DATABASE IF EXISTS \"" + name + "\"");
                db.Execute("CREATE DATABASE \"" + name + "\"");
            }, LoginTo("dbtest"));
            DatabaseConnector.DoWith(db => {
                foreach (string script in scripts) db.Execute(script);
            }, LoginTo(name));
        }

        /// <summary>
        /// The instance's logins on the stand-in: UNICORN afresh with the product's schema, LICENCE
        /// with the licence schema and no licence in it.
        /// </summary>
        public static void SetUpInstance() {
            new UnicornLogin(UnicornInstance.InstanceName, true) { Instance = "127.0.0.1", Password = SaPassword };
            NewDatabase(UnicornLogin.DatabaseName, Script("sqlserver.sql"), Resources.draderel);
            DatabaseConnector.DoWith(licence => {
                licence.Execute("DROP TABLE IF EXISTS \"tLicence\"");
                licence.Execute(Resources.licence);
            }, LoginTo(LicenceLogin.DatabaseName));
        }

        /// <summary>
        /// An active shop on the Dummy connector (marketplace Real) whose Wawi is eazybusiness.
        /// </summary>
        public static UShop AddShop(Action<ShopSettings> change) {
            var shop = new UShop { Name = "Testshop", Marketplace = Marketplaces.Real };
            DatabaseConnector.DoWithUnicorn(unicorn => {
                unicorn.Insert(shop);
                var settings = unicorn.LoadSettings(shop);
                settings.ShopAktiv = true;
                settings.JtlAccess.Instance = "127.0.0.1";
                settings.JtlAccess.Database = "eazybusiness";
                settings.JtlAccess.User = "sa";
                settings.JtlAccess.Password = SaPassword;
                change(settings);
                unicorn.SaveSettings("test", shop, settings);
            });
            return shop;
        }
    }
}
