/*
 * Checks search projects and the import of legacy project files. The search tests either write
 * provider files into the folder named by WebripperConfiguration.Instance.ProvidersFolder or name
 * the provider local, run the project, and check which images come out of the result pages.
 * Another test turns on the inline browser downloader and counts repeated requests. The legacy
 * tests build old-format XML, convert it with VersionTwoSchemaImporter and compare a one-line
 * summary of the settings, or convert a file on disk with a backup and then run it.
 */
using System;
using System.IO;
using System.Linq;
using Garsalix.Net.NCollector.ConfigurationRepository;
using Garsalix.Net.NCollector.Core.Import;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;
using Xunit;

namespace Core.Tests
{
    public class SearchAndImportTests
    {
        /// <summary>
        /// The format slots are: {0} the provider name, {1} an extra attribute on the provider
        /// element, used for minsize, {2} the site root placed before the query URL, and {3} an
        /// extra attribute on the second validation rule.
        /// </summary>
        private const string Provider = "<searchprovider name='{0}' levels='2' minwidth='0' minheight='0' {1} user_agent='SearchAgent' safeModeSupported='true' safeOn='strict'>"
            + "<queryurls><url value='{2}results?q=[SEARCHQUERY]&amp;safe=[SAFEMODEFLAG]'/></queryurls><extensions><e value='.jpg'/></extensions>"
            + "<filterRules><r xPath=\"//div[@id='r']\" level='1' searchMode='Generic'/></filterRules><linkTransformers><t regex='/\\w+/\\w+\\.html' level='1'/></linkTransformers>"
            + "<validationrules><v value='img'/><v {3} value='jpg$'/></validationrules></searchprovider>";

        /// <summary>
        /// mine is a complete provider. badlevel gives a validation rule the level x, nonumber
        /// leaves out minsize, and unknown has no file at all. For those three the run ends up with
        /// only own.jpg, reached from the project's own start address.
        /// </summary>
        [Theory]
        [InlineData("mine", "a.jpg b.jpg")]
        [InlineData("badlevel", "own.jpg")]
        [InlineData("nonumber", "own.jpg")]
        [InlineData("unknown", "own.jpg")]
        public void Search_project_from_file_is_configured_by_its_provider_and_downloads_what_the_results_lead_to(string providerName, string expected)
        {
            using Site site = new Site().Html("/results?q=red+car&safe=strict", "<div id='r'><p><a href='/go?u=/img/a.html'>a</a></p><a href='/go?u=/ads/x.html'>x</a></div><a href='/img/out.html'>o</a>")
                .Html("/img/a.html", "<img src='/f/a.jpg'><a href='/f/b.jpg'>b</a>").Html("/ads/x.html", "<img src='/f/x.jpg'>").Html("/img/out.html", "<img src='/f/o.jpg'>")
                .Html("/own.html", "<img src='/f/own.jpg'>");
            // The result page for safe=strict holds two go links inside div r and one link outside
            // it. Only a.jpg and b.jpg, both reached from /img/a.html, are expected; x.jpg behind
            // /ads/ and o.jpg are not.
            foreach (string name in new[] { "a", "b", "x", "o", "own" })
            {
                site.File("/f/" + name + ".jpg", "image/jpeg", new byte[10]);
            }
            ProjectSchema project = T.Project(SchemaProjectType.Search, site.Root + "own.html").ToFlatFolderStructure();
            // Provider files go into a folder next to the target folder.
            string folder = Directory.CreateDirectory(project.TargetFolder + "nsp").FullName;
            File.WriteAllText(Path.Combine(folder, "mine.nsp"), string.Format(Provider, "mine", "minsize='0'", site.Root, ""));
            File.WriteAllText(Path.Combine(folder, "badlevel.nsp"), string.Format(Provider, "badlevel", "minsize='0'", site.Root, "level='x'"));
            File.WriteAllText(Path.Combine(folder, "nonumber.nsp"), string.Format(Provider, "nonumber", "", site.Root, ""));
            // This is a process-wide setting, and it is cleared again in the finally block.
            WebripperConfiguration.Instance.ProvidersFolder = folder;
            project.ProviderName = providerName;
            // The result route expects safe=strict, which is the provider's safeOn value, and
            // red+car, the encoded query parameter.
            project.SafeMode = true;
            project.AddParameter("[SEARCHQUERY]", "red car");
            project.DownloaderOptions.AddExtension(".jpg");
            string file = project.TargetFolder + ".project";
            project.Save(file);
            // Console errors are captured so the test can check that the broken provider files are
            // reported, and the original writer is restored afterwards.
            TextWriter error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                Assert.Equal(0, ncconsole.Program.Main(new[] { "-load", file }));
            }
            finally
            {
                Console.SetError(error);
                WebripperConfiguration.Instance.ProvidersFolder = "";
            }

