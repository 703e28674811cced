using System;
using System.Text.RegularExpressions;

namespace Garsalix.Parser.Web
{
    public static class ParserUtils
    {
        private static readonly Regex _scheme = new Regex(@"^[a-z][a-z0-9+.\-]*:", RegexOptions.IgnoreCase);
        private static readonly Regex _absoluteAddress = new Regex(@"^(https?|ftp)://[^\s""'<>]+$", RegexOptions.IgnoreCase);
        private static readonly Regex _relativeAddress = new Regex(@"^[\w\-./~%]*\.(html?|xhtml|php\d?|aspx?|jsp|cgi|xml|rss|txt|pdf|zip|mp3|mp4|flv|js|css|png|gif|jpe?g|bmp|ico|svg|swf)(\?[^\s""'<>]*)?$", RegexOptions.IgnoreCase);
        private static readonly Regex _embeddedAddress = new Regex(@"\.(js|css|png|gif|jpe?g|bmp|ico|svg|swf)(\?|$)", RegexOptions.IgnoreCase);

        public static bool IsDataUri(string url)
        {
            return url != null && url.TrimStart().StartsWith("data:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A string in code that reads as an address: an absolute http or ftp address, or a path
        /// to a file of a web type.
        /// </summary>
        internal static bool IsAddress(string value)
        {
            return _absoluteAddress.IsMatch(value) || _relativeAddress.IsMatch(value);
        }

        /// <summary>
        /// An address of a script, stylesheet, image or movie, which a page shows rather than
        /// links to.
        /// </summary>
        internal static bool IsEmbeddedAddress(string url)
        {
            return _embeddedAddress.IsMatch(url);
        }

        internal static bool IsRelative(string url)
        {
            return !_scheme.IsMatch(url) && !url.StartsWith("//", StringComparison.Ordinal);
        }
    }
}
