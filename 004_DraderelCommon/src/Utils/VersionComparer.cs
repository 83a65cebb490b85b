using System;

namespace Draderel.Common.Utils
{
    public static class VersionComparer
    {
        /// <summary>
        /// True when the candidate is the same as or newer than the version it is compared with.
        /// </summary>
        public static bool IsVersionHeigherOrEqual(Version current, Version candidate)
        {
            return candidate != null && (current == null || candidate >= current);
        }
    }
}
