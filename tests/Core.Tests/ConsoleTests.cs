/*
 * xUnit tests that run ncconsole's Main in process. One checks exit codes and the start of the
 * console output for bad or help arguments. The other runs a saved downloader project against a
 * test site and checks which files were saved.
 */
using System;
using System.IO;
using NCollectorStudio.ProjectSchema.v01;
using Xunit;

namespace Core.Tests
{
    public class ConsoleTests
    {
        [Theory]
        [InlineData("-foo", 1, "Error: Unknown option foo")]
        [InlineData("-load a.project -v", 1, "Option -load cannot be used in combination with any other options")]
        [InlineData("", 1, "Error: Please specify the -load")]
        [InlineData("-load /nonexistent/a.project", 1, "")]
        [InlineData("-load empty.project", 1, "Error: The project can't be run: URLNotSpecified")]
        [InlineData("/?", 0, "Usage: ncconsole -load <project file>")]
        public void Console_errors_and_usage_give_their_exit_code(string args, int exitCode, string output)
        {
            // An empty project is saved to the current folder for every row, so the "-load
            // empty.project" row finds it.
            new ProjectSchema { Name = "empty", ProjectType = SchemaProjectType.Mirror }.Save(Path.GetFullPath("empty.project"));
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            // Main's output is captured by redirecting Console.Out, and the finally block restores
            // it even when an assertion fails.
            Console.SetOut(writer);
            try
            {
                // Splitting with RemoveEmptyEntries turns the "" row into an empty array.
                Assert.Equal(exitCode, ncconsole.Program.Main(args.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            }
            finally
            {
                Console.SetOut(console);
            }
            // An empty expected string matches any output, so the nonexistent-file row checks only
            // the exit code.
            Assert.StartsWith(output, writer.ToString());
        }

        [Fact]
        public void Downloader_project_from_file_saves_selected_files_flat_and_keeps_scanned_pages_out()
        {
            using Site site = Site.Standard();
            ProjectSchema project = T.Project(SchemaProjectType.Downloader, site.Root).ToFlatFolderStructure();
            // One extension is added with its dot and one without, and both kinds end up in the
            // expected file list.
            project.DownloaderOptions.AddExtension(".pdf");
            project.DownloaderOptions.AddExtension("gif");
            string file = project.TargetFolder + ".project";
            project.Save(file);

            Assert.Equal(0, ncconsole.Program.Main(new[] { "-load", file }));
            // Only the .pdf and .gif files are expected, with no folder parts.
            Assert.Equal("big.pdf m.gif mid.pdf small.pdf", T.Files(project));
            // a.html must have been requested even though it is not among the saved files.
            Assert.True(site.Got("GET /a.html "));
        }
    }
}
