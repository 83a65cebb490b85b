using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Settings;
using Draderel.Interface;
using Draderel.Utils;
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

        /// <summary>
        /// Runs the job with every HTTP request going to a local proxy that answers a request with
        /// reply(its body); returns the requests' URLs and bodies in order.
        /// </summary>
        public static List<(string Url, string Body)> WithProxy(Func<string, string> reply, Action job) {
            var requests = new List<(string Url, string Body)>();
            var listener = new HttpListener();
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add($"http://*:{port}/");
            listener.Start();
            new Thread(() => {
                try {
                    while (true) {
                        var context = listener.GetContext();
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        lock (requests) requests.Add((context.Request.RawUrl, body));
                        byte[] answer = Encoding.UTF8.GetBytes(reply(body));
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                        context.Response.Close();
                    }
                } catch (Exception) {
                    // the listener stopped
                }
            }) { IsBackground = true }.Start();
            var proxy = ProxyUtils.DefaultProxy;
            ProxyUtils.DefaultProxy = new WebProxy($"http://127.0.0.1:{port}");
            try {
                job();
            } finally {
                ProxyUtils.DefaultProxy = proxy;
                listener.Stop();
            }
            return requests;
        }
    }
}
