/*
 * Checks that HtmlContentParser pulls links out of one sample page and splits them into embedded
 * and external lists. Each list is compared as a single space-joined string, so both the set of
 * links and their order matter. The first test reads the page from a temporary file and then from
 * a stream, and checks link flags, the favicon and the declared charset. Other tests switch
 * boolean options or add filters by building member names as strings for reflection. Those strings
 * must match the parser's member names exactly, or the lookup returns null and the test fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Garsalix.Parser;
using Xunit;

namespace Parser.Tests
{
    public class HtmlParserTests
    {
        /// <summary>
        /// The page holds references that must give no link at all: the fragment-only "#top" and
        /// the data: image. The shortcut icon is also missing from both lists, because it is
        /// returned only by GetFavIconUrl. The escaped "&amp;amp;" in the last anchor must come
        /// back decoded as "&amp;".
        /// </summary>
        private const string Page = @"<html><head>
<meta http-equiv=""Content-Type"" content=""text/html; charset=iso-8859-1"">
<link rel=""shortcut icon"" href=""/fav.ico""><link rel=""stylesheet"" type=""text/css"" href=""s.css"">
<link rel=""alternate"" type=""application/rss+xml"" href=""feed.xml""><script src=""a.js""></script>
<script>var u = 'js.png'; go(""page.html"");</script>
<style>@import ""imp.css""; p { background: url(st.png) }</style>
</head><body background=""bg.gif"">
<div id=""nav""><a href=""n1.html"">n</a><img src=""n.png""><div><a href=""n2.html""><img src=""n2.png""></a></div></div>
<img src=""http://cdn.example.com/i.png"" style=""background-image:url('in.png')"">
<frameset><frame src=""f.html""></frameset><iframe src=""if.html""></iframe><object data=""o.swf""></object>
<map><area href=""ar.html""></map><a href=""http://other.example.com/x.html?a=1&amp;b=2"">x</a>
<a href=""#top"">t</a><img src=""data:image/png;base64,AAA"">
</body></html>";

        private const string Embedded = "s.css a.js js.png imp.css st.png bg.gif n.png n2.png http://cdn.example.com/i.png in.png f.html if.html o.swf";
        /// <summary>
        /// The external list takes in the RSS alternate link, the "page.html" string inside inline
        /// script, the image-map area and the anchors.
        /// </summary>
        private const string External = "feed.xml page.html n1.html n2.html ar.html http://other.example.com/x.html?a=1&b=2";

        internal static string Urls(IEnumerable<ContentLink> links)
        {
            // The single-space separator lets a whole list be compared with one string, and an
            // empty sequence gives "", which is what the filter rows expect when nothing is kept.
            return string.Join(" ", links.Select(link => link.Url));
        }

        private static HtmlContentParser Parse(string html = Page)
        {
            var parser = new HtmlContentParser();
            // The base address is fixed, and Parse must return true for every page these tests
            // use.
            Assert.True(parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(html)), Encoding.UTF8, "http://example.com/dir/page.html"));
            return parser;
        }

        [Fact]
        public void Page_gives_embedded_and_external_links_with_flags_from_file_and_stream()
        {
            // The file is deleted right after Parse, so every getter below must work only from
            // what Parse already collected.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Page);
            var parser = new HtmlContentParser();
            Assert.True(parser.Parse(file, Encoding.UTF8, "http://example.com/dir/page.html"));
            File.Delete(file);

            Assert.Equal(Embedded, Urls(parser.GetEmbeddedLinks()));
            Assert.Equal(External, Urls(parser.GetExternalLinks()));
            // Frame and iframe sources are reported as embedded links with IsFrameLink set.
            Assert.Equal("f.html if.html", Urls(parser.GetEmbeddedLinks().Where(link => link.IsFrameLink)));
            // Only the two links with a scheme and host have IsAppRelativeLink false; all relative
            // references, from either list, count as app-relative.
            Assert.Equal("http://cdn.example.com/i.png http://other.example.com/x.html?a=1&b=2",
                Urls(parser.GetEmbeddedLinks().Concat(parser.GetExternalLinks()).Where(link => !link.IsAppRelativeLink)));
            // The first embedded link is the stylesheet, and its MimeType is taken from the type
            // attribute.
            Assert.Equal("text/css", parser.GetEmbeddedLinks().First().MimeType);
            Assert.Equal("/fav.ico", parser.GetFavIconUrl());
            // The charset comes from the page's meta tag, not from the UTF8 encoding passed to
            // Parse.
            Assert.Equal("iso-8859-1", parser.Encoding.WebName);

            var fromStream = Parse();
            Assert.Equal(Embedded, Urls(fromStream.GetEmbeddedLinks()));
            Assert.Equal(External, Urls(fromStream.GetExternalLinks()));
        }

        [Theory]
        [InlineData("IgnoreFrameLinks", "f.html if.html")]
        [InlineData("IgnoreJavascriptLinks", "a.js")]
        [InlineData("ParseEmbeddedCss", "imp.css st.png in.png")]
        [InlineData("ParseEmbeddedJavascript", "js.png page.html")]
        public void Html_options_leave_out_their_links(string option, string missing)
        {
            var parser = new HtmlContentParser();
            var property = typeof(HtmlContentParser).GetProperty(option);
            // The current value is inverted instead of set to true, so the test holds whatever the
            // default of each option is.
            property.SetValue(parser, !(bool)property.GetValue(parser));
            parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(Page)), Encoding.UTF8, "http://example.com/");

            // Except keeps the order of the first sequence. For example, the "ParseEmbeddedCss"
            // row removes imp.css, st.png and in.png and leaves every other URL in its place.
            var expected = (Embedded + " " + External).Split(' ').Except(missing.Split(' '));
            Assert.Equal(string.Join(" ", expected), Urls(parser.GetEmbeddedLinks().Concat(parser.GetExternalLinks())));
        }

        [Theory]
        [InlineData("All", false, "//div[@id='nav']/a", "", "n1.html")]
        [InlineData("All", true, "//div[@id='nav']", "n.png n2.png", "n1.html n2.html")]
        [InlineData("Embedded", false, "//img", "n.png n2.png http://cdn.example.com/i.png in.png", External)]
        [InlineData("Embedded", true, "//div[@id='nav']/div", "n2.png", External)]
        [InlineData("External", false, "//a", Embedded, "n1.html n2.html http://other.example.com/x.html?a=1&b=2")]
        [InlineData("External", true, "//div[@id='nav']/div", Embedded, "n2.html")]
        public void Parse_filters_keep_only_links_inside_the_selected_nodes(string target, bool generic, string xpath, string embedded, string external)
        {
            var parser = new HtmlContentParser();
            // This builds names such as AddEmbeddedParseFilter. In the "All" rows, a non-generic
            // filter on the nav anchors keeps only n1.html, the direct child. A generic filter on
            // the nav div also keeps the nested n2 links. A filter for one target leaves the other
            // list whole.
            typeof(HtmlContentParser).GetMethod("Add" + target + "ParseFilter").Invoke(parser, new object[] { xpath, generic });
            parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(Page)), Encoding.UTF8, "http://example.com/");

            Assert.Equal(embedded, Urls(parser.GetEmbeddedLinks()));
            Assert.Equal(external, Urls(parser.GetExternalLinks()));
        }

        [Theory]
        [InlineData("<meta charset=\"UTF-16\"><link rel=icon href=i.png>", "utf-16", "i.png")]
        [InlineData("<meta http-equiv=\"content-type\" content=\"text/html; charset=us-ascii\">", "us-ascii", null)]
        [InlineData("<meta charset=\"no-such-charset\">", null, null)]
        [InlineData("<title>t</title><link rel=\"apple-touch-icon-precomposed\" href=a.png>", null, null)]
        public void Declared_encoding_and_favicon_are_read_from_the_head(string head, string encoding, string favIcon)
        {
            // The rows show that both meta forms set Encoding, and an unknown charset name leaves
            // it null. A rel=icon link with an unquoted href counts as the favicon, while
            // apple-touch-icon-precomposed does not.
            var parser = Parse("<html><head>" + head + "</head><body></body></html>");
            Assert.Equal(encoding, parser.Encoding?.WebName);
            Assert.Equal(favIcon, parser.GetFavIconUrl());
        }
    }
}
