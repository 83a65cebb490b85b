using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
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
        /// An active shop on the marketplace's connector (the Dummy for Real) whose Wawi is eazybusiness.
        /// </summary>
        public static UShop AddShop(Action<ShopSettings> change, Marketplaces marketplace = Marketplaces.Real) {
            var shop = new UShop { Name = "Testshop", Marketplace = marketplace };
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
            return WithProxy(request => reply(request.Body), job);
        }

        /// <summary>
        /// Runs the job with every HTTP request going to a local proxy that answers a request with
        /// reply((its URL, its body)): a whole response when the reply starts with "HTTP/", else a
        /// body with status 200. HTTPS requests are opened with the certificate tests/standin.pfx,
        /// which the job trusts. Returns the requests' URLs and bodies in order.
        /// </summary>
        public static List<(string Url, string Body)> WithProxy(Func<(string Url, string Body), string> reply, Action job, [CallerFilePath] string source = null) {
            var requests = new List<(string Url, string Body)>();
            var certificate = new X509Certificate2(Path.Combine(Path.GetDirectoryName(source), "standin.pfx"), "");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() => {
                try {
                    while (true) {
                        var client = listener.AcceptTcpClient();
                        new Thread(() => {
                            using (client) {
                                try {
                                    Stream stream = client.GetStream();
                                    var (url, body) = Read(stream);
                                    if (url.StartsWith("CONNECT ")) {
                                        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"), 0, 39);
                                        var tls = new SslStream(stream);
                                        tls.AuthenticateAsServer(certificate);
                                        string host = url.Split(' ')[1].Split(':')[0];
                                        (url, body) = Read(stream = tls);
                                        url = "https://" + host + url;
                                    }
                                    lock (requests) requests.Add((url, body));
                                    string answer = reply((url, body));
                                    if (!answer.StartsWith("HTTP/")) {
                                        answer = "HTTP/1.1 200 OK\r\nContent-Length: " + Encoding.UTF8.GetByteCount(answer) + "\r\n\r\n" + answer;
                                    }
                                    byte[] bytes = Encoding.UTF8.GetBytes(answer.Insert(answer.IndexOf("\r\n\r\n"), "\r\nConnection: close"));
                                    stream.Write(bytes, 0, bytes.Length);
                                    stream.Flush();
                                } catch (Exception) {
                                    // the client went away
                                }
                            }
                        }) { IsBackground = true }.Start();
                    }
                } catch (Exception) {
                    // the listener stopped
                }
            }) { IsBackground = true }.Start();
            var proxy = ProxyUtils.DefaultProxy;
            var validation = ServicePointManager.ServerCertificateValidationCallback;
            ProxyUtils.DefaultProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            try {
                job();
            } finally {
                ProxyUtils.DefaultProxy = proxy;
                ServicePointManager.ServerCertificateValidationCallback = validation;
                listener.Stop();
            }
            return requests;
        }

        /// <summary>
        /// One HTTP request from the stream: its target (or "CONNECT host:port") and its body.
        /// </summary>
        private static (string Target, string Body) Read(Stream stream) {
            string line = ReadLine(stream), target = line.StartsWith("CONNECT ") ? line : line.Split(' ')[1];
            int length = 0;
            while ((line = ReadLine(stream)).Length > 0) {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
                if (line.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase)) stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
            }
            var body = new byte[length];
            for (int read = 0; read < length;) read += stream.Read(body, read, length - read);
            return (target, Encoding.UTF8.GetString(body));
        }

        private static string ReadLine(Stream stream) {
            var line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) != '\n';) {
                if (b < 0) throw new EndOfStreamException();
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }
    }
}
