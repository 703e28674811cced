/*
 * Rewrites the references in a downloaded RSS feed to point at local copies. The feed is parsed
 * from its local file with its declared encoding, or UTF-8, and each reference is offered to the
 * LinkCollection. The file is overwritten only if some reference was replaced.
 */
using System.Text;
using Garsalix.Net.NCollector.Core.Spider;
using Garsalix.Parser.Web.Rss;
using NCollectorStudio.Repository.Core;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public class RssTranslator : ITranslator
    {
        private static ILog Log = Garsalix.Utils.Log.For(typeof(RssTranslator));

        /// <summary>
        /// False, so the worker builds the task from the feed alone, matching the false passed to
        /// TranslateLinks.
        /// </summary>
        public bool LinksRelativeToSource
        {
            get { return false; }
        }

        public void TranslateToLocal(TranslationTask task,  LinkCollection linkCollection)
        {
            Log.InfoMessage("Translating rss {0}", task.DocumentLink.LocalFullPath);
            Encoding encoding = string.IsNullOrEmpty(task.DocumentLink.EncodingName) ?
               Encoding.UTF8 :
                Encoding.GetEncoding(task.DocumentLink.EncodingName);
            bool needsSaving = false;
            var rssDocument = new RssDocument(task.DocumentLink.LocalFullPath, encoding);
            // A feed that fails to parse is logged and left as it is.
            if (!rssDocument.SuccessfullyParsed)
            {
                Log.ErrorMessage("Rss document was not successfully parsed, so will not perform offline translation.");
                return;
            }
            foreach (var link in rssDocument.GetReferences())
            {
                var localLink = link;
                if (linkCollection.TranslateLinks(task, link, translatedLink => rssDocument.ReplaceLink(translatedLink, localLink), false))
                {
                    needsSaving = true;
                }
            }

            if (needsSaving)
            {
                rssDocument.SaveDocument(task.DocumentLink.LocalFullPath);
            }
        }
    }
}
