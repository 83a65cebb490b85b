using System;

namespace Draderel.Utils {
    /// <summary>
    /// Reads the answer of HttpUtils.Post; true from Read or Error sends the request again.
    /// </summary>
    public interface IResponseReader {
        bool Read(string url, string response);

        bool Error(string url, Exception e);
    }
}
