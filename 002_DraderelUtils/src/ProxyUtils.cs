using System.Net;

namespace Draderel.Utils {
    public static class ProxyUtils {
        public static IWebProxy DefaultProxy {
            get { return WebRequest.DefaultWebProxy; }
        }
    }
}
