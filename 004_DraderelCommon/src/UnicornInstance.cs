/*
 * Derives instance names of the form Instanz plus a number, either from a path or for a new
 * instance. GetInstanceId looks at the last folder of a path and moves up to each parent until a
 * folder contains Instanz, then parses the number that follows it. The public members format that
 * number through GetInstanceName, using Default or Error as the fallback. GetNextFreeInstanceName
 * counts up from the last instance stored by RegistryAccess and skips numbers whose folder already
 * exists under basepath.
 */
using System.IO;
using Draderel.Utils;

namespace Draderel.Common
{
    public static class UnicornInstance
    {
        private const int Error = -1;
        private const int Default = 1;
        private const string FolderName = "Instanz";

        private static int Id
        {
            get
            {
                return GetInstanceId(UnicornEnvironment.LocalPath, Default);
            }
        }

        public static string InstanceName
        {
            get
            {
                return GetInstanceName(Id);
            }
        }

        public static string GetInstanceName(int id)
        {
            return string.Format("Instanz {0}", id);
        }

        public static string GetInstanceNameOrElse(string fallback)
        {
            var id = GetInstanceId(UnicornEnvironment.LocalPath, Error);
            if (id != Error)
            {
                return GetInstanceName(id);
            }

            return fallback;
        }

        public static string InstanceNameFromPath(string path)
        {
            var id = GetInstanceId(path, Default);
            return GetInstanceName(id);
        } 

        public static string GetNextFreeInstanceName(string basepath)
        {
            var lastId = RegistryAccess.GetLastInstance();
            for (var i = lastId + 1; i < int.MaxValue; i++)
            {
                string instanceName = GetInstanceName(i);
                if (Directory.Exists(Path.Combine(basepath, instanceName))) continue;
                return instanceName;
            }

            return GetInstanceName(Error);
        }

        private static int GetInstanceId(string path, int fallback)
        {
            string folder = Path.GetFileName(path);
            int id = fallback;
            // Example: for a path ending in Instanz 2 then bin, bin does not match, its parent
            // does, and the text after Instanz parses to 2.
            if (TextUtils.Contains(folder, false, FolderName))
            {
                int.TryParse(folder.Substring(FolderName.Length), out id);
            }
            else if (TextUtils.HasContent(path, false))
            {
                id = GetInstanceId(Path.GetDirectoryName(path), fallback);
            }

            return id;
        }  
    }
}
