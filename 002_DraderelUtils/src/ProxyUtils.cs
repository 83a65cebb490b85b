using System.Net;

namespace Draderel.Utils {
    public static class ProxyUtils {
        public static IWebProxy DefaultProxy {
            get { return WebRequest.DefaultWebProxy; }
            set { WebRequest.DefaultWebProxy = value; }
        }

        /// <summary>The host of the proxy in use, null when none is set.</summary>
        public static string Host {
            get { return (DefaultProxy as WebProxy)?.Address?.Host; }
        }

        /// <summary>The port of the proxy in use, null when none is set.</summary>
        public static int? Port {
            get { return (DefaultProxy as WebProxy)?.Address?.Port; }
        }
    }
}
