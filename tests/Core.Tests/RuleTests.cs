/*
 * Checks the rules that decide which links a crawl follows: domain restrictions, keyword filters,
 * level and page caps, the level-limit rule on its own, robots.txt, link transformers and HTML
 * filters. The crawl tests look at which requests reached the server or proxy, or which files were
 * saved, and compare the matching counters in spider.Statistics. One test calls
 * MaxLevelLimitRule.OnUrlResolved directly without crawling.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garsalix.Net.NCollector.Core;
using Garsalix.Net.NCollector.Core.RulesEngine;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;
using NCollectorStudio.Repository.Core;
using Xunit;

namespace Core.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Each entry is a letter, an equals sign and a URL. Substring(2) gives the URL, and
        /// link[0] gives the letter used in the expected strings.
        /// </summary>
        private static readonly string[] Links = { "a=http://site.test/in/a.html", "d=http://site.test/out/d.html", "b=http://www.other.test/b.html", "c=http://cdn.site.test/c.html", "i=http://img.other.test/i.png" };

        /// <summary>
        /// Including site.test/in/ fetches a and the embedded image i, and rejects d, b and c.
        /// Excluding site.test/out/ rejects only d. Including *.site.test rejects only b. Excluding
        /// img.other.test with EnabledForEmbedded set rejects the image i.
        /// </summary>
        [Theory]
        [InlineData("site.test/in/", IncludeExclude.Include, false, "a i", 3)]
        [InlineData("site.test/out/", IncludeExclude.Exclude, false, "a b c i", 1)]
        [InlineData("*.site.test", IncludeExclude.Include, false, "a c d i", 1)]
        [InlineData("img.other.test", IncludeExclude.Exclude, true, "a b c d", 1)]
        public void Domain_restrictions_decide_which_hosts_and_folders_are_fetched(string expression, IncludeExclude includeExclude, bool embedded, string expected, int rejected)
        {
            using Site proxy = new Site().Html("/", "<a href='/in/a.html'>a</a><a href='/out/d.html'>d</a><a href='http://www.other.test/b.html'>b</a>"
                + "<a href='http://cdn.site.test/c.html'>c</a><img src='http://img.other.test/i.png'>");
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, "http://site.test/");
            project.AddDomainRestriction(new DomainRestriction(expression) { IncludeExclude = includeExclude, EnabledForEmbedded = embedded });
            WebripperSpider spider = null;

            // Every host is served by the proxy site, so its request log shows what the rules let
            // through.
            T.ThroughProxy(proxy, () => spider = T.Crawl(project));

            // The letters are sorted so that crawl order does not affect the comparison.
            Assert.Equal(expected, string.Join(" ", Links.Where(link => proxy.Got("GET " + link.Substring(2) + " ")).Select(link => link[0]).OrderBy(c => c)));
            Assert.Equal(rejected, spider.Statistics.LinksIgnoredDomainRestrictions);
        }

        /// <summary>
        /// a and b are pages under /in/ and /out/, and f and g are PDFs in the same folders.
        /// Downloaded mode leaves the pages alone and rejects only g, while Spidered mode leaves
        /// the PDFs alone and rejects only b. A level range of 3- leaves these second-level links
        /// unfiltered, and a file name of exactly a lets only a through.
        /// </summary>
        [Theory]
        [InlineData("in", IncludeExclude.Include, UrlMode.All, UrlFragment.Complete, null, "a f", 2)]
        [InlineData("in", IncludeExclude.Exclude, UrlMode.All, UrlFragment.Complete, null, "b g", 2)]
        [InlineData("in", IncludeExclude.Include, UrlMode.Downloaded, UrlFragment.Complete, null, "a b f", 1)]
        [InlineData("in", IncludeExclude.Include, UrlMode.Spidered, UrlFragment.Complete, null, "a f g", 1)]
        [InlineData("^a$", IncludeExclude.Include, UrlMode.All, UrlFragment.OnlyFileName, null, "a", 3)]
        [InlineData("in$", IncludeExclude.Include, UrlMode.All, UrlFragment.WithoutFileName, null, "a f", 2)]
        [InlineData("in", IncludeExclude.Exclude, UrlMode.All, UrlFragment.Complete, "3-", "a b f g", 0)]
        [InlineData("in", IncludeExclude.Include, UrlMode.All, UrlFragment.Complete, "2", "a f", 2)]
        public void Keyword_filters_act_on_their_mode_fragment_and_levels(string keyword, IncludeExclude includeExclude, UrlMode mode, UrlFragment fragment, string levels, string expected, int rejected)
        {
            using Site site = new Site().Html("/", "<a href='/in/a.html'>a</a><a href='/out/b.html'>b</a><a href='/in/f.pdf'>f</a><a href='/out/g.pdf'>g</a>")
                .Html("/in/a.html", "").Html("/out/b.html", "").File("/in/f.pdf", "application/pdf", new byte[9]).File("/out/g.pdf", "application/pdf", new byte[9]);
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);
            project.AddKeywordFilter(new KeywordFilter { Keyword = keyword, IncludeExclude = includeExclude, FilterMode = mode, UrlFragment = fragment, LevelRange = LevelRange.Parse(levels) });
            if (levels == "2")
            {
                // An include filter of another level must not let these links through.
                project.AddKeywordFilter(new KeywordFilter { Keyword = "zzz", FilterMode = UrlMode.All, LevelRange = LevelRange.Parse("3") });
            }

            WebripperSpider spider = T.Crawl(project);

            // A letter counts as saved when "/" + letter + "." occurs in the listing, for example
            // /f. for f.pdf.
            Assert.Equal(expected, string.Join(" ", "abfg".Where(c => T.Files(project).Contains("/" + c + ".")).Select(c => c.ToString())));
            Assert.Equal(rejected, spider.Statistics.LinksNotMatchingKeywordRule);
        }

        [Fact]
        public void Level_and_page_limits_keep_the_lite_caps()
        {
            using Site site = new Site().Html("/", string.Concat(Enumerable.Range(0, 30).Select(i => $"<a href='/p{i}.html'>p</a>")));
            for (int i = 0; i < 30; i++)
            {
                site.Html($"/p{i}.html", $"<a href='/deep/p{i}.html'>p</a>");
            }
            // Asks for five levels and fifty pages, but the expected values show both are cut down
            // to 2 and 20.
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root).WithLevelLimit(5).WithPageLimit(50);

            WebripperSpider spider = T.Crawl(project);

            Assert.Equal((2, 20), (project.LevelLimit.Value, project.PageLimit.Value));
            // The start page and its thirty links make 31 pages. 20 of them are scanned, and the
            // other 11 are counted as not scanned because of the page cap.
            Assert.Equal((20, 11), (spider.TotalPagesScanned, spider.Statistics.PageNotScannedMaxPagesReached));
            // The /deep/ pages sit at level three, past the cap of two, so they must never be
            // requested.
            Assert.False(site.Got("/deep/"));
        }

        [Theory]
        [InlineData(2, false, true)]
        [InlineData(3, false, false)]
        [InlineData(3, true, true)]
        public void Level_limit_rejects_only_deeper_links_that_are_not_embedded(int level, bool embedded, bool passes)
        {
            var statistics = new SpiderStatistics();

            // The rule is called with a null first argument. Level 2 is within the limit, and
            // level 3 is past it unless the link is embedded.
            RuleResult result = new MaxLevelLimitRule(2).OnUrlResolved(null, statistics, new SessionLink("http://a.test/", level) { IsEmbedded = embedded });

            // Only a rejection increments PageNotScannedMaxLevelsReached.
            Assert.Equal((passes, passes ? 0 : 1), (result.Result, statistics.PageNotScannedMaxLevelsReached));
        }

        [Theory]
        [InlineData(true, "ok.html pub.html")]
        [InlineData(false, "ok.html pub.html x.html")]
        public void Robots_txt_disallow_and_crawl_delay_apply_when_used(bool useRobots, string expected)
        {
            using Site site = new Site().Html("/", "<a href='/private/x.html'>x</a><a href='/private/ok.html'>o</a><a href='/pub.html'>p</a>")
                .Html("/private/x.html", "").Html("/private/ok.html", "").Html("/pub.html", "")
                .File("/robots.txt", "text/plain", System.Text.Encoding.ASCII.GetBytes("User-agent: other\nDisallow: /\n\nUser-agent: *\nDisallow: /private/\nAllow: /private/ok\nCrawl-delay: 0.4\n"));
            // robots.txt has a group for another agent that disallows everything. It also has a *
            // group that disallows /private/, allows /private/ok and asks for a 0.4 s crawl delay.
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);
            project.DownloaderOptions.UseRobotsTxt = useRobots;

            WebripperSpider spider = T.Crawl(project);

            // Names are cut to their last segment and index.html is dropped, which leaves only the
            // linked pages.
            Assert.Equal(expected, string.Join(" ", T.Files(project).Split(' ').Select(file => file.Split('/').Last()).Where(file => file != "index.html").OrderBy(file => file)));
            // With robots.txt in use only x.html is refused, because ok.html is matched by the
            // Allow line.
            Assert.Equal(useRobots ? 1 : 0, spider.Statistics.LinksNotAllowedByRobot);
            // 1.2 s is three times the 0.4 s crawl delay. The time is only checked when robots.txt
            // is used.
            Assert.True(!useRobots || spider.Elapsed >= TimeSpan.FromSeconds(1.2));
        }

        [Fact]
        public void Link_transformers_rewrite_matching_links_and_drop_the_others()
        {
            using Site site = new Site().Html("/", "<a href='/go?u=/t/a.html'>a</a><a href='/o.html'>o</a>").Html("/t/a.html", "").Html("/o.html", "").Html("/go?u=/t/a.html", "");
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);
            // The expression picks /t/a.html out of the /go?u= link. The link to /o.html does not
            // match, so it is not followed.
            project.LinkTransformers = new() { new LinkTransformer(@"/t/\w+\.html", "1") };

            T.Crawl(project);

            // The /go page itself is not saved, only the path the transformer pulled out of its
            // link.
            Assert.Equal("http.127.0.0.1/index.html http.127.0.0.1/t/a.html", T.Files(project));
        }

        [Fact]
        public void A_link_transformer_that_is_no_regular_expression_ends_the_run_with_its_error()
        {
            using Site site = new Site().Html("/", "<a href='/a.html'>a</a>");
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);
            // "[" is not a valid regular expression.
            project.LinkTransformers = new() { new LinkTransformer("[", "1") };
            WebripperSpider spider = SpiderFactory.CreateSpiderFromProject(project, SpiderRunMode.Start);

            // ThrowsAny also accepts exceptions derived from ArgumentException. The 20 s limit
            // keeps a hanging run from blocking the test.
            Assert.ThrowsAny<ArgumentException>(() => Task.Run(spider.Start).WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult());
        }

        /// <summary>
        /// In both modes only the link inside div k is followed, even though it sits in a nested p.
        /// The link to d.html, outside the selected div, is not followed.
        /// </summary>
        [Theory]
        [InlineData("//div[@id='k']", HtmlFilterSearchMode.Generic)]
        [InlineData("//div[@id='k']//a", HtmlFilterSearchMode.XPathElement)]
        public void Html_filters_keep_only_links_in_the_selected_nodes(string xpath, HtmlFilterSearchMode mode)
        {
            using Site site = new Site().Html("/", "<div id='k'><p><a href='/k.html'>k</a></p></div><div id='d'><a href='/d.html'>d</a></div>").Html("/k.html", "").Html("/d.html", "");
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);
            project.AddHtmlFilter(new HtmlFilter(xpath, "1", HtmlFilterTarget.All) { SearchMode = mode });

            T.Crawl(project);

            Assert.Equal("http.127.0.0.1/index.html http.127.0.0.1/k.html", T.Files(project));
        }
    }
}
