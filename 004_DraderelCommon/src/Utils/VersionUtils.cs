using System;
using System.Collections.Generic;
using System.Linq;

namespace Draderel.Common.Utils
{
    public static class VersionUtils
    {
        /// <summary>
        /// The released versions that brought database or scheduling changes, in release order;
        /// the last is the version of this build.
        /// </summary>
        public static readonly List<Version> Versions = new List<Version>
        {
            new Version("2.0.4.1"), new Version("2.1.0.4"), new Version("2.1.0.6"), new Version("2.1.0.7"),
            new Version("2.1.0.14"), new Version("2.1.0.15"), new Version("2.1.0.21"), new Version("2.1.0.22"),
            new Version("2.1.0.27"), new Version("2.1.0.28"), new Version("2.1.0.29"), new Version("2.1.0.30"),
            new Version("2.1.0.31")
        };

        /// <summary>The version of this build.</summary>
        public static Version Standardversion
        {
            get { return Versions.Max(); }
        }

        /// <summary>
        /// The installed version, kept in the registry value "Version" of the instance; 0.0.0.0
        /// when none is stored.
        /// </summary>
        public static Version Version
        {
            get
            {
                Version version;
                return System.Version.TryParse(RegistryAccess.Get(UnicornInstance.InstanceName, false)["Version"] ?? string.Empty, out version)
                    ? version : new Version(0, 0, 0, 0);
            }
            set { RegistryAccess.Get(UnicornInstance.InstanceName, true)["Version"] = value.ToString(); }
        }

        /// <summary>
        /// Asks the vendor's version check which versions of this product support the Wawi
        /// version: "minVersion" and "maxVersion" as far as the answer names them, null when the
        /// check gives no valid answer.
        /// </summary>
        public static Dictionary<string, Version> GetUnicornVersion(Version wawiVersion)
        {
            Answer answer = VendorRequest.Send("getUnicornVersion", new Dictionary<string, string> { { "wawiversion", wawiVersion.ToString() } });
            if (answer == null || answer.answer == null)
            {
                return null;
            }
            var versions = new Dictionary<string, Version>();
            Version version;
            if (System.Version.TryParse(answer.answer.minVersion ?? string.Empty, out version))
            {
                versions["minVersion"] = version;
            }
            if (System.Version.TryParse(answer.answer.maxVersion ?? string.Empty, out version))
            {
                versions["maxVersion"] = version;
            }
            return versions;
        }
    }
}
