using System.IO;

namespace Draderel.Utils {
    public static class FileUtils {
        /// <summary>
        /// Deletes the file; a missing file is not an error.
        /// </summary>
        public static void DeleteIfExists(string path) {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
