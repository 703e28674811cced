using System;
using System.IO;
using Garsalix.NAppUpdate;
using NAppUpdate.Framework;
using NAppUpdate.Framework.Sources;

namespace Examples
{
    /// <summary>
    /// Usage: examples &lt;folder with the installer&gt; &lt;installer file name&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: examples <folder with the installer> <installer file name>");
                return 1;
            }

            // Update task: NAppUpdate's part for SilentInstallerUpdateTask (msiexec must be on the PATH).
            UpdateManager.Instance.Config.TempFolder = Path.Combine(Path.GetTempPath(), "examples-update");
            var task = new SilentInstallerUpdateTask { LocalPath = args[1] };
            task.Prepare(new LocalFolderSource(args[0]));
            Console.WriteLine("Prepare: installer copied to " + Path.Combine(UpdateManager.Instance.Config.TempFolder, args[1]));
            Console.WriteLine("Execute(false): " + task.Execute(false));
            Console.WriteLine("Execute(true): " + task.Execute(true));
            return 0;
        }
    }
}
