/*
 * Checks Offline Browser projects, whose saved pages have their links rewritten to point at the
 * local copies. Most tests crawl a small local site and compare the saved text exactly. One test
 * drives LinkTranslationWorker directly on hand-made SessionLink objects, and one runs a saved
 * project file through the console program's Main. The tests cover relative rewriting and base
 * tags, the text added to titles, the options that switch CSS, JavaScript and feed translation,
 * removal of frames and scripts, file names taken from the content type, and which project types
 * keep translator options when saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Garsalix.Net.NCollector.Core.LinkTranslator;
using NCollectorStudio.Repository.Core;
using NCollectorStudio.ProjectSchema.v01;
using Xunit;

namespace Core.Tests
{
    public class OfflineBrowseTests
    {
        /// <summary>
        /// Appended to the title of translated pages in the expected output.
        /// </summary>
        private const string Signature = " [NCollector Studio by Garsalix Software - Save the Web]";

        /// <summary>
        /// Serves the text as UTF-8 bytes under path. The type string is passed on as the file's
        /// type, and the v.php test adds a further header line to it after a CRLF.
        /// </summary>
        private static Site Page(Site site, string path, string text, string type = "text/html") => site.File(path, type, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Reads a saved file back from the folder named after the local server's scheme and host,
        /// http.127.0.0.1.
        /// </summary>
        private static string Saved(ProjectSchema project, string name) => File.ReadAllText(Path.Combine(project.TargetFolder, "http.127.0.0.1", name));

        /// <summary>
        /// A plain movie whose one action is GetURL(url).
        /// </summary>
        private static byte[] Swf(string url)
        {
            byte[] action = new byte[] { 0x83, (byte)(url.Length + 2), 0 }.Concat(Encoding.ASCII.GetBytes(url + "\0\0")).Append((byte)0).ToArray();
            byte[] body = new byte[] { 0, 0, 12, 1, 0, (byte)action.Length, 3 }.Concat(action).Concat(new byte[2]).ToArray();
            // The four bytes after the signature give the length of the whole file: the four
            // signature bytes, the four length bytes and the body, hence body.Length + 8.
            return Encoding.ASCII.GetBytes("FWS\u0006").Concat(BitConverter.GetBytes(body.Length + 8)).Concat(body).ToArray();
        }

        /// <summary>
        /// A page with a style block and attribute, an inline script, a frame, a movie and a feed, with a stylesheet that imports another.
        /// </summary>
        private static ProjectSchema CrawlRichSite(Action<TranslatorOptions> options)
        {
            using Site site = new Site();
            // The start page places one of each kind of reference: a stylesheet link, a feed link,
            // an external script and an inline script, a style block with an import and a URL, a
            // style attribute, a plain link, an embedded movie, an iframe and a noscript block.
            Page(site, "/", "<html><head><title>Home</title><link rel='stylesheet' href='/css/s.css'><link rel='alternate' type='application/rss+xml' href='/f/feed.rss'>"
                + "<script src='/js/s.js'></script><style>@import '/css/t.css'; p{background:url('/i/s.png')}</style></head><body><p style='background:url(/i/s.png)'>x</p>"
                + "<a href='/a.html'>a</a><embed src='/m.swf'><iframe src='/fr.html'></iframe><script>var u='/a.html';</script><noscript>ns</noscript></body></html>");
            Page(site, "/css/s.css", "@import '/css/t.css'; body{background:url(/i/s.png)}", "text/css");
            Page(site, "/css/t.css", "a{}", "text/css");
            Page(site, "/js/s.js", "var a='/a.html';", "text/javascript");
            Page(site, "/f/feed.rss", "<rss><channel><item><link>/a.html</link></item></channel></rss>", "application/rss+xml");
            // The movie's GetURL action points at /a.html, so its translation can be checked byte
            // for byte.
            site.Html("/a.html", "").Html("/fr.html", "").File("/i/s.png", "image/png", new byte[8]).File("/m.swf", "application/x-shockwave-flash", Swf("/a.html"));
            ProjectSchema project = T.Project(SchemaProjectType.OfflineBrowser, site.Root);
            // CSS parsing and HTML translation are always on here. The options callback then sets
            // whatever each test varies, and it runs before the crawl.
            project.ParserOptions.Css.Parse = true;
            project.TranslatorOptions.Html.Translate = true;
            options(project.TranslatorOptions);
            T.Crawl(project);
            // The site is disposed when the method returns, so callers only read the saved files.
            return project;
        }

        [Fact]
        public void Offline_browse_project_from_file_links_saved_pages_to_the_local_copies()
        {
            using Site site = new Site();
            Page(site, "/", "<html><head><title>Home</title><link rel='stylesheet' href='/s.css'><script src='/s.js'></script></head><body><a href='/a.html#top'>a</a>"
                + "<a href='b/c.html'>c</a><a href='/d/e.html'>e</a><a href='/p?a=1&amp;b=2'>q</a><img src='/i/s.png'><frameset><frame src='/fr.html'></frameset>"
                + "<a href='mailto:x@y.z'>m</a><a href='javascript:go()'>j</a><a href='#here'>h</a><img src='data:image/png;base64,AA=='><a href='/missing.html'>n</a>"
                + "<script>var u='/a.html';</script></body></html>");
            Page(site, "/b/c.html", "<html><head><title>C</title><base href='/d/'></head><body><a href='e.html'>e</a><a href='/a.html'>a</a></body></html>");
            site.Html("/a.html", "").Html("/d/e.html", "<title>E</title><a href='/missing.html'>n</a>").Html("/fr.html", "").Html("/p?a=1&b=2", "").File("/i/s.png", "image/png", new byte[8]);
            Page(site, "/s.css", "p{}", "text/css");
            Page(site, "/s.js", "var a;", "text/javascript");
            ProjectSchema project = T.Project(SchemaProjectType.OfflineBrowser, site.Root).TranslatingHtml();
            // The project file is written beside its target folder and loaded by the console
            // program with -load, which must return exit code 0.
            string file = project.TargetFolder + ".project";
            project.Save(file);

            Assert.Equal(0, ncconsole.Program.Main(new[] { "-load", file }));
            // Links to saved files become relative and keep their fragments, and the query page is
            // saved under a generated number that the regex turns into p_N. Links that are mailto,
            // javascript, fragment-only or data links stay as they were, and so do the never-saved
            // /missing.html and the inline script's string.
            Assert.Equal("<html><head><title>Home" + Signature + "</title><link rel='stylesheet' href='s.css'><script src='s.js'></script></head><body><a href='a.html#top'>a</a>"
                + "<a href='b/c.html'>c</a><a href='d/e.html'>e</a><a href='p_N.html'>q</a><img src='i/s.png'><frameset><frame src='fr.html'></frameset>"
                + "<a href='mailto:x@y.z'>m</a><a href='javascript:go()'>j</a><a href='#here'>h</a><img src='data:image/png;base64,AA=='><a href='/missing.html'>n</a>"
                + "<script>var u='/a.html';</script></body></html>", Regex.Replace(Saved(project, "index.html"), @"p_\d+", "p_N"));
            // The base tag is dropped and its links are resolved against /d/, so from inside b/
            // they become ../d/e.html and ../a.html.
            Assert.Equal("<html><head><title>C" + Signature + "</title></head><body><a href='../d/e.html'>e</a><a href='../a.html'>a</a></body></html>", Saved(project, "b/c.html"));
            // In the saved e.html the title sits inside the body and carries no added text. Its
            // link to the missing page stays absolute.
            Assert.Equal("<html><body><title>E</title><a href='/missing.html'>n</a></body></html>", Saved(project, "d/e.html"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Styles_scripts_and_feeds_are_translated_only_when_their_option_is_set_and_movies_always(bool set)
        {
            // A single flag turns CSS, JavaScript and feed translation on or off together, while
            // HTML translation stays on from CrawlRichSite.
            ProjectSchema project = CrawlRichSite(options => options.Css.Translate = options.Javascript.Translate = options.Rss.Translate = set);

            string index = Saved(project, "index.html");
            // With translation on, the style block, the style attribute and the inline script get
            // relative paths. With it off they keep the site-absolute ones.
            foreach (string part in set ? new[] { "<style>@import 'css/t.css'; p{background:url('i/s.png')}</style>", "<p style='background:url(i/s.png)'>", "<script>var u='a.html';</script>" }
                : new[] { "<style>@import '/css/t.css'; p{background:url('/i/s.png')}</style>", "<p style='background:url(/i/s.png)'>", "<script>var u='/a.html';</script>" })
            {
                Assert.Contains(part, index);
            }
            // Plain links, the embed and the iframe are HTML references, so they are rewritten
            // whatever the flag.
            Assert.Contains("<a href='a.html'>a</a><embed src='m.swf'><iframe src='fr.html'></iframe>", index);
            // Paths in the stylesheet are made relative to css/, so the import becomes t.css and
            // the image becomes ../i/s.png.
            Assert.Equal(set ? "@import 't.css'; body{background:url(../i/s.png)}" : "@import '/css/t.css'; body{background:url(/i/s.png)}", Saved(project, "css/s.css"));
            Assert.Equal(set ? "var a='a.html';" : "var a='/a.html';", Saved(project, "js/s.js"));
            // An XML declaration and all whitespace are stripped before comparing, so only the
            // feed's content counts. Its link is made relative to f/.
            Assert.Equal(set ? "<rss><channel><item><link>../a.html</link></item></channel></rss>" : "<rss><channel><item><link>/a.html</link></item></channel></rss>",
                Regex.Replace(Saved(project, "f/feed.rss"), @"<\?.*?\?>|\s", ""));
            // Every length inside the movie is computed from url, so Swf("a.html") gives the exact
            // bytes expected once the GetURL target has been rewritten to a relative path.
            Assert.Equal(Swf("a.html"), File.ReadAllBytes(Path.Combine(project.TargetFolder, "http.127.0.0.1", "m.swf")));
        }

        /// <summary>
        /// A document that can't be read comes first; a page whose base names a document links to
        /// a page in that document's folder.
        /// </summary>
        [Theory]
        [InlineData(true, "<head></head><a href='d/e.html'>e</a>")]
        [InlineData(false, "<head><base href='http://site.test/d/x.html'></head><a href='e.html'>e</a>")]
        public void Pages_are_translated_against_their_base_past_a_broken_one_and_only_when_html_translation_is_set(bool translateHtml, string expected)
        {
            // Only the target folder is used here. No crawl takes place, and the links are built
            // by hand.
            string folder = T.Project(SchemaProjectType.OfflineBrowser, "http://site.test/").TargetFolder;
            // Writes the page and returns a SessionLink at level 1 marked as a fresh, successful
            // HTML download, optionally with an encoding name. It shadows the class's Saved helper
            // inside this test.
            SessionLink Saved(string path, string text, string encoding = null)
            {
                string file = Path.Combine(folder, path);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, text);
                return new SessionLink("http://site.test/" + path, 1) { Status = SessionLinkStatus.Success, MimeType = "text/html", Fresh = true, LocalFullPath = file, EncodingName = encoding, ResponseUri = new Uri("http://site.test/" + path) };
            }
            // broken.html names a charset that does not exist and comes first, so the worker has
            // to carry on past it to reach index.html.
            var links = new[] { Saved("broken.html", "", "no-such-charset"), Saved("index.html", "<head><base href='http://site.test/d/x.html'></head><a href='e.html'>e</a>"), Saved("d/e.html", "") };

            // With TranslateHtml on, the base tag is removed and e.html is resolved against the
            // base's folder, giving d/e.html. With it off, the page is left as written.
            new LinkTranslationWorker { TranslateHtml = translateHtml }.TranslateLinks(links);

            // links[1] is index.html.
            Assert.Equal(expected, File.ReadAllText(links[1].LocalFullPath));
        }

        [Fact]
        public void Remove_frames_and_javascript_take_them_out_and_keep_noscript_content()
        {
            // Only HTML options change here, so the CSS in the style block stays untranslated.
            ProjectSchema project = CrawlRichSite(options => options.Html.RemoveFrames = options.Html.RemoveJavascript = true);

            // Both scripts and the iframe are gone, and the noscript content survives inside a
            // span. The stylesheet, feed and movie links are still rewritten.
            Assert.Equal("<html><head><title>Home" + Signature + "</title><link rel='stylesheet' href='css/s.css'><link rel='alternate' type='application/rss+xml' href='f/feed.rss'>"
                + "<style>@import '/css/t.css'; p{background:url('/i/s.png')}</style></head><body><p style='background:url(/i/s.png)'>x</p>"
                + "<a href='a.html'>a</a><embed src='m.swf'><span>ns</span></body></html>", Saved(project, "index.html"));
        }

        [Fact]
        public void File_whose_server_type_disagrees_with_its_extension_is_saved_with_the_type_extension_and_linked_so()
        {
            using Site site = new Site();
            Page(site, "/", "<a href='/v.php'>v</a>");
            // The server sends text/html for v.php, along with a disposition header that names
            // v.php.
            Page(site, "/v.php", "<a href='/'>h</a>", "text/html\r\nContent-Disposition: inline; filename=v.php");
            ProjectSchema project = T.Project(SchemaProjectType.OfflineBrowser, site.Root).TranslatingHtml();

            T.Crawl(project);

            // The file is saved as v.html, following its content type instead of its URL.
            Assert.Equal("http.127.0.0.1/index.html http.127.0.0.1/v.html", T.Files(project));
            // Links to it use the new name, and its own link to / points at index.html.
            Assert.Equal("<a href='v.html'>v</a><a href='index.html'>h</a>", Saved(project, "index.html") + Saved(project, "v.html"));
        }

        [Theory]
        [InlineData(SchemaProjectType.OfflineBrowser, true)]
        [InlineData(SchemaProjectType.Mirror, false)]
        public async Task Save_and_SaveAsync_keep_translator_options_only_for_offline_browse_projects(SchemaProjectType type, bool kept)
        {
            ProjectSchema project = T.Project(type, "http://site.test/");
            project.TranslatorOptions.Rss.Translate = true;
            project.Save(project.TargetFolder + "/a.project");
            // The flag is set again so the asynchronous save is judged on its own, whatever the
            // first save did to the project in memory.
            project.TranslatorOptions.Rss.Translate = true;
            await project.SaveAsync(project.TargetFolder + "/b.project");

            // Both files are loaded back, and the flag must survive only for Offline Browser
            // projects.
            Assert.Equal(new[] { kept, kept }, new[] { "a", "b" }.Select(name => ProjectSchema.Load(project.TargetFolder + "/" + name + ".project").TranslatorOptions.Rss.Translate));
        }
    }
}
