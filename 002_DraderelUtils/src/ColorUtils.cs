using System.Drawing;

namespace Draderel.Utils {
    public static class ColorUtils {
        /// <summary>
        /// An ARGB colour (Color.ToArgb) as the Windows colour number the Wawi stores: red in the
        /// low byte, then green, then blue (alpha dropped).
        /// </summary>
        public static long ToLong(int argb) {
            Color color = Color.FromArgb(argb);
            return color.R | (long)color.G << 8 | (long)color.B << 16;
        }
    }
}
