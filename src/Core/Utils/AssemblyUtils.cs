/*
 * Finds assembly resources and a build-number date from the entry assembly, falling back to the
 * executing assembly when GetEntryAssembly returns null.
 */
using System;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Windows.Threading;

namespace Quarelix.Core.Utils
{
    public static class AssemblyUtils
    {
        public static ResourceManager GetResourceManager()
        {
            Assembly asm = Assembly.GetEntryAssembly();
            if (asm == null)
                asm = Assembly.GetExecutingAssembly();

            string[] names = asm.GetManifestResourceNames();
            string rsrcName = null;

            // A single resource is taken as is; otherwise the first name ending in
            // .Properties.Resources.resources is used. GetFileNameWithoutExtension drops the
            // .resources suffix that ResourceManager adds back, e.g.
            // App.Properties.Resources.resources becomes App.Properties.Resources.
            if (names.Length == 1)
                rsrcName = Path.GetFileNameWithoutExtension(names[0]);
            else
            {
                foreach (string name in names)
                {
                    if (name.EndsWith(".Properties.Resources.resources"))
                    {
                        rsrcName = Path.GetFileNameWithoutExtension(name);
                        break;
                    }
                }
            }

            return new ResourceManager(rsrcName, asm);
        }



        public static DateTime getProgramCompiledDate()
        {
            Assembly asm = Assembly.GetEntryAssembly();
            if (asm == null)
                asm = Assembly.GetExecutingAssembly();
            int build = 0;
            if (asm != null)
            {
                Version vers = asm.GetName().Version;
                build = vers.Build;
            }
            // The version's Build number counts days from this base date; build 100 gives the date
            // 100 days later.
            DateTime dt = new DateTime(2000, 1, 1);
            return dt.AddDays(build);
        }
    }
}
