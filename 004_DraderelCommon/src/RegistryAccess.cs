using System;
using System.Linq;
using Microsoft.Win32;

namespace Draderel.Common
{
    /// <summary>
    /// The values of one instance folder under HKEY_LOCAL_MACHINE\SOFTWARE\Draderel (Mono keeps
    /// the registry in files). A missing value reads as null; writing needs write access.
    /// </summary>
    public class RegistryAccess
    {
        private const string BaseKey = @"SOFTWARE\Draderel";
        private const string InstanceFolder = "Instanz";
        // Under Mono two open handles on one key share one entry, which closing either empties.
        private static readonly object Sync = new object();
        private readonly string path;
        private readonly bool writeAccess;

        private RegistryAccess(string instancefolder, bool writeAccess)
        {
            this.path = BaseKey + @"\" + instancefolder;
            this.writeAccess = writeAccess;
        }

        public static RegistryAccess Get()
        {
            return Get(UnicornInstance.InstanceName, false);
        }

        public static RegistryAccess Get(string instancefolder, bool writeAccess)
        {
            return new RegistryAccess(instancefolder, writeAccess);
        }

        /// <summary>
        /// The highest number n of the instance folders "Instanz n" (any case), 0 for none.
        /// </summary>
        public static int GetLastInstance()
        {
            lock (Sync)
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BaseKey))
            {
                if (key == null)
                {
                    return 0;
                }
                int id;
                return key.GetSubKeyNames().Where(name => name.StartsWith(InstanceFolder, StringComparison.OrdinalIgnoreCase))
                    .Select(name => int.TryParse(name.Substring(InstanceFolder.Length), out id) ? id : 0)
                    .DefaultIfEmpty(0).Max();
            }
        }

        public string this[string name]
        {
            get
            {
                lock (Sync)
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    return key == null ? null : key.GetValue(name) as string;
                }
            }
            set
            {
                if (!writeAccess)
                {
                    throw new UnauthorizedAccessException(string.Format("No write access to {0}", path));
                }
                lock (Sync)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
                {
                    key.SetValue(name, value ?? string.Empty);
                }
            }
        }
    }
}
