/*
 * Unknown is the first member, so default(SecurityProtocolLevel) is Unknown.
 */
namespace Draderel.Utils {
    public enum SecurityProtocolLevel {
        Unknown,
        AllTls,
        Tls,
        Tls11,
        Tls12,
        Ssl3,
        All
    }
}
