using System;
using System.Net;
using System.Text;
using Draderel.Common.Logging;
using Draderel.Utils;

namespace Draderel.Common.Upload
{
    /// <summary>
    /// Uploads a file to the storage server in OnCreate, under the licence key, and hands the URL
    /// the server answers with (http://storage.../files/{type}/{name}) to onSuccess. An error goes
    /// to onError (logged when there is none), so OnCreate does not throw.
    /// </summary>
    public class MediaUploadTask : LinkedUploadTask
    {
        private const string Storage = "http://storage.telmevik-software.example";

        private readonly MediaFile file;
        private readonly string licenceKey;
        private readonly Action<string> onSuccess;
        private readonly Action<Exception> onError;

        public MediaUploadTask(MediaFile file, string licenceKey, Action<string> onSuccess = null, Action<Exception> onError = null)
        {
            this.file = file;
            this.licenceKey = licenceKey;
            this.onSuccess = onSuccess;
            this.onError = onError;
        }

        public override void OnCreate()
        {
            try
            {
                string url = Upload();
                if (onSuccess != null)
                {
                    onSuccess(url);
                }
            }
            catch (Exception e)
            {
                if (onError != null)
                {
                    onError(e);
                }
                else
                {
                    Log.Warning(e);
                }
            }
        }

        /// <summary>
        /// The identity of a file's content: the MD5 of its bytes.
        /// </summary>
        public static string GetFileHash(byte[] data)
        {
            return HashUtils.CalculateUnicornHash(data);
        }

        private string Upload()
        {
            if (file == null || file.Data == null || file.Data.Length == 0)
            {
                throw new ArgumentException("No file data to upload");
            }
            string folder = file.Type.ToString().ToLowerInvariant();
            string address = string.Format("{0}/upload.php?fileFolder={1}&filename={2}.{1}&licence={3}",
                Storage, folder, file.Hash ?? GetFileHash(file.Data), Uri.EscapeDataString(licenceKey ?? string.Empty));
            using (var client = new WebClient())
            {
                string answer = Encoding.UTF8.GetString(client.UploadData(address, "POST", file.Data)).Trim();
                if (!answer.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    throw new WebException(string.Format("Storage server refused {0}: {1}", file.Type, answer));
                }
                return answer;
            }
        }
    }
}
