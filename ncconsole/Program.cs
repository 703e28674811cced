/*
 * Console entry point: a lone /? prints usage and exits with 0. Otherwise the project is built
 * from the arguments, validated, then crawled to its end, and any rejection exits with 1.
 */
using System;
using System.IO;
using System.Text;
using Garsalix.Net.NCollector.Core;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;

namespace ncconsole
{
    /// <summary>
    /// Loads the project named by -load and runs it to its end.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "/?")
            {
                Console.WriteLine("Usage: ncconsole -load <project file>\n  -load <project file>  runs the project to its end; it cannot be combined with other options.");
                return 0;
            }
            ProjectSchema project = ProjectFactory.InitializeWebRipperProjectFromCommandLineArguments(args);
            if (project == null)
            {
                return 1;
            }
            ValidateStatus status = project.Validate();
            if (status != ValidateStatus.ProjectOK)
            {
                Console.WriteLine("Error: The project can't be run: {0}", status);
                return 1;
            }
            // Pages and headers name Windows code pages (windows-1252 and others) as their charset.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Both set-ups run before the spider is created, so they hold for the whole crawl;
            // mimetypes.txt is read from the executable's folder, not the working directory.
            MimeHelper.Init(Path.Combine(AppContext.BaseDirectory, "mimetypes.txt"));
            // GetAwaiter().GetResult() blocks Main until the crawl finishes and rethrows a failure
            // as itself, not wrapped in an AggregateException.
            SpiderFactory.CreateSpiderFromProject(project, SpiderRunMode.Start).Start().GetAwaiter().GetResult();
            return 0;
        }
    }
}
