/*
 * Builds relative local links and detects mailto links for LinkCollection.
 */
using Garsalix.Utils;

namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public static class TranslationUtils
    {
        private const string MAILTO_LINKTYPE = "mailto:";

        /// <summary>
        /// Backslashes become forward slashes so the path works as a URL, e.g. "..\img\a.png"
        /// becomes "../img/a.png". A non-null fragment such as "#top" is appended as given.
        /// </summary>
        public static string TranslateAddress(string fromLocalDownloadPath, string toLocalDownloadPath, string fragment)
        {
            string link = LocalPath.GetRelativePath(fromLocalDownloadPath, toLocalDownloadPath);

            // fix so that links relative to source are transformed to work locally
            link = link.Replace('\\', '/');
            if (fragment != null)
            {
                return link + fragment;
            }
            return link;
        }

        public static bool IsMailToLink(string link)
        {
            // Unlike the translator's own check, this match is case-sensitive.
            return link.Contains(MAILTO_LINKTYPE);
        }
    }
}
