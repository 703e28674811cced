using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Garsalix.Parser;
using Garsalix.Parser.Web.Css.Dom;
using Garsalix.Parser.Web.Javascript;
using Garsalix.Parser.Web.Rss;
using Garsalix.Parser.Web.Swf;
using Xunit;
using static Parser.Tests.HtmlParserTests;

namespace Parser.Tests
{
    public class DocumentTests
    {
        /// <summary>
        /// The commented-out url(c.png) and the data: font must not be reported, and the comment
        /// must survive a save unchanged.
        /// </summary>
        private const string Css = @"@import url(""a.css"") screen;
@import 'b.css';
/* url(c.png) { } */
body { color: red; background: url(bg.png) no-repeat }
@media print { .x { list-style: url('dot.gif'), url(""two.gif"") } }
@font-face { src: url(data:font/woff;base64,AA==) ; }";

        private const string Rss = @"<?xml version=""1.0"" encoding=""utf-8""?>
<rss version=""2.0""><channel><title>t</title><link>http://ex.com/</link><image><url>http://ex.com/logo.png</url></image>
<item><title>a</title><link>http://ex.com/a.html</link><enclosure url=""http://ex.com/a.mp3"" type=""audio/mpeg"" length=""1""/></item>
</channel></rss>";

        private static string Temp(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void Css_imports_and_urls_are_found_and_a_changed_address_is_written_back()
        {
            var parser = new CssContentParser();
            // A null encoding is accepted when parsing from a stream.
            Assert.True(parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(Css)), null, "http://ex.com/s.css"));
            // @import in both url() and quoted form counts as a link, as does every url() inside
            // declarations, including the two in one list-style value.
            Assert.Equal("a.css b.css bg.png dot.gif two.gif", Urls(parser.GetEmbeddedLinks()));

            string file = Temp(Css);
            var document = new CssDocument(file, Encoding.UTF8);
            Assert.True(document.SuccessfullyParsed);
            document.CssDefinition.Imports[0].Value = "local/a.css";
            CssAttribute list = document.CssDefinition.Sections[1].GetAllLinkAttributes().Single();
            list.Value = list.Value.Replace("two.gif", "local/two.gif");
            // Only the changed values are rewritten. Quotes, whitespace and the comment stay
            // exactly as they were, so the expected text is the input with two substitutions.
            document.SaveDocument(file);
            Assert.Equal(Css.Replace("\"a.css", "\"local/a.css").Replace("\"two.gif", "\"local/two.gif"), File.ReadAllText(file));

            var style = new CssSection("color: red; background-image:url(in.png)");
            CssAttribute background = style.GetAllLinkAttributes().Single();
            // StripCssUrl returns the bare addresses inside url(...). Setting Value replaces the
            // whole value text of the declaration.
            Assert.Equal(new[] { "in.png" }, CssUtil.StripCssUrl(background.Value));
            background.Value = "url(x.png)";
            var sb = new StringBuilder();
            style.Write(sb);
            Assert.Equal("color: red; background-image:url(x.png)", sb.ToString());
        }

