/*
 * Lists and creates directories on an FTP server with FtpWebRequest. Both public methods build
 * their request through Create, which turns the server, port and path into an ftp URL ending in a
 * slash, in passive mode and without keeping the connection open. List reads the answer line by
 * line, and CreateDir turns any failure into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Draderel.Utils {
    public static class Ftp {
        /// <summary>
        /// The names in the directory path on the server; throws (WebException) when the login
        /// fails or the directory does not exist.
        /// </summary>
        public static List<string> List(string server, string user, string password, int port, bool ssl, string path) {
            var names = new List<string>();
            var request = Create(server, user, password, port, ssl, path, WebRequestMethods.Ftp.ListDirectory);
            using (var response = (FtpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream())) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    // Lines that HasContent rejects are skipped, and the rest are stored trimmed.
                    if (line.HasContent(true)) names.Add(line.Trim());
                }
            }
            return names;
        }

        /// <summary>
        /// Creates the directory path on the server; false when that fails (also when it exists).
        /// </summary>
        public static bool CreateDir(string server, string user, string password, int port, bool ssl, string path) {
            try {
                var request = Create(server, user, password, port, ssl, path, WebRequestMethods.Ftp.MakeDirectory);
                // Disposing the response closes it, and reaching this line means the server
                // accepted the command.
                using (request.GetResponse()) {
                    return true;
                }
            } catch (Exception) {
                // Any exception gives false, including a malformed URL or a refused login.
                return false;
            }
        }

        private static FtpWebRequest Create(string server, string user, string password, int port, bool ssl, string path, string method) {
            string host = server.Replace("ftp://", string.Empty).TrimEnd('/');
            string remote = (path ?? string.Empty).Replace('\\', '/').Trim('/');
            var request = (FtpWebRequest)WebRequest.Create(new Uri(string.Format("ftp://{0}:{1}/{2}/", host, port, remote)));
            request.Method = method;
            request.Credentials = new NetworkCredential(user, password);
            request.EnableSsl = ssl;
            request.UsePassive = true;
            request.KeepAlive = false;
            return request;
        }
    }
}