            Assert.Equal(expected, T.Files(project));
            // Only the mine provider's user agent must reach the server. The other rows must not
            // send it.
            Assert.Equal(providerName == "mine", site.Requests.Any(r => r.Contains("User-Agent: SearchAgent")));
            // The broken files are reported even in the mine row, so the error output does not
            // depend on which provider is chosen.
            Assert.Contains("badlevel.nsp", log.ToString());
            Assert.Contains("nonumber.nsp", log.ToString());
        }

        [Fact]
        public void Search_project_naming_the_shipped_provider_reads_it_from_the_program_folder()
        {
            using Site proxy = new Site().Html("/results.html?q=red+car&safe=off", "<div id='results'><a href='/go?to=/img/a.html'>a</a></div>").Html("/img/a.html", "<img src='a.jpg'>")
                .File("/img/a.jpg", "image/jpeg", new byte[10]);
            ProjectSchema project = T.Project(SchemaProjectType.Search, "http://site.test/").ToFlatFolderStructure();
            project.ProviderName = "local";
            project.AddParameter("[SEARCHQUERY]", "red car");

            // The expected route shows the query as red+car and safe=off, since SafeMode is not
            // set in this test.
            T.ThroughProxy(proxy, () => T.Crawl(project));

            Assert.Equal("a.jpg", T.Files(project));
        }

        [Theory]
        [InlineData(SchemaProjectType.Mirror, "http.127.0.0.1/a.html http.127.0.0.1/f/a.jpg http.127.0.0.1/index.html")]
        [InlineData(SchemaProjectType.Downloader, "http.127.0.0.1/f/a.jpg")]
        public void Inline_browser_fetches_html_pages_again_with_the_session_cookies_and_crawls_what_it_returns(SchemaProjectType type, string expected)
        {
            using Site site = new Site().Html("/", "<a href='/a.html'>a</a>").Html("/a.html", "<img src='/f/a.jpg'>").File("/f/a.jpg", "image/jpeg", new byte[10]);
            ProjectSchema project = T.Project(type, site.Root);
            project.Urls[0].CookieAuthentication = new CookieAuthentication("sid=42; lang=en");
            project.DownloaderOptions.UseInlineBrowserDownloader = true;
            project.DownloaderOptions.AddExtension(".jpg");

            WebripperSpider spider = T.Crawl(project);

            // The Downloader project keeps only the .jpg, while the Mirror project saves the pages
            // as well.
            Assert.Equal(expected, T.Files(project));
            // a.html is requested twice, and so is the start page, both times with both cookies.
            Assert.Equal(2, site.Requests.Count(r => r.StartsWith("GET /a.html ")));
            Assert.Equal(2, site.Requests.Count(r => r.StartsWith("GET / ") && r.Contains("sid=42") && r.Contains("lang=en")));
            // Two pages are scanned, and by the end the progress component's current item has
            // reached its total.
            Assert.Equal((2, spider.CurrentProgressingComponent.TotalItems), (spider.TotalPagesScanned, spider.CurrentProgressingComponent.CurrentItem));
        }

