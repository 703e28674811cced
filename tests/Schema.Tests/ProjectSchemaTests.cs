/*
 * Checks building, saving, loading and validating ProjectSchema, and parsing LevelRange text.
 * FullProject sets values across URLs, restrictions, filters, transformers, downloader and parser
 * options, and parameters. AssertSame checks most of them after loading. TargetFolder and
 * ProjectFilename are checked apart from AssertSame, in the sync round trip only. Validation tests
 * add one missing piece at a time to see each status in turn.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NCollectorStudio.ProjectSchema.v01;
using Xunit;

namespace Schema.Tests
{
    public class ProjectSchemaTests
    {
        private static ProjectSchema FullProject(string target)
        {
            // The fluent calls each return the schema, so they chain.
            var p = ProjectSchema.CreateProjectNamed("Full").As(SchemaProjectType.Downloader).WithLevelLimit(3).WithPageLimit(50).WithDownloadLimit(7);
            p.TargetFolder = target;
            p.AddUrl("http://example.org/a", new HttpAuthentication("user", "secret"));
            p.AddUrl("http://example.org/b", new CookieAuthentication("session=1; theme=dark"));
            // "2-4" covers levels 2 to 4: AssertSame expects 3 inside and 5 outside.
            p.AddDomainRestriction(new DomainRestriction("*.example.org") { IncludeExclude = IncludeExclude.Exclude, Level = LevelRange.Parse("2-4"), EnabledForEmbedded = true });
            // "1,3-" means level 1 and every level from 3 up, so 2 is outside and 9 is inside.
            p.AddKeywordFilter(new KeywordFilter { Keyword = "thumb", IncludeExclude = IncludeExclude.Exclude, FilterMode = UrlMode.Downloaded, UrlFragment = UrlFragment.OnlyFileName, LevelRange = LevelRange.Parse("1,3-") });
            p.AddHtmlFilter(new HtmlFilter("//div[@id='main']", "2", HtmlFilterTarget.Embedded) { SearchMode = HtmlFilterSearchMode.Generic });
            // The transformer is limited to level "1", so HasLinkTransformers is true for 1 and
            // false for 2.
            p.LinkTransformers = new System.Collections.Generic.List<LinkTransformer> { new LinkTransformer("s/a/b/", "1") };
            // The open range "2-" leaves level 1 out.
            p.DownloaderOptions.AddExtension(".jpg", "2-");
            p.SetSizeRestriction(100, 5000);
            // The last argument, 400, is what AssertSame expects as MaximumHeight.
            p.SetImageDimensionRestriction(10, 20, 300, 400);
            p.ParserOptions.Html.IgnoreFrameLinks = true;
            p.ParserOptions.Css.Parse = true;
            p.DownloaderOptions.UseRobotsTxt = true;
            p.DownloaderOptions.FlatFolderStructure = true;
            p.AddParameter("[SEARCHQUERY]", "cats");
            return p;
        }

        private static void AssertSame(ProjectSchema p)
        {
            Assert.Equal("Full", p.Name);
            Assert.Equal(SchemaProjectType.Downloader, p.ProjectType);
            Assert.Equal(3, p.LevelLimit);
            Assert.Equal(50, p.PageLimit);
            Assert.Equal(7, p.DownloadLimit);
            Assert.Equal("secret", p.Urls[0].HttpAuthentication.Password);
            Assert.Equal("session=1; theme=dark", p.Urls[1].CookieAuthentication.CookieString);
            var restriction = p.DomainRestrictions.Single();
            Assert.Equal(IncludeExclude.Exclude, restriction.IncludeExclude);
            Assert.True(restriction.EnabledForEmbedded);
            Assert.True(restriction.Level.IsWithin(3));
            Assert.False(restriction.Level.IsWithin(5));
            var keyword = p.KeywordFilters.Single();
            Assert.Equal(UrlFragment.OnlyFileName, keyword.UrlFragment);
            Assert.Equal(UrlMode.Downloaded, keyword.FilterMode);
            Assert.False(keyword.LevelRange.IsWithin(2));
            Assert.True(keyword.LevelRange.IsWithin(9));
            var filter = p.HtmlFilters.Single();
            Assert.Equal("//div[@id='main']", filter.XPath);
            Assert.Equal(HtmlFilterSearchMode.Generic, filter.SearchMode);
            Assert.Equal(HtmlFilterTarget.Embedded, filter.EnabledFor);
            Assert.True(p.HasLinkTransformers(1));
            Assert.False(p.HasLinkTransformers(2));
            var extension = p.DownloaderOptions.Extensions.Single();
            Assert.Equal(".jpg", extension.Name);
            Assert.False(extension.Level.IsWithin(1));
            Assert.Equal(5000, p.DownloaderOptions.SizeRestriction.MaximumBytes);
            Assert.Equal(400, p.DownloaderOptions.ImageDimensionRestriction.MaximumHeight);
            Assert.True(p.ParserOptions.Html.IgnoreFrameLinks);
            Assert.True(p.ParserOptions.Css.Parse);
            Assert.True(p.DownloaderOptions.UseRobotsTxt);
            Assert.Equal("cats", p.GetParameters("[SEARCHQUERY]").Single().Value);
        }

        [Fact]
        public async Task SavedProjectLoadsBackWithItsFields()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The "p" subfolder does not exist before Save, so a successful load shows Save
            // creates it.
            string file = Path.Combine(folder, "p", "full.project");
            FullProject(folder).Save(file);
            var loaded = ProjectSchema.Load(file);
            AssertSame(loaded);
            Assert.Equal(folder, loaded.TargetFolder);
            // ProjectFilename is set to the path the project was loaded from.
            Assert.Equal(file, loaded.ProjectFilename);

            // SaveAsync writes over the file saved above, and LoadAsync must read it back the same
            // way.
            await FullProject(folder).SaveAsync(file);
            AssertSame(await ProjectSchema.LoadAsync(file));
        }

        [Fact]
        public async Task MissingOrBrokenFileLoadsAsNull()
        {
            // A GUID file name keeps the path from existing on the first checks.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".project");
            Assert.Null(ProjectSchema.Load(missing));
            Assert.Null(await ProjectSchema.LoadAsync(missing));
            // Content that is not a project still loads as null instead of throwing.
            File.WriteAllText(missing, "not a project");
            Assert.Null(ProjectSchema.Load(missing));
            Assert.Null(await ProjectSchema.LoadAsync(missing));
        }

        [Fact]
        public void ValidateGivesEachStatus()
        {
            var search = new ProjectSchema().As(SchemaProjectType.Search);
            // Search projects are checked for a provider first, then for a search-phrase
            // parameter.
            Assert.Equal(ValidateStatus.SearchProviderNotSelected, search.Validate());
            search.ProviderName = "provider";
            Assert.Equal(ValidateStatus.NoSearchPhrase, search.Validate());
            search.AddParameter(ProjectParameter.SEARCH_PARAMETERNAME, "cats");
            Assert.Equal(ValidateStatus.ProjectOK, search.Validate());

            var downloader = new ProjectSchema().As(SchemaProjectType.Downloader);
            // Downloader projects are checked for a URL first, then for at least one extension.
            Assert.Equal(ValidateStatus.URLNotSpecified, downloader.Validate());
            downloader.AddUrl("http://example.org/");
            Assert.Equal(ValidateStatus.ExtensionsNotSpecified, downloader.Validate());
            downloader.DownloaderOptions.AddExtension(".png");
            Assert.Equal(ValidateStatus.ProjectOK, downloader.Validate());
        }

        [Fact]
        public void LevelRangeParsesListsAndRanges()
        {
            // "1,3-5,7-" gives 1, then 3 to 5, then every level from 7 up. The filter keeps levels
            // below 8 plus 100, which shows the open end with no upper bound.
            var range = LevelRange.Parse("1,3-5,7-");
            Assert.Equal(new[] { 1, 3, 4, 5, 7, 100 }, Enumerable.Range(0, 101).Where(range.IsWithin).Where(l => l < 8 || l == 100));
            Assert.False(range.IsWithin(2));
            Assert.False(range.IsWithin(6));
            // A null range accepts any level.
            Assert.True(LevelRange.Parse(null).IsWithin(42));
        }

        [Theory]
        [InlineData("-2")]
        [InlineData("a")]
        [InlineData("1-2-3")]
        [InlineData("1-x")]
        public void LevelRangeRejectsBadText(string text)
        {
            Assert.Throws<ProjectConfigurationException>(() => LevelRange.Parse(text));
        }
    }
}
