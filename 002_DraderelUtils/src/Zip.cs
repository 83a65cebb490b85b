using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Draderel.Utils {
    public static class Zip {
        /// <summary>
        /// A new zip archive at path (an existing file is replaced).
        /// </summary>
        public static ZipOutputStream Create(string path) {
            var zip = new ZipOutputStream(File.Create(path));
            zip.SetLevel(9);
            return zip;
        }

        /// <summary>
        /// Adds the file under its path relative to basePath, so the folder structure is kept.
        /// </summary>
        public static void AddFile(ZipOutputStream zip, string file, string basePath) {
            string name = Path.GetFullPath(file).Substring(Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var info = new FileInfo(file);
            zip.PutNextEntry(new ZipEntry(ZipEntry.CleanName(name)) { DateTime = info.LastWriteTime, Size = info.Length });
            using (var stream = File.OpenRead(file)) {
                stream.CopyTo(zip);
            }
            zip.CloseEntry();
        }

        public static void Close(ZipOutputStream zip) {
            zip.Finish();
            zip.Close();
        }
    }
}
