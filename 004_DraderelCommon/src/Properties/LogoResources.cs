using System.Drawing;

namespace Draderel.Common.Properties
{
    /// <summary>
    /// The carrier logos the Logistiker adapters show, embedded as PNG files (Properties/Logos).
    /// The files are plain placeholders (a coloured area per carrier), not the carriers' logos.
    /// </summary>
    public static class Resources
    {
        public static Bitmap dhl => Logo("dhl.png");

        public static Bitmap dpd => Logo("dpd.png");

        public static Bitmap deutschePost => Logo("deutschePost.png");

        public static Bitmap fedEx => Logo("fedEx.png");

        public static Bitmap gls => Logo("gls.png");

        public static Bitmap hermes => Logo("hermes.png");

        public static Bitmap iloxx => Logo("iloxx.png");

        public static Bitmap liefery => Logo("liefery.png");

        public static Bitmap transOFlex => Logo("transOFlex.png");

        private static Bitmap Logo(string name)
        {
            return new Bitmap(Draderel.Properties.Resources.Open(name));
        }
    }
}
