/*
 * Base for the content parsers. It loads text from a file or stream, clears the link lists and
 * hands the text to the subclass's ParseText, which reports links through AddLink. Links are
 * sorted into embedded and external lists that belong to the most recent Parse call, so one
 * instance handles one document at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Garsalix.Parser.Web;

namespace Garsalix.Parser
{
    /// <summary>
    /// Reads the content as text for a parser and keeps the links it finds.
    /// </summary>
    public abstract class ContentParser : IContentParser
    {
        private readonly List<ContentLink> _embeddedLinks = new List<ContentLink>();
        private readonly List<ContentLink> _externalLinks = new List<ContentLink>();

        public abstract bool IsRequiredByParent { get; }

        public abstract bool IsDocumentType { get; }

        public abstract bool LinksRelativeToSource { get; }

        public bool Parse(string fileName, Encoding encoding, string uri)
        {
            string text;
            try
            {
                // A null encoding means UTF-8. Read and access errors return false; other
                // exceptions propagate.
                text = File.ReadAllText(fileName, encoding ?? Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
            return Parse(text, uri);
        }

        public bool Parse(Stream stream, Encoding encoding, string uri)
        {
            // A downloader leaves its memory stream at the end of what it wrote.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            // Byte-order marks override the given encoding, and the final true leaves the stream
            // open for the caller.
            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, true, 4096, true))
            {
                return Parse(reader.ReadToEnd(), uri);
            }
        }

        public IEnumerable<ContentLink> GetEmbeddedLinks()
        {
            // Returns the list itself, which the next Parse clears and refills; a caller that
            // keeps it must copy it.
            return _embeddedLinks;
        }

        public IEnumerable<ContentLink> GetExternalLinks()
        {
            return _externalLinks;
        }

        protected abstract bool ParseText(string text, string uri);

        /// <summary>
        /// Adds a link unless it is empty, an in-page anchor or a data URI.
        /// </summary>
        protected void AddLink(bool embedded, string url, string mimeType = null, bool isFrameLink = false)
        {
            url = url?.Trim();
            // Trimming comes first, so " #top" is also dropped as an anchor.
            if (string.IsNullOrEmpty(url) || url[0] == '#' || ParserUtils.IsDataUri(url))
            {
                return;
            }
            (embedded ? _embeddedLinks : _externalLinks).Add(new ContentLink { Url = url, MimeType = mimeType, IsFrameLink = isFrameLink, IsAppRelativeLink = ParserUtils.IsRelative(url) });
        }

        private bool Parse(string text, string uri)
        {
            // Clearing first keeps the links of an earlier document out of this result.
            _embeddedLinks.Clear();
            _externalLinks.Clear();
            return ParseText(text, uri);
        }
    }
}
