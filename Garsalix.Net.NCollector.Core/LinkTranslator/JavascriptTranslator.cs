/*
 * Rewrites the references in a downloaded script to point at local copies. The script is parsed
 * relative to its source URI, or to the request URI when none is set, and each reference is fed to
 * the LinkCollection. The local file is overwritten only if some reference was replaced.
 */
using System.Text;
using Garsalix.Net.NCollector.Core.Spider;
using Garsalix.Parser.Web.Javascript;
using NCollectorStudio.Repository.Core;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public class JavascriptTranslator : ITranslator
    {
        private static ILog Log = Garsalix.Utils.Log.For(typeof(JavascriptTranslator));

        /// <summary>
        /// True, so the worker pairs this script with the page it was referenced from. The same
        /// true is passed as the last argument to TranslateLinks.
        /// </summary>
        public bool LinksRelativeToSource
        {
            get { return true; }
        }

        public void TranslateToLocal(TranslationTask task,  LinkCollection linkCollection)
        {
            Log.InfoMessage("Translating javascript {0}", task.DocumentLink.LocalFullPath);
            Encoding encoding = string.IsNullOrEmpty(task.DocumentLink.EncodingName) ?
               Encoding.UTF8 :
                Encoding.GetEncoding(task.DocumentLink.EncodingName);
            bool needsSaving = false;
            var jsDocument = new JavaScriptSection(task.DocumentLink.LocalFullPath, task.DocumentLink.SourceUri ?? task.DocumentLink.RequestUri, encoding);
            if (!jsDocument.SuccessfullyParsed)
            {
                Log.ErrorMessage("JavaScript document was not successfully parsed, so will not perform offline translation.");
                return;
            }
            foreach (var link in jsDocument.GetReferences())
            {
                var localLink = link;
                if (linkCollection.TranslateLinks(task, link, translatedLink => jsDocument.ReplaceLink(translatedLink, localLink), true))
                {
                    needsSaving = true;
                }

            } 
            if (needsSaving)
            {
                // No IOException is caught here, so a failed write reaches the worker's
                // per-document handler.
                jsDocument.SaveDocument(task.DocumentLink.LocalFullPath);
            }
        }

    }
}
