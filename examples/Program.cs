using System;
using System.IO;
using Garsalix.Net.NCollector.Converters.NeoDownloader;
using Garsalix.Net.NCollector.Core.Import;
using Garsalix.NAppUpdate;
using NAppUpdate.Framework;
using NAppUpdate.Framework.Sources;
using NCollectorStudio.ProjectSchema.v01;

namespace Examples
{
    /// <summary>
    /// Usage: examples &lt;folder with the installer&gt; &lt;installer file name&gt; [&lt;NeoDownloader settings file&gt; &lt;legacy project file&gt;]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: examples <folder with the installer> <installer file name> [<NeoDownloader settings file> <legacy project file>]");
                return 1;
            }

            // Update task: NAppUpdate's part for SilentInstallerUpdateTask (msiexec must be on the PATH).
            UpdateManager.Instance.Config.TempFolder = Path.Combine(Path.GetTempPath(), "examples-update");
            var task = new SilentInstallerUpdateTask { LocalPath = args[1] };
            task.Prepare(new LocalFolderSource(args[0]));
            Console.WriteLine("Prepare: installer copied to " + Path.Combine(UpdateManager.Instance.Config.TempFolder, args[1]));
            Console.WriteLine("Execute(false): " + task.Execute(false));
            Console.WriteLine("Execute(true): " + task.Execute(true));

            // Converters: each input becomes a saved project that "ncconsole -load <file>" runs.
            if (args.Length >= 4)
            {
                ProjectSchema neo = new NeoDownloaderConverter().Convert(File.ReadAllText(args[2]));
                neo.EnsureTargetFolder();
                neo.Save(args[2] + ".project");
                Console.WriteLine("NeoDownloader settings saved as " + neo.ProjectFilename);
                // The legacy file is moved to <file>_20backup and the project saved in its place.
                ProjectSchema legacy = VersionTwoSchemaImporter.Convert(args[3], true);
                Console.WriteLine(legacy == null ? "Legacy project not converted" : "Legacy project converted: " + args[3]);
            }
            return 0;
        }
    }
}