        /// <summary>
        /// Builds an old-format project whose type is given through xsi:type. Every call has three
        /// levels and one start address, and body adds the settings under test.
        /// </summary>
        private static string Legacy(string type, string body, string url = "http://a.b.com/x/page.html", string name = "old") => $"<WebripperProject xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:type='{type}'>"
            + $"<ProjectName>{name}</ProjectName><Levels>3</Levels><ParseFilters/><KeywordFilters/><FileRipExtensions/><StartAddresses><string>{url}</string></StartAddresses>{body}</WebripperProject>";

        /// <summary>
        /// Joins the converted settings with " | " in a fixed order: type, provider, parameters,
        /// extensions with their level, size bounds, image bounds, domain restrictions, credentials
        /// with cookie, keyword filters and HTML filters. Missing lists print as empty and null
        /// bounds print nothing, so an unset restriction shows as - or x-x.
        /// </summary>
        private static string Summary(ProjectSchema p) => string.Join(" | ", p.ProjectType, p.ProviderName, string.Join(",", p.Parameters?.Select(x => x.Name + "=" + x.Value) ?? new string[0]),
            string.Join(",", p.DownloaderOptions.Extensions?.Select(e => e.Name + "@" + e.Level) ?? new string[0]), p.DownloaderOptions.SizeRestriction?.MinimumBytes + "-" + p.DownloaderOptions.SizeRestriction?.MaximumBytes,
            p.DownloaderOptions.ImageDimensionRestriction?.MinimumWidth + "x" + p.DownloaderOptions.ImageDimensionRestriction?.MinimumHeight + "-" + p.DownloaderOptions.ImageDimensionRestriction?.MaximumWidth + "x" + p.DownloaderOptions.ImageDimensionRestriction?.MaximumHeight,
            string.Join(",", p.DomainRestrictions?.Select(d => d.UriExpression) ?? new string[0]), p.Urls[0].HttpAuthentication?.UserName + p.Urls[0].HttpAuthentication?.Password + ":" + p.Urls[0].CookieAuthentication?.CookieString,
            string.Join(",", p.KeywordFilters?.Select(k => $"{k.Keyword}/{k.IncludeExclude}/{k.FilterMode}/{k.UrlFragment}/{k.LevelRange}") ?? new string[0]),
            string.Join(",", p.HtmlFilters?.Select(h => $"{h.XPath}/{h.LevelRange}/{h.EnabledFor}") ?? new string[0]));

