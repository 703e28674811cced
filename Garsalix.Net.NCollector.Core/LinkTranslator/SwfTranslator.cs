/*
 * Rewrites the URLs embedded in a downloaded SWF file so they point at local copies, following the
 * same load, translate and save path as the CSS translator. An optional hook or the local file
 * supplies the parsed document. Each URL is offered to the LinkCollection with a callback that
 * replaces it in place, and the document is saved only when some URL changed.
 */
using System;
using System.IO;
using System.Text;
using Garsalix.Net.NCollector.Core.Spider;
using Garsalix.Parser.Web.Swf;
using NCollectorStudio.Repository.Core;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public class SwfTranslator : ITranslator
    {
        private static ILog Log = Garsalix.Utils.Log.For(typeof(SwfTranslator));

        /// <summary>
        /// Optional hooks that replace loading from and saving to disk. With a loader set, the
        /// encoding computed in TranslateToLocal is unused.
        /// </summary>
        public Func<TranslationTask, SwfDocument> GetContentDocumentFunc;
        public Action<TranslationTask, SwfDocument> SaveDocumentFunc;

        #region ITranslator Members

        /// <summary>
        /// True, so the worker pairs the file with the page it was referenced from, and true is
        /// passed as the last argument to TranslateLinks.
        /// </summary>
        public bool LinksRelativeToSource
        {
            get { return true; }
        }

        public void TranslateToLocal(TranslationTask task, LinkCollection linkCollection)
        {
            Log.InfoMessage("Translating swf {0}", task.DocumentLink.LocalFullPath);
            Encoding encoding = String.IsNullOrEmpty(task.DocumentLink.EncodingName) ? Encoding.UTF8 : Encoding.GetEncoding(task.DocumentLink.EncodingName);
            SwfDocument swfDocument;

            if (GetContentDocumentFunc != null)
            {
                swfDocument = GetContentDocumentFunc.Invoke(task);
            }
            else
            {
                swfDocument = new SwfDocument(task.DocumentLink.LocalFullPath, encoding);
            }

            if(!swfDocument.SuccessfullyParsed)
            {
                Log.ErrorMessage("Swf document was not successfully parsed, so will not perform offline translation.");
                return;
            }

            bool needsSaving = false;
            foreach (var url in swfDocument.Urls)
            {
                var localUrl = url;
                if (linkCollection.TranslateLinks(task, url, translatedLink => swfDocument.ReplaceLink(translatedLink, localUrl), true))
                {
                    needsSaving = true;
                }
            }

            if (needsSaving)
            {
                SaveDocument(task, swfDocument);
            }
        }

        /// <summary>
        /// The hook replaces the write entirely. Otherwise an IOException is logged and swallowed
        /// so a locked file doesn't halt the run.
        /// </summary>
        private void SaveDocument(TranslationTask task, SwfDocument swfDocument)
        {
            if (SaveDocumentFunc != null)
            {
                SaveDocumentFunc(task, swfDocument);
                return;
            }

            Log.InfoMessage(String.Format("Saving translated swf document to \"{0}\"", task.DocumentLink.LocalFullPath));
            try
            {
                swfDocument.SaveDocument(task.DocumentLink.LocalFullPath);
            }
            catch (IOException e)
            {
                Log.ErrorMessage(String.Format("An error occurred while saving translated document to \"{0}\". File might be in use by another process.", task.DocumentLink.LocalFullPath), e);
            }
        } 

        #endregion
    }
}
