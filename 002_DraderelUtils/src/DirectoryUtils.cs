using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Draderel.Utils {
    public static class DirectoryUtils {
        /// <summary>
        /// Creates the directory (with its parents) when it is missing; with catchErrors a
        /// failure (no rights, bad path) is swallowed.
        /// </summary>
        public static void CreateIfNotExists(string path, bool catchErrors) {
            try {
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            } catch (Exception) {
                if (!catchErrors) throw;
            }
        }

        public static void DeleteIfExists(string path, bool recursive) {
            if (Directory.Exists(path)) Directory.Delete(path, recursive);
        }

        /// <summary>
        /// The size of all files below path, in kilobytes; 0 for a missing directory.
        /// </summary>
        public static long GetDirectorySizeInKb(string path) {
            if (!Directory.Exists(path)) return 0;
            return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;
        }

        /// <summary>
        /// Gives Everyone full control of the directory, inherited by its files and subfolders.
        /// </summary>
        public static void GrantFullAccessToEveryone(string path) {
            var info = new DirectoryInfo(path);
            DirectorySecurity security = info.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(security);
        }
    }
}
