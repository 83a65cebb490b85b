using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Draderel.Properties
{
    /// <summary>
    /// The product's own SQL, embedded in the assembly as plain .sql files (Properties/Sql):
    /// the Unicorn schema (draderel), the licence schema (licence), the Unicorn procedures
    /// and views (unicornProcedure), the trigger and views of the Wawi database (draderelTrigger,
    /// draderelView) and the scripts that drop the older objects (wawiClear, draderelClear).
    /// Tables are written as CREATE TABLE "name" (...); blocks, one column a line, as
    /// CoreService.UpdateDatabase reads them.
    /// </summary>
    public static class Resources
    {
        public static string draderel => Text("draderel.sql");

        public static string licence => Text("licence.sql");

        public static string unicornProcedure => Text("unicornProcedure.sql");

        public static string draderelTrigger => Text("draderelTrigger.sql");

        public static string draderelView => Text("draderelView.sql");

        public static string wawiClear => Text("wawiClear.sql");

        public static string draderelClear => Text("draderelClear.sql");

        private static string Text(string name)
        {
            using (Stream stream = Open(name))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        internal static Stream Open(string name)
        {
            Assembly assembly = typeof(Resources).Assembly;
            string resource = assembly.GetManifestResourceNames().First(n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase) || n == name);
            return assembly.GetManifestResourceStream(resource);
        }
    }
}