        [Fact]
        public void Javascript_address_strings_are_found_and_each_occurrence_replaced()
        {
            // Only string literals that look like addresses are picked up. "not an address" and
            // "a.b" are skipped, and the repeated img/x.png is reported once.
            const string code = "var a = \"img/x.png\", b = 'http://ex.com/p.html?q=1', c = \"not an address\", d = 'img/x.png'; s = \"a.b\";";
            var parser = new JavascriptContentParser();
            Assert.True(parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(code)), Encoding.UTF8, "http://ex.com/"));
            Assert.Equal("img/x.png", Urls(parser.GetEmbeddedLinks()));
            // An absolute http address counts as external even on the page's own host.
            Assert.Equal("http://ex.com/p.html?q=1", Urls(parser.GetExternalLinks()));

            string file = Temp(code);
            var script = new JavaScriptSection(file, "http://ex.com/", Encoding.UTF8);
            Assert.Equal(new[] { "img/x.png", "http://ex.com/p.html?q=1" }, script.GetReferences());
            // ReplaceLink returns false when the old address does not occur. A successful call
            // changes every occurrence, here two.
            Assert.True(script.ReplaceLink("local/x.png", "img/x.png"));
            Assert.False(script.ReplaceLink("local/y.png", "img/y.png"));
            script.SaveDocument(file);
            Assert.Equal(code.Replace("img/x.png", "local/x.png"), File.ReadAllText(file));
        }

        [Fact]
        public void Rss_item_links_enclosures_and_images_are_found_and_replaced_in_valid_xml()
        {
            var parser = new RssContentParser();
            Assert.True(parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(Rss)), Encoding.UTF8, "http://ex.com/feed.xml"));
            // The channel image and the enclosure are embedded. The item link is external, and the
            // channel's own link is not reported.
            Assert.Equal("http://ex.com/logo.png http://ex.com/a.mp3", Urls(parser.GetEmbeddedLinks()));
            Assert.Equal("http://ex.com/a.html", Urls(parser.GetExternalLinks()));

            string file = Temp(Rss);
            var document = new RssDocument(file, Encoding.UTF8);
            Assert.Equal(new[] { "http://ex.com/logo.png", "http://ex.com/a.html", "http://ex.com/a.mp3" }, document.GetReferences());
            // The new values contain '&' and '<'. Saving must escape them so the file still loads
            // as XML, and reading it back gives the raw text.
            Assert.True(document.ReplaceLink("a&b.html", "http://ex.com/a.html"));
            Assert.True(document.ReplaceLink("a <1>.mp3", "http://ex.com/a.mp3"));
            document.SaveDocument(file);
            Assert.Equal("a <1>.mp3", XDocument.Load(file).Descendants("enclosure").Single().Attribute("url").Value);
            Assert.Equal(new[] { "http://ex.com/logo.png", "a&b.html", "a <1>.mp3" }, new RssDocument(file, Encoding.UTF8).GetReferences());
        }

        [Fact]
        public void Unreadable_documents_report_that_they_were_not_parsed()
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string notXml = Temp("<rss><channel>");
            Assert.False(new HtmlContentParser().Parse(missing, Encoding.UTF8, "http://ex.com/"));
            Assert.False(new CssDocument(missing, Encoding.UTF8).SuccessfullyParsed);
            Assert.False(new JavaScriptSection(missing, "http://ex.com/", Encoding.UTF8).SuccessfullyParsed);
            Assert.False(new RssDocument(notXml, Encoding.UTF8).SuccessfullyParsed);
            Assert.False(new RssContentParser().Parse(notXml, Encoding.UTF8, "http://ex.com/"));
            Assert.False(new SwfDocument(notXml, Encoding.UTF8).SuccessfullyParsed);
            // The first 40 bytes of a valid uncompressed movie: a truncated body must be rejected,
            // not half-read.
            File.WriteAllBytes(notXml, Movie("http://ex.com/a.html", false)[..40]);
            Assert.False(new SwfDocument(notXml, Encoding.UTF8).SuccessfullyParsed);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Swf_addresses_are_found_and_a_longer_one_is_written_with_new_lengths(bool compressed)
        {
            // newUrl has 38 characters against 20, so each of the three copies per action block
            // grows by 18 bytes. Record lengths, the Jump offset, both tag lengths and the
            // header's file length must all be rewritten.
            const string oldUrl = "http://ex.com/a.html", newUrl = "../local/pages/a-much-longer-name.html";
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Movie(oldUrl, compressed));
            var document = new SwfDocument(file, Encoding.UTF8);
            Assert.True(document.SuccessfullyParsed);
            Assert.Equal(new[] { oldUrl }, document.Urls);

            Assert.True(document.ReplaceLink(newUrl, oldUrl));
            document.SaveDocument(file);
            // Bodies are compared after decompressing, so the check does not depend on the exact
            // bytes the zlib compressor produced.
            Assert.Equal(Unpack(Movie(newUrl, compressed)), Unpack(File.ReadAllBytes(file)));
            Assert.Equal(new[] { newUrl }, new SwfDocument(file, Encoding.UTF8).Urls);
        }

        /// <summary>
        /// A movie whose main timeline and sprite run: ConstantPool [url, "x"], Push url and an
        /// integer, Jump over GetURL(url, "_self"), End.
        /// </summary>
        private static byte[] Movie(string url, bool compressed)
        {
            byte[] Text(string s) => Encoding.UTF8.GetBytes(s + "\0");
            // An action record is its code byte followed by a little-endian 16-bit length, then
            // the data.
            byte[] Record(byte code, params byte[][] parts)
            {
                byte[] data = parts.SelectMany(part => part).ToArray();
                return new[] { code, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();
            }
            // A tag header packs code << 6 with the length. From 63 bytes up, the length field
            // holds 63 and a 32-bit length follows. Both tags built here are long: with the short
            // URL the action block alone is 94 bytes.
            byte[] Tag(int code, params byte[][] parts)
            {
                byte[] data = parts.SelectMany(part => part).ToArray();
                byte[] header = data.Length < 63 ? BitConverter.GetBytes((short)(code << 6 | data.Length))
                    : BitConverter.GetBytes((short)(code << 6 | 63)).Concat(BitConverter.GetBytes(data.Length)).ToArray();
                return header.Concat(data).ToArray();
            }
            // With the 20-character URL this record is 30 bytes (3 of header plus 21 and 6 of
            // text), which is also the Jump offset below.
            byte[] getUrl = Record(0x83, Text(url), Text("_self"));
            byte[] actions = Tag(12, Record(0x88, new byte[] { 2, 0 }, Text(url), Text("x")),
                Record(0x96, new byte[] { 0 }, Text(url), new byte[] { 7, 1, 0, 0, 0 }),
                Record(0x99, BitConverter.GetBytes((short)getUrl.Length)), getUrl, new byte[] { 0 });
            byte[] body = new byte[] { 0, 0, 24, 1, 0 }.Concat(actions)
                .Concat(Tag(39, new byte[] { 1, 0, 1, 0 }, actions, Tag(0))).Concat(Tag(1)).Concat(Tag(0)).ToArray();
            var file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes(compressed ? "CWS" : "FWS"));
            file.WriteByte(10);
            // The stored length covers the 8 header bytes: 3 of signature, 1 of version and 4 of
            // length.
            file.Write(BitConverter.GetBytes(body.Length + 8));
            if (compressed)
            {
                // Only the body after the 8-byte header is compressed. leaveOpen keeps the
                // MemoryStream usable after the zlib stream is disposed and flushed.
                using (var zlib = new ZLibStream(file, CompressionLevel.Fastest, true))
                {
                    zlib.Write(body);
                }
            }
            else
            {
                file.Write(body);
            }
            return file.ToArray();
        }

        private static byte[] Unpack(byte[] movie)
        {
            // Only a "CWS" signature marks a compressed movie.
            if (movie[0] != 'C')
            {
                return movie;
            }
            var body = new MemoryStream();
            new ZLibStream(new MemoryStream(movie[8..]), CompressionMode.Decompress).CopyTo(body);
            return movie[..8].Concat(body.ToArray()).ToArray();
        }
    }
}