        /// <summary>
        /// FileRip: both extensions take level 3 from Levels, a zero maximum size and a zero
        /// maximum width come out empty, and the start host becomes *.b.com. Mirror: SubdomainOnly
        /// keeps a.b.com, old levels 0 and 2 become ranges 1 and 3, a missing level stays empty,
        /// and a missing type means Include. OfflineBrowse: FolderOnly gives a.b.com/x/, and parse
        /// level 1 becomes 2. Search: the phrase becomes the [SEARCHQUERY] parameter, and no domain
        /// restriction is added.
        /// </summary>
        [Theory]
        [InlineData("FileRipProject", "<FileRipExtensions><string>.jpg</string><string>.png</string></FileRipExtensions><FileRipMinSize>10</FileRipMinSize><FileRipMaxSize>0</FileRipMaxSize>"
            + "<ImageDimensionMinSize><X>5</X><Y>6</Y></ImageDimensionMinSize><ImageDimensionMaxSize><X>0</X><Y>90</Y></ImageDimensionMaxSize><ExtractOnlyFilesWithRightExtensionAtLastLevel>true</ExtractOnlyFilesWithRightExtensionAtLastLevel>",
            "Downloader |  |  | .jpg@3-,.png@3- | 10- | 5x6-x90 | *.b.com | : |  | ")]
        [InlineData("MirrorProject", "<ProjectRestriction>SubdomainOnly</ProjectRestriction><SiteCredential><UserName>u</UserName><Password>p</Password></SiteCredential><KeywordFilters>"
            + "<KeywordFilter><Keyword>k1</Keyword><Type>Include</Type><UrlFilterType>Downloaded</UrlFilterType><UrlFragmentType>Complete</UrlFragmentType><Level>0</Level></KeywordFilter>"
            + "<KeywordFilter><Keyword>k2</Keyword><Type>Exclude</Type><UrlFilterType>Spidered</UrlFilterType><UrlFragmentType>WithoutFileName</UrlFragmentType></KeywordFilter>"
            + "<KeywordFilter><Keyword>k3</Keyword><UrlFilterType>All</UrlFilterType><UrlFragmentType>OnlyFileName</UrlFragmentType><Level>2</Level></KeywordFilter></KeywordFilters>",
            "Mirror |  |  |  | - | x-x | a.b.com | up: | k1/Include/Downloaded/Complete/1,k2/Exclude/Spidered/WithoutFileName/,k3/Include/All/OnlyFileName/3 | ")]
        [InlineData("OfflineBrowseProject", "<ProjectRestriction>FolderOnly</ProjectRestriction><UseCookieAuthentication>true</UseCookieAuthentication><CookieString>s=1</CookieString><ParseFilters><ParseFilter><XPath>//div</XPath><Level>1</Level></ParseFilter></ParseFilters>",
            "OfflineBrowser |  |  |  | - | x-x | a.b.com/x/ | :s=1 |  | //div/2/All")]
        [InlineData("SearchProject", "<ProjectRestriction>Unrestricted</ProjectRestriction><ProviderName>local</ProviderName><SearchPhrase>red car</SearchPhrase>",
            "Search | local | [SEARCHQUERY]=red car |  | - | x-x |  | : |  | ")]
        public void Legacy_projects_of_each_type_convert_with_their_settings(string type, string body, string expected)
        {
            ProjectSchema converted = new VersionTwoSchemaImporter().Parse(Legacy(type, body));
            Assert.Equal(expected, Summary(converted));
            // Only the converted offline browse project has HTML translation turned on.
            Assert.Equal(type == "OfflineBrowseProject", converted.TranslatorOptions.Html.Translate);
        }

        [Fact]
        public void Legacy_project_converted_with_backup_runs_from_file_and_a_second_conversion_keeps_the_backup()
        {
            using Site site = Site.Standard();
            // The .wrp file sits next to the project's target folder and uses its own file name as
            // the project name.
            string file = T.Project(SchemaProjectType.Downloader, site.Root).TargetFolder + ".wrp";
            string legacy = Legacy("FileRipProject", "<FileRipExtensions><string>.pdf</string></FileRipExtensions><FlatFolderStructure>true</FlatFolderStructure>", site.Root, Path.GetFileName(file));
            File.WriteAllText(file, legacy);
            // A second file holds an unfinished tag and is used below as input that can't be
            // converted.
            File.WriteAllText(file + "x", "<WebripperProject");

            // Converting with a backup returns the project and rewrites the file, which is then
            // loaded in the new format.
            Assert.NotNull(VersionTwoSchemaImporter.Convert(file, true));
            Assert.Equal(0, ncconsole.Program.Main(new[] { "-load", file }));
            ProjectSchema converted = ProjectSchema.Load(file);
            // FlatFolderStructure carries over from the old file, so the PDFs are saved without
            // folders.
            Assert.Equal("big.pdf mid.pdf small.pdf", T.Files(converted));
            // The downloads are deleted before the file is converted a second time.
            Directory.Delete(converted.TargetFolder, true);
            // The backup holds the original legacy text, stored under the file name plus
            // "_20backup".
            Assert.Equal(legacy, File.ReadAllText(file + "_20backup"));
            File.WriteAllText(file, legacy.Replace("<Levels>3", "<Levels>1"));
            // The second conversion reads Levels 1 from the rewritten legacy file.
            Assert.Equal(1, VersionTwoSchemaImporter.Convert(file, true).LevelLimit);
            // The backup still holds the first legacy text, so the second conversion did not
            // overwrite it.
            Assert.Equal(legacy, File.ReadAllText(file + "_20backup"));
            // A file that can't be parsed converts to null instead of throwing.
            Assert.Null(VersionTwoSchemaImporter.Convert(file + "x", true));
        }
    }
}
