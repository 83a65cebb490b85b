/*
 * Returns a new dictionary on every call, mapping the display names of German, English and French
 * to their two-letter codes, so callers may change it freely.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Text;
using System.Resources;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

namespace Draderel.Utils {
    public static class Languages {
        public static Dictionary<string, string> Get() {
            return new Dictionary<string, string> {
                { "Deutsch", "de" },
                { "English", "en" },
                { "Français", "fr" }
            };
        }
    }
}
