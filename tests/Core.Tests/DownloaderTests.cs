/*
 * Runs one Downloader crawl over the standard test site for each data row and checks which files
 * get through each restriction. With no restriction the three PDFs are kept. A 100 to 1000 byte
 * size window keeps only mid.pdf, and image bounds of 50 to 500 keep j.jpg and m.gif. A limit of
 * two keeps two files, and ignoring the level limit adds deep.pdf.
 */
using NCollectorStudio.ProjectSchema.v01;
using Xunit;

namespace Core.Tests
{
    public class DownloaderTests
    {
        [Theory]
        [InlineData("", "big.pdf mid.pdf small.pdf")]
        [InlineData("size", "mid.pdf")]
        [InlineData("image", "j.jpg m.gif")]
        [InlineData("limit", "2 files")]
        [InlineData("ignoreLevelLimit", "big.pdf deep.pdf mid.pdf small.pdf")]
        public void Restrictions_stop_the_files_outside_them(string setting, string expected)
        {
            using Site site = Site.Standard();
            ProjectSchema project = T.Project(SchemaProjectType.Downloader, site.Root).ToFlatFolderStructure();
            foreach (string extension in setting == "image" ? new[] { ".png", ".gif", ".jpg", ".bmp" } : new[] { ".pdf" })
            {
                project.DownloaderOptions.AddExtension(extension);
            }
            project.SetSizeRestriction(setting == "size" ? 100 : null, setting == "size" ? 1000 : null);
            project.SetImageDimensionRestriction(50, 50, 500, 500);
            project.DownloadLimit = setting == "limit" ? 2 : null;
            project.DownloaderOptions.IgnoreLevelLimitForMatchingExtensions = setting == "ignoreLevelLimit";

            T.Crawl(project);

            // For the limit row only the number of entries is compared, so that row does not
            // depend on which two files were kept.
            Assert.Equal(expected, setting == "limit" ? T.Files(project).Split(' ').Length + " files" : T.Files(project));
        }
    }
}
