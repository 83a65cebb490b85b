using System;
using System.Diagnostics;
using System.IO;

namespace Draderel.Utils {
    public static class UnicornEnvironment {
        /// <summary>
        /// The file a temp copy (RunLocalTemp) keeps the path of the installation it came from in.
        /// </summary>
        private const string OriginFile = "environment.path";

        /// <summary>
        /// The folder the running program lies in, e.g. ...\Instanz 2\Core.
        /// </summary>
        public static string LocalPath {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        public static string LocalFolder {
            get { return Path.GetFileName(LocalPath); }
        }

        /// <summary>
        /// The folder below which RunLocalTemp places its copies.
        /// </summary>
        private static string TempRoot {
            get { return Path.Combine(Path.GetTempPath(), "Draderel"); }
        }

        /// <summary>
        /// Whether the program runs from a copy RunLocalTemp made.
        /// </summary>
        public static bool IsTempEnvironment {
            get { return (LocalPath + Path.DirectorySeparatorChar).StartsWith(TempRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The installed program folder: LocalPath, or for a temp copy the folder it was copied from.
        /// </summary>
        public static string EnvironmentPath {
            get {
                string origin = Path.Combine(LocalPath, OriginFile);
                return IsTempEnvironment && File.Exists(origin) ? File.ReadAllText(origin).Trim() : LocalPath;
            }
        }

        /// <summary>
        /// The folder of the backups (rollup points) taken before an update.
        /// </summary>
        public static string RollupPath {
            get { return Path.Combine(EnvironmentPath, "Rollup"); }
        }

        /// <summary>
        /// The folder the update logs are kept in.
        /// </summary>
        public static string UpdatePath {
            get { return Path.Combine(EnvironmentPath, "Update"); }
        }

        /// <summary>
        /// Copies the installed program folder (without Rollup and Update) into a temp folder of
        /// its own and starts fileName from there, so the program can replace the installed files
        /// while it runs; asAdministrator asks for elevated rights.
        /// </summary>
        public static void RunLocalTemp(bool asAdministrator, string fileName) {
            string source = EnvironmentPath;
            string target = Path.Combine(TempRoot, HashUtils.CalculateMd5Hash(source.ToLowerInvariant()));
            if (Directory.Exists(target)) Directory.Delete(target, true);

            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)) {
                if (file.StartsWith(RollupPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || file.StartsWith(UpdatePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                string copy = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
            File.WriteAllText(Path.Combine(target, OriginFile), source);

            // Elevation (the shell's "runas") exists on Windows only; elsewhere (Mono) the copy
            // starts directly, as the same user.
            bool elevate = asAdministrator && Environment.OSVersion.Platform == PlatformID.Win32NT;
            var info = new ProcessStartInfo(Path.Combine(target, fileName)) {
                WorkingDirectory = target,
                UseShellExecute = elevate
            };
            if (elevate) info.Verb = "runas";
            Process.Start(info);
        }
    }
}
