using System;
using System.Linq;

namespace Garsalix.Utils
{
    public static class UrlUtil
    {
        public static bool ValidateValidAbsoluteUri(Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp);
        }

        /// <summary>
        /// Resolves a link against the address of the document it was found in; null when it can't.
        /// </summary>
        public static Uri ResolveAbsoluteUri(string link, Uri baseUri)
        {
            if (string.IsNullOrWhiteSpace(link))
            {
                return null;
            }
            Uri result;
            if (baseUri != null && Uri.TryCreate(baseUri, link.Trim(), out result))
            {
                return result;
            }
            return Uri.TryCreate(link.Trim(), UriKind.Absolute, out result) ? result : null;
        }

        /// <summary>
        /// Host plus folder of an address, the last segment dropped when it names a file.
        /// </summary>
        public static string GetRestrictionFormatFromUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host))
            {
                return null;
            }
            string[] segments = uri.Segments;
            if (segments.Length > 0 && segments[segments.Length - 1].IndexOf('.') > 0)
            {
                segments = segments.Take(segments.Length - 1).ToArray();
            }
            return uri.Host + string.Join("", segments);
        }
    }
}
