/*
 * Maps a link's scheme to a new downloader and a MIME type to a new content parser or link
 * translator. It also answers ahead of time whether a parser, translator or image-size sniffer
 * exists for a type, so rules can decide before creating one. Every Create call returns a fresh
 * object and nothing is cached, which is why the Release methods have no work. The four parseable
 * families (HTML, CSS, JavaScript, RSS) are tested through MimeHelper in the same order in
 * CreateParser, PeekParserAvailable and CreateTranslator. The Flash type adds a translator without
 * a parser, so IsTranslatorAvailable must stay in step with CreateTranslator.
 */
using System;
using System.Linq;
using Garsalix.Net.Download;
using Garsalix.Net.Download.Ftp;
using Garsalix.Net.Download.Http;
using Garsalix.Net.Download.InBrowser;
using Garsalix.Net.NCollector.Core.LinkTranslator;
using Garsalix.Parser;

namespace Garsalix.Net.NCollector.Core
{
    /// <summary>
    /// Creates the downloaders for a scheme, and the parsers and translators for a MIME type.
    /// </summary>
    public sealed class PluginFactory
    {
        private const string SWF_MIMETYPE = "application/x-shockwave-flash";
        /// <summary>
        /// The image types whose width and height ImageDimensionsRule can read from the first bytes
        /// of the file.
        /// </summary>
        private static readonly string[] _sniffableMimeTypes = { "image/png", "image/gif", "image/jpeg", "image/pjpeg", "image/bmp" };

        public static PluginFactory Instance { get; } = new PluginFactory();

        public IDownloader CreateDownloader(string scheme)
        {
            switch (scheme)
            {
                case "http://":
                case "https://":
                    return new HttpDownloader();
                case "ftp://":
                    return new FtpDownloader();
                default:
                    return null;
            }
        }

        public InBrowserDownloader CreateInBrowserDownloader()
        {
            return new InBrowserDownloader();
        }

        /// <summary>
        /// The checks run in order and the first family that matches wins; a type that none of them
        /// accept gives null, which PeekParserAvailable reports in advance as false.
        /// </summary>
        public IContentParser CreateParser(string mimeType)
        {
            MimeHelper mimeHelper = MimeHelper.GetInstance();
            if (mimeHelper.IsHtmlMimetype(mimeType))
            {
                return new HtmlContentParser();
            }
            if (mimeHelper.IsCssMimetype(mimeType))
            {
                return new CssContentParser();
            }
            if (mimeHelper.IsJavascriptMimetype(mimeType))
            {
                return new JavascriptContentParser();
            }
            if (mimeHelper.IsRssMimetype(mimeType))
            {
                return new RssContentParser();
            }
            return null;
        }

        public bool PeekParserAvailable(string mimeType)
        {
            MimeHelper mimeHelper = MimeHelper.GetInstance();
            return mimeHelper.IsHtmlMimetype(mimeType) || mimeHelper.IsCssMimetype(mimeType) || mimeHelper.IsJavascriptMimetype(mimeType) || mimeHelper.IsRssMimetype(mimeType);
        }

        public bool PeekSnifferAvailable(string mimeType)
        {
            // Null is refused before the type part is taken; the trimmed part must equal one of
            // the sniffable types, with case ignored.
            return mimeType != null && _sniffableMimeTypes.Contains(MimeHelper.GetMimeTypePartFromMimeType(mimeType).Trim(), StringComparer.OrdinalIgnoreCase);
        }

        public ITranslator CreateTranslator(string mimeType)
        {
            MimeHelper mimeHelper = MimeHelper.GetInstance();
            if (mimeHelper.IsHtmlMimetype(mimeType))
            {
                return new HtmlAgilityTranslator();
            }
            if (mimeHelper.IsCssMimetype(mimeType))
            {
                return new CssTranslator();
            }
            if (mimeHelper.IsJavascriptMimetype(mimeType))
            {
                return new JavascriptTranslator();
            }
            if (mimeHelper.IsRssMimetype(mimeType))
            {
                return new RssTranslator();
            }
            // StartsWith lets parameters follow the Flash type, as in
            // "application/x-shockwave-flash; charset=binary".
            if (mimeType != null && mimeType.StartsWith(SWF_MIMETYPE, StringComparison.OrdinalIgnoreCase))
            {
                return new SwfTranslator();
            }
            return null;
        }

        public bool IsTranslatorAvailable(string mimeType)
        {
            // Mirrors the branches of CreateTranslator: the four parser families plus Flash. A
            // type added there must be added here too.
            return PeekParserAvailable(mimeType) || (mimeType != null && mimeType.StartsWith(SWF_MIMETYPE, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Nothing is pooled, so a released downloader is left to the caller's Dispose.
        /// </summary>
        public void ReleaseDownloader(IDownloader downloader)
        {
        }

        /// <summary>
        /// Empty like ReleaseDownloader, since CreateParser never reuses an instance.
        /// </summary>
        public void ReleaseParser(IContentParser parser)
        {
        }
    }
}
