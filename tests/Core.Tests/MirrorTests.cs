/*
 * Checks Mirror runs against local test sites from the outside. The tests look at which files land
 * in the target folder and under what names, at the status the state repository records, and at
 * the session links kept in preview mode. They also cover cache hits on a second run, abort
 * followed by continue, runs with twenty concurrent threads, the chosen site icon, credentials
 * reaching the server and the use of a proxy. Tests that raise
 * WebripperConfiguration.Instance.ConcurrentThreads change a process-wide setting and set it back
 * to 1 in a finally block.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garsalix.Net.NCollector.ConfigurationRepository;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;
using NCollectorStudio.Repository;
using NCollectorStudio.Repository.Core;
using Xunit;

namespace Core.Tests
{
    public class MirrorTests
    {
        [Fact]
        public void Mirror_saves_under_scheme_host_folders_with_mime_extensions_and_numbered_query_names()
        {
            using Site site = Site.Standard();
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);

            T.Crawl(project);

            // Query pages get a generated number in their name, so those two entries are matched
            // with \d+ instead of being spelled out. Everything else must match exactly, including
            // the scheme.host folder and the extensions taken from the MIME type.
            Assert.Matches(@"^http\.127\.0\.0\.1/a\.html http\.127\.0\.0\.1/about\.html http\.127\.0\.0\.1/b/c\.html http\.127\.0\.0\.1/f/big\.pdf "
                + @"http\.127\.0\.0\.1/f/mid\.pdf http\.127\.0\.0\.1/f/small\.pdf http\.127\.0\.0\.1/i/j\.jpg http\.127\.0\.0\.1/i/l\.bmp http\.127\.0\.0\.1/i/m\.gif "
                + @"http\.127\.0\.0\.1/i/s\.png http\.127\.0\.0\.1/index\.html http\.127\.0\.0\.1/page_\d+\.html http\.127\.0\.0\.1/page_\d+\.html "
                + @"http\.127\.0\.0\.1/s\.css http\.127\.0\.0\.1/s\.js$", T.Files(project));
            // A run that ends normally leaves Done in the state stored in the target folder.
            Assert.Equal(ProjectStatus.Done, new ProjectStateRepository(project.TargetFolder).Load().Status);
        }

        [Fact]
        public void Preview_mode_keeps_nothing_and_marks_what_it_cannot_scan_as_preview()
        {
            using Site site = Site.Standard();
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);
            project.PreviewMode = true;

            T.Crawl(project);

            // Preview mode writes no files at all.
            Assert.Equal("", T.Files(project));
            using var repository = new SessionLinkRepository(project.TargetFolder, ProjectRepositoryMode.ReadOnly);
            // The PDFs are the links that can't be scanned, so they are the ones stored with
            // Preview status. Only the last path segment is compared, and the names are sorted so
            // that crawl order does not matter.
            Assert.Equal(new[] { "big.pdf", "mid.pdf", "small.pdf" }, repository.LoadWithStatus(SessionLinkStatus.Preview).Select(link => link.RequestUri.Split('/').Last()).OrderBy(name => name));
        }

        [Fact]
        public void Second_start_run_skips_files_whose_time_stamp_is_unchanged()
        {
            using Site site = Site.Standard();
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);

            // The first run finds nothing in its cache. The second run, over the same unchanged
            // site and target folder, must find seven files already there.
            Assert.Equal(0, T.Crawl(project).FilesAlreadyInCache);
            Assert.Equal(7, T.Crawl(project).FilesAlreadyInCache);
        }

        [Fact]
        public async Task Abort_saves_state_aborted_and_continue_picks_up_the_queued_links()
        {
            using Site site = new Site().Html("/", "<a href='/slow/1.pdf'>1</a><a href='/slow/2.pdf'>2</a>")
                .File("/slow/1.pdf", "application/pdf", new byte[10]).File("/slow/2.pdf", "application/pdf", new byte[10]);
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);
            // Creating the spider directly gives the test a handle it can abort while Start runs
            // on another task.
            WebripperSpider spider = SpiderFactory.CreateSpiderFromProject(project, SpiderRunMode.Start);
            Task run = Task.Run(spider.Start);
            // Waits up to five seconds for the first request under /slow/, then a little longer,
            // so that a download is under way when Abort is called.
            SpinWait.SpinUntil(() => site.Got("/slow/"), 5000);
            Thread.Sleep(200);
            spider.Abort();
            await run;
            // After the abort the status must be Aborted and neither PDF may have been saved.
            Assert.Equal(ProjectStatus.Aborted, new ProjectStateRepository(project.TargetFolder).Load().Status);
            Assert.DoesNotContain("slow", T.Files(project));

            // Continue mode must finish the queued PDF links and end with status Done.
            T.Crawl(project, SpiderRunMode.Continue);

            Assert.Equal(ProjectStatus.Done, new ProjectStateRepository(project.TargetFolder).Load().Status);
            Assert.Equal("http.127.0.0.1/index.html http.127.0.0.1/slow/1.pdf http.127.0.0.1/slow/2.pdf", T.Files(project));
        }

        [Fact]
        public async Task Resume_and_abort_while_downloads_come_and_go_end_aborted()
        {
            using Site site = new Site().Html("/", string.Concat(Enumerable.Range(0, 60).Select(i => "<a href='/slow/" + i + ".pdf'>x</a>")));
            for (int i = 0; i < 60; i++)
            {
                site.File("/slow/" + i + ".pdf", "application/pdf", new byte[10]);
            }
            ProjectSchema project = T.Project(SchemaProjectType.Downloader, site.Root);
            // Twenty threads let up to twenty downloads run at once. This setting is shared by the
            // whole process, which is why the finally block below puts it back.
            WebripperConfiguration.Instance.ConcurrentThreads = 20;
            try
            {
                WebripperSpider spider = SpiderFactory.CreateSpiderFromProject(project, SpiderRunMode.Start);
                Task run = Task.Run(spider.Start);
                // Each Resume goes over the downloaders while the first 20 end and the next 20 start;
                // the abort comes while those wait for their bodies.
                while (site.Requests.Count < 41 && !run.IsCompleted)
                {
                    // 41 requests are the start page plus two batches of twenty PDFs. The loop
                    // also stops once the run has completed, so it cannot spin after the crawl
                    // ends.
                    spider.Resume();
                }
                spider.Abort();
                await run;
            }
            finally
            {
                WebripperConfiguration.Instance.ConcurrentThreads = 1;
            }
            // Whatever mix of resumes and downloads was in flight, the run must still end Aborted.
            Assert.Equal(ProjectStatus.Aborted, new ProjectStateRepository(project.TargetFolder).Load().Status);
        }

        [Fact]
        public void Another_download_finishing_while_a_page_is_processed_does_not_end_the_run_before_its_links()
        {
            // The start page's icon answers late, so the other start address finishes while the page is still processed.
            using Site site = new Site().Html("/", "<a href='/a.html'>a</a>").Html("/a.html", "").File("/favicon.ico", "image/x-icon", new byte[8]).File("/slow/i.png", "image/png", new byte[8]);
            site.Delays["/favicon.ico"] = 1500;
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root);
            // The image is a second start address, which gives the run another download that can
            // complete while the start page waits for its icon.
            project.AddUrl(site.Root + "slow/i.png");
            WebripperConfiguration.Instance.ConcurrentThreads = 20;
            try
            {
                T.Crawl(project);
            }
            finally
            {
                WebripperConfiguration.Instance.ConcurrentThreads = 1;
            }

            // The run must not stop when the image finishes, because a.html, linked from the start
            // page, has to be saved as well. The icon is listed at the top of the target folder,
            // not under the host folder.
            Assert.Equal("favicon.ico http.127.0.0.1/a.html http.127.0.0.1/index.html http.127.0.0.1/slow/i.png", T.Files(project));
        }

        [Fact]
        public void Icon_that_the_start_page_names_is_fetched_instead_of_the_default()
        {
            using Site site = new Site().Html("/fav/", "<link rel='icon' href='img/site-icon.png'><a href='a.html'>a</a>").Html("/fav/a.html", "")
                .File("/fav/img/site-icon.png", "image/png", new byte[8]);
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root + "fav/");

            WebripperSpider spider = T.Crawl(project);

            // The start page names its own icon, so the default /favicon.ico must never be
            // requested.
            Assert.False(site.Got("/favicon.ico"));
            // Backslashes are turned into slashes so the check holds whatever path separator the
            // platform uses.
            Assert.EndsWith("http.127.0.0.1/fav/img/site-icon.png", project.FavoriteIcon.Replace('\\', '/'));
            // The project's FavoriteIcon and the spider's FavouriteIcon must hold the same path.
            Assert.Equal(project.FavoriteIcon, spider.FavouriteIcon);
            Assert.Contains("http.127.0.0.1/fav/img/site-icon.png", T.Files(project));
        }

        [Fact]
        public void Cookies_and_basic_authentication_of_a_start_address_reach_the_server()
        {
            using Site site = new Site().Html("/secure/", "");
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, site.Root + "secure/");
            project.Urls[0].HttpAuthentication = new HttpAuthentication("user", "pw");
            project.Urls[0].CookieAuthentication = new CookieAuthentication("sid=abc; lang=en");

            T.Crawl(project);

            // The server must have seen the Basic header built from the user name and password,
            // and the cookie string exactly as it was given.
            Assert.True(site.Got("Authorization: Basic dXNlcjpwdw==") && site.Got("Cookie: sid=abc; lang=en"));
            Assert.Equal("http.127.0.0.1/secure/index.html", T.Files(project));
        }

        [Fact]
        public void Proxy_setting_is_used()
        {
            using Site proxy = new Site().Html("/", "<a href='/a.html'>a</a>").Html("/a.html", "");
            // site.test is not served by any test site, so every request for it has to go through
            // the proxy.
            ProjectSchema project = T.Project(SchemaProjectType.Mirror, "http://site.test/");

            T.ThroughProxy(proxy, () => T.Crawl(project));

            Assert.True(proxy.Got("GET http://site.test/ ") && proxy.Got("GET http://site.test/a.html "));
            Assert.Equal("http.site.test/a.html http.site.test/index.html", T.Files(project));
        }
    }
}
