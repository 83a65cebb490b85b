using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Draderel.Utils {
    public static class HashUtils {
        public static string CalculateMd5Hash(this string input) {
            using (var md5 = MD5.Create()) {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }
    }
}
