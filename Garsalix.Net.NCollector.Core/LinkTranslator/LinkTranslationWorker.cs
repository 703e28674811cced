/*
 * Runs the offline link-translation phase over a crawl session. It first indexes each downloaded
 * link by response and request URL in one shared LinkCollection. It then queues one translation
 * action per distinct local file whose type is enabled and has a translator plugin, and finally
 * runs the queue in order. TotalItems is fixed once the queue is built, and CurrentItem advances
 * as each action starts, with change notifications for both. The option flags must be set before
 * TranslateLinks, since they are read while filtering links and copied into HTML translators while
 * building the queue.
 */
using System.Collections.Generic;
using Garsalix.Net.NCollector.Core.Spider;
using System.Linq;
using Garsalix.Utils.Interfaces;
using ILog = Garsalix.Utils.Interfaces.ILog;
using System;
using Caliburn.Micro;
using System.Linq.Expressions;
using System.Threading;
using System.IO;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public class LinkTranslationWorker : PropertyChangedBase, IProgressingComponent
    {
        #region Progress Methods

        private int _currentItem;
        private string _phaseDescription;
        private int _totalItems;

        public int TotalItems
        {
            get { return _totalItems; }
            private set
            {
                _totalItems = value;
                NotifyOfPropertyChange(() => TotalItems);
                NotifyOfPropertyChange(() => Percent);
                NotifyOfPropertyChange(() => PercentDouble);
            }
        }


        public int CurrentItem
        {
            get { return _currentItem; }
        }

        /// <summary>
        /// Integer percent: with 3 of 8 items done, 300/8 gives 37. A zero total yields 0 rather
        /// than dividing by zero.
        /// </summary>
        public byte Percent
        {
            get { return _totalItems == 0 ? (byte) 0 : (byte) ((_currentItem*100)/_totalItems); }
        }

        /// <summary>
        /// A fraction rather than a percent: 3 of 8 gives 0.375.
        /// </summary>
        public double PercentDouble
        {
            get { return _totalItems == 0 ? 0 : (double)_currentItem / _totalItems; }
        }
 
        #endregion

        public void IncrementCurrentItem()
        {
            // Atomic increment, followed by notifications for every value derived from the
            // counter.
            Interlocked.Increment(ref _currentItem);
            NotifyOfPropertyChange(() => CurrentItem);
            NotifyOfPropertyChange(() => Percent);
            NotifyOfPropertyChange(() => PercentDouble);
        }

        public string PhaseDescription
        {
            get { return _phaseDescription; }
            set
            {
                _phaseDescription = value;
                NotifyOfPropertyChange(() => PhaseDescription);
            }
        }

        public bool TranslateCss
        {
            get;
            set;
        }

        public bool TranslateJavascript
        {
            get;
            set;
        }

        public bool RemoveFrames
        {
            get;
            set;
        }

        public bool RemoveJavascript
        {
            get;
            set;
        }

        public bool TranslateHtml
        {
            get;
            set;
        }

        public bool TranslateRss
        {
            get;
            set;
        }



        /// <summary>
        /// Lookup shared by every translation in this worker. TranslateLinks fills it before any
        /// document is translated, so each document can resolve references to any other downloaded
        /// file.
        /// </summary>
        private readonly LinkCollection _linkCollection = new LinkCollection();
        private static ILog Log = Garsalix.Utils.Log.For(typeof(LinkTranslationWorker));

        public void TranslateLinks(IList<SessionLink> links)
        {
            PhaseDescription = "Translating links";

            // Only links saved locally with a response URI are indexed. Each is indexed under both
            // its final absolute URL and its request URL, so either form of a reference can be
            // matched.
            foreach (SessionLink link in links.Where(link => !String.IsNullOrEmpty(link.LocalFullPath) && link.ResponseUri != null))
            {
                _linkCollection.Add(link.ResponseUri.AbsoluteUri, link);
                _linkCollection.Add(link.RequestUri, link);
            }

            var actions = new List<Action>();

            PopulateTranslateActions(links, actions);
            // Set before running so the progress values have their final denominator from the
            // first item.
            TotalItems = actions.Count;
            foreach (var action in actions)
            {
                // A document that can't be translated is logged and left as it is; the rest are
                // still translated.
                try
                {
                    action.Invoke();
                }
                catch (Exception x)
                {
                    Log.ErrorMessage("An error occurred while translating a document, so it is left untranslated.", x);
                }
            }
        }

        private void PopulateTranslateActions(IEnumerable<SessionLink> links, List<Action> actions)
        {
            // Local paths already queued, compared case-insensitively, so several links saved to
            // the same file yield a single translation.
            var addedPaths = new List<string>();
            foreach (SessionLink link in links)
            {
                if (LinkIsTranslatable(link))
                {
                    if (!addedPaths.Contains(link.LocalFullPath, StringComparer.OrdinalIgnoreCase))
                    {
                        // The translator is chosen by MIME type. A null result is logged and the
                        // path is not recorded as added, so a later link with the same path may
                        // still be queued.
                        ITranslator translator = PluginFactory.Instance.CreateTranslator(link.MimeType);
                        if (translator == null)
                        {
                            Log.WarningMessage(String.Format("No translator plugin configured for mimetype {0}.", link.MimeType));
                        }
                        else
                        {
                            var htmlTranslator = translator as IHtmlContentTranslator;
                            // HTML options are copied only when HTML translation is on; otherwise
                            // no HTML document is queued.
                            if (htmlTranslator != null && TranslateHtml)
                            {
                                htmlTranslator.TranslateCss = TranslateCss;
                                htmlTranslator.TranslateJavascript = TranslateJavascript;
                                htmlTranslator.RemoveFrames = RemoveFrames;
                                htmlTranslator.RemoveJavascript = RemoveJavascript;
                            }

                            Log.InfoMessage(String.Format("Adding link with local path \"{0}\" to the list of documents to be translated", link.LocalFullPath));
                            // Copied so the deferred action captures this link rather than the
                            // loop variable.
                            var translatingLink = link;
                            actions.Add(() => Translate(translator, translatingLink));

                            addedPaths.Add(link.LocalFullPath);
                        }
                    }
                }
            }
        }

        private bool LinkIsTranslatable(SessionLink link)
        {
            // Rejected outright unless the download succeeded, has a MIME type, is fresh and its
            // local file still exists on disk.
            if (link == null || link.Status != SessionLinkStatus.Success || link.MimeType == null || !link.Fresh || String.IsNullOrEmpty(link.LocalFullPath) || !File.Exists(link.LocalFullPath))
            {
                return false;
            }
            bool isTranslatable = PluginFactory.Instance.IsTranslatorAvailable(link.MimeType);
            // Each disabled type vetoes a plugin match: a CSS link with TranslateCss off is
            // skipped even when a CSS translator exists.
            if (!TranslateCss && MimeHelper.GetInstance().IsCssMimetype(link.MimeType))
            {
                isTranslatable = false;
            }

            if (!TranslateJavascript && MimeHelper.GetInstance().IsJavascriptMimetype(link.MimeType))
            {
                isTranslatable = false;
            }

            if (!TranslateRss && MimeHelper.GetInstance().IsRssMimetype(link.MimeType))
            {
                isTranslatable = false;
            }

            if (!TranslateHtml && MimeHelper.GetInstance().IsHtmlMimetype(link.MimeType))
            {
                isTranslatable = false;
            }

            return isTranslatable;
        }

        private void Translate(ITranslator translator, SessionLink link)
        {
            // Incremented before logging, so the message is 1-based and reads item 1 of 8 for the
            // first action.
            IncrementCurrentItem();
            Log.InfoMessage(String.Format("Translating item \"{0}\" of \"{1}\"", _currentItem, _totalItems));
            if (translator.LinksRelativeToSource)
            {
                // Translators that resolve links relative to their source get a task pairing this
                // document with the link its SourceUri matches. If no indexed link matches, the
                // document stands in as its own source.
                SessionLink matchingLink = _linkCollection.GetMatchedLink(link.SourceUri);
                if (matchingLink != null)
                {
                    var translationTask = new TranslationTask(link, matchingLink);
                    translator.TranslateToLocal(translationTask,  _linkCollection);
                }
                else
                {
                    var translationTask = new TranslationTask(link, link);
                    translator.TranslateToLocal(translationTask,  _linkCollection);
                }
            }
            else
            {
                // Other translators get a task built from the document alone.
                var translationTask = new TranslationTask(link);
                translator.TranslateToLocal(translationTask, _linkCollection);
            }
        }


    }
}
