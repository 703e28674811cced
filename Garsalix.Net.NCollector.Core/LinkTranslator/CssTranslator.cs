/*
 * Rewrites the URLs inside a downloaded stylesheet so they point at local copies. The stylesheet
 * comes from the optional loader hook or is parsed from its local file. Each @import value and
 * each url(...) found in link-bearing attributes goes to the shared LinkCollection, whose callback
 * writes the translated text back into the parsed document. The document is written back only when
 * at least one translation reports success, through the save hook or to its own local path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Garsalix.Net.NCollector.Core.Spider;
using Garsalix.Parser.Web.Css.Dom;
using NCollectorStudio.Repository.Core;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public class CssTranslator : ITranslator
    {
        private static readonly ILog Log = Garsalix.Utils.Log.For(typeof(CssTranslator));

        /// <summary>
        /// Optional hooks that replace reading the document from disk and writing it back. When the
        /// loader is set, the encoding worked out in TranslateToLocal goes unused.
        /// </summary>
        public Func<TranslationTask, CssDocument> GetContentDocumentFunc;
        public Action<TranslationTask, CssDocument> SaveDocumentFunc;
       
        #region ITranslator Members

        /// <summary>
        /// False, so the worker builds the task from this stylesheet alone rather than pairing it
        /// with the page that referenced it. The same false is passed as the last argument to
        /// TranslateLinks.
        /// </summary>
        public bool LinksRelativeToSource
        {
            get { return false; }
        }

        public void TranslateToLocal(TranslationTask task,  LinkCollection linkCollection)
        {
            Log.InfoMessage("Translating css {0}", task.DocumentLink.LocalFullPath);

            // An empty encoding name falls back to UTF-8. An unknown name makes GetEncoding throw,
            // which ends this document's translation.
            var encoding = String.IsNullOrEmpty(task.DocumentLink.EncodingName) ? Encoding.UTF8 : Encoding.GetEncoding(task.DocumentLink.EncodingName);
            var needsSaving = false;
            CssDocument cssDocument;

            if(GetContentDocumentFunc != null)
            {
                cssDocument = GetContentDocumentFunc(task);
            }
            else
            {
                cssDocument = new CssDocument(task.DocumentLink.LocalFullPath, encoding);
            }

            if(!cssDocument.SuccessfullyParsed)
            {
                Log.ErrorMessage("Css document was not successfully parsed, so will not perform offline translation.");
                return;
            }

            if (cssDocument.CssDefinition != null)
            {
                foreach (var eachImport in cssDocument.CssDefinition.Imports)
                {
                    var localCssImport = eachImport;
                    if (linkCollection.TranslateLinks(task, eachImport.Value, translatedUrl => localCssImport.Value = translatedUrl, false))
                    {
                        needsSaving = true;
                    }
                }

                foreach (var eachSection in cssDocument.CssDefinition.Sections)
                {
                    foreach (var eachAttribute in eachSection.GetAllLinkAttributes())
                    {
                        if (eachAttribute.Value != null)
                        {
                            // Only values containing the text "url" are scanned. StripCssUrl pulls
                            // the individual URLs out, and empty ones are skipped.
                            if (eachAttribute.Value.Contains("url"))
                            {
                                var cssUrls = CssUtil.StripCssUrl(eachAttribute.Value);
                                foreach (var eachCssUrl in cssUrls)
                                {
                                    CssAttribute localCssAttribute;
                                    string cssUrl;
                                    if (!String.IsNullOrEmpty(eachCssUrl))
                                    {
                                        localCssAttribute = eachAttribute;
                                        cssUrl = eachCssUrl;
                                        // The callback replaces every occurrence of the original
                                        // URL text within the attribute value, so url(a.png)
                                        // translated to site/a.png becomes url(site/a.png).
                                        if (linkCollection.TranslateLinks(task, eachCssUrl, translatedUrl => localCssAttribute.Value = localCssAttribute.Value.Replace(cssUrl, translatedUrl), false))
                                        {
                                            needsSaving = true;
                                        }

                                    }
                                }
                            }
                        }
                    }
                }

            }
            // needsSaving stays false when nothing was translated or CssDefinition is null, so an
            // unchanged file is not rewritten.
            if (needsSaving)
            {
                SaveDocument(task, cssDocument);
            }
        }

        /// <summary>
        /// A set save hook replaces the file write entirely. Otherwise an IOException is logged and
        /// swallowed so a locked file does not stop the run, while other exceptions still
        /// propagate.
        /// </summary>
        private void SaveDocument(TranslationTask task, CssDocument cssDocument)
        {
            if (SaveDocumentFunc != null)
            {
                SaveDocumentFunc(task, cssDocument);
                return;
            }

            Log.InfoMessage(String.Format("Saving translated css document to \"{0}\"", task.DocumentLink.LocalFullPath));
            try
            {
                cssDocument.SaveDocument(task.DocumentLink.LocalFullPath);
            }
            catch (IOException e)
            {
                Log.ErrorMessage(String.Format("An error occurred while saving translated document to \"{0}\". File might be in use by another process.", task.DocumentLink.LocalFullPath), e);
            }
        } 

        #endregion
    }
}
