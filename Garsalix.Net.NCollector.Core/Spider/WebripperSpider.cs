using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Garsalix.Net.Download;
using Garsalix.Net.Download.Http;
using Garsalix.Net.Download.InBrowser;
using Garsalix.Net.NCollector.ConfigurationRepository;
using Garsalix.Net.NCollector.Core.RulesEngine;
using HtmlAgilityPack;
using Nito.AsyncEx;
using NCollectorStudio.ProjectSchema.v01;
using NCollectorStudio.Repository;
using NCollectorStudio.Repository.Core;
using Garsalix.Parser;
using Caliburn.Micro;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using ILog = Garsalix.Utils.Interfaces.ILog;

namespace Garsalix.Net.NCollector.Core.Spider
{
    public abstract class WebripperSpider : PropertyChangedBase, ISpider
    {
        /// <summary>
        /// Limit pages if the choosed 'Spider lite' option
        /// </summary>
        public const int LITE_PAGELIMIT = 20;
        /// <summary>
        /// Limit level if the choosed 'Spider lite' option
        /// </summary>
        public const int LITE_LEVELLIMIT = 2;

        #region Fields

        private static readonly ILog Log = Garsalix.Utils.Log.For(typeof(WebripperSpider));
        private static readonly AsyncLock _downloaderMutex = new AsyncLock();

        private static readonly object _flatFolderLockObject = new object();
        private String _favouriteIcon;
        
        private static readonly object _uniqueLinkLockObject = new object();
        
        private SpiderStatistics _statistics = new SpiderStatistics();

        private Stopwatch _timer = new Stopwatch();

        private bool _pauseSignalled;

        private bool _isFinished;

        private IProgressingComponent _currentProgressingComponent;
        readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Engine _rulesEngine;
        private readonly int _downloadTimeOut;
        private readonly int _concurrentThreads;
        private readonly WebProxy _proxy;
        private readonly CredentialCache _credentialCache;

        /// <summary>
        /// The ActionBlock object only posts to actual download
        /// if number of concurrent downloads has not been reached
        /// </summary>
        private ActionBlock<WebripperLink> _actionBlock;

        private int _totalPagesScanned;
        private long _totalBytesDownloaded;
        private long _bytesDownloaded;
        private int _filesAlreadyInCache;
        private int _failedLinkDownloads;
        private readonly ProjectSchema _currentConfiguration;
        private readonly SpiderRunMode _runMode;
        private readonly BindableCollection<IDownloader> _downloaders;
        private CookieContainer _sessionCookies;
        private LinkManager _linkQueue;

        #endregion

        private const string MAILTO_LINKTYPE = "mailto:";
        private SessionLinkRepository _sessionLinkRepository;
        private ProjectStateRepository _projectStateRepository;
        #region Public Properties
        public SpiderStatistics Statistics { get { return _statistics; } }

        public SessionLinkRepository SessionLinkRepository { get { return _sessionLinkRepository; } }

        public ProjectStateRepository ProjectStateRepository { get { return _projectStateRepository ?? (_projectStateRepository = new ProjectStateRepository(CurrentConfiguration.TargetFolder)); } }

        public ProjectSchema CurrentConfiguration { get { return _currentConfiguration;} }
        
        public TimeSpan Elapsed
        {
            get { return _timer.Elapsed; }
        }

        public int TotalPagesScanned
        {
            get { return _totalPagesScanned; }
        }

        public long BytesDownloaded
        {
            get { return _bytesDownloaded; }
        }

        public long TotalBytesDownloaded
        {
            get { return _totalBytesDownloaded; }
        }

        public BindableCollection<IDownloader> Downloaders { get { return _downloaders; } }
        #endregion


        protected WebripperSpider(ProjectSchema project, SpiderRunMode runMode)
        {
            this._cancellationTokenSource = new CancellationTokenSource();
            this._downloadTimeOut = WebripperConfiguration.Instance.DownloadTimeOut;
            this._concurrentThreads = WebripperConfiguration.Instance.ConcurrentThreads;
            this._proxy = WebripperConfiguration.Instance.Proxy;
            this._credentialCache = new CredentialCache();

            if (null == project)
            {
                throw new ArgumentNullException("project");
            }
            this._currentConfiguration = project;
            this._runMode = runMode;

            foreach (UrlDefinition urlDefinition in this._currentConfiguration.Urls)
            {
                if (null != urlDefinition.HttpAuthentication)
                {
                    try
                    {
                        NetworkCredential credential;

                        if (urlDefinition.HttpAuthentication.UserName.Contains("\\"))
                        {
                            string domain = urlDefinition.HttpAuthentication.UserName.Substring(0, urlDefinition.HttpAuthentication.UserName.IndexOf("\\", StringComparison.Ordinal));
                            credential = new NetworkCredential(urlDefinition.HttpAuthentication.UserName.Substring(urlDefinition.HttpAuthentication.UserName.IndexOf("\\", StringComparison.Ordinal) + 1),
                                                       urlDefinition.HttpAuthentication.Password, domain);
                        }
                        else
                        {
                            credential = new NetworkCredential(urlDefinition.HttpAuthentication.UserName, urlDefinition.HttpAuthentication.Password);
                        }
                        // Credentials are registered for the exact start URL with the "Basic"
                        // scheme. One bad entry is logged and skipped, so the other sites still
                        // get theirs.
                        this._credentialCache.Add(new Uri(urlDefinition.Url), "Basic", credential);
                    }
                    catch (Exception e)
                    {
                        Log.ErrorMessage(string.Format("An error occurred while trying to add site credential for url \"{0}\"", urlDefinition.Url), e);
                    }
                }
            }

            this._rulesEngine = new Engine(this);

            // establish domain restriction rule
            if (this._currentConfiguration.IsDomainRestricted())
            {
                this._rulesEngine.AddRule(new DomainRestrictionsRule(this._currentConfiguration.DomainRestrictions));
            }

            // limit pages (files pr. job) if the choosed 'Spider lite'
            if (!this._currentConfiguration.IsSearch())
            {
                // Runs that are not searches are capped at the lite limits. A missing or zero
                // PageLimit counts as unlimited and is set to 20. A limit above 20 is lowered to
                // 20, so 50 becomes 20, while 10 stays 10. This writes back into the project
                // object itself.
                if (this._currentConfiguration.PageLimit.GetValueOrDefault(0) == 0
                    || this._currentConfiguration.PageLimit.GetValueOrDefault(0) > WebripperSpider.LITE_PAGELIMIT)
                {
                    this._currentConfiguration.PageLimit = WebripperSpider.LITE_PAGELIMIT;
                }
            }
            // The page rule is added only after the cap above, so a capped run always gets a
            // MaxPagesLimitRule, and a search run gets one only if it has its own limit.
            if (this._currentConfiguration.PageLimit.HasValue)
            {
                this.RulesEngine.AddRule(new MaxPagesLimitRule(this._currentConfiguration.PageLimit.Value));
            }

            // limit levels (recursion) if the choosed 'Spider lite'
            if (!this._currentConfiguration.IsSearch())
            {
                // Same cap for depth. A missing, zero or above-2 LevelLimit becomes 2, so a level
                // limit of 5 becomes 2 and 1 stays 1.
                if (this._currentConfiguration.LevelLimit.GetValueOrDefault(0) == 0
                    || this._currentConfiguration.LevelLimit.GetValueOrDefault(0) > WebripperSpider.LITE_LEVELLIMIT)
                {
                    this._currentConfiguration.LevelLimit = WebripperSpider.LITE_LEVELLIMIT;
                }
            }
            if (this._currentConfiguration.LevelLimit.HasValue)
            {
                this.RulesEngine.AddRule(new MaxLevelLimitRule(this._currentConfiguration.LevelLimit.Value));
            }

            // establish robot exclusion rule
            if (this._currentConfiguration.DownloaderOptions.UseRobotsTxt)
            {
                this.RulesEngine.AddRule(new RespectRobotFollowRule());
            }

            // establish keyword rule
            if (this._currentConfiguration.HasKeywords())
            {
                List<UrlKeywordRule> keywordRules = new List<UrlKeywordRule>();
                foreach (KeywordFilter keywordFilter in this._currentConfiguration.KeywordFilters)
                {
                    if (keywordFilter.FilterMode == UrlMode.All)
                    {
                        keywordRules.Add(new AllUrlKeywordRule(keywordFilter));
                    }
                    else if (keywordFilter.FilterMode == UrlMode.Downloaded)
                    {
                        keywordRules.Add(new DownloadedUrlKeywordRule(keywordFilter));
                    }
                    else if (keywordFilter.FilterMode == UrlMode.Spidered)
                    {
                        keywordRules.Add(new SpideredUrlKeywordRule(keywordFilter));
                    }
                }
                this.RulesEngine.AddRule(new KeywordsCombinedRule(keywordRules.ToArray()));
            }

            // Cookie containers should be shared in order to support http authentication
            this.InitCookieContainer();

            _downloaders = new BindableCollection<IDownloader>();
        }

        /// <summary>
        /// Initialize the cookiecontainer with cookies specified by the job configuration
        /// </summary>
        private void InitCookieContainer()
        {
            this._sessionCookies = new CookieContainer();
            foreach (UrlDefinition urlDefinition in this._currentConfiguration.Urls)
            {
                if (urlDefinition.CookieAuthentication != null)
                {
                    try
                    {
                        // CookieContainer.SetCookies expects several cookies separated by commas,
                        // while the configured string uses the browser-style ';'. The separators
                        // are swapped before parsing.
                        this._sessionCookies.SetCookies(new Uri(urlDefinition.Url),
                                                       urlDefinition.CookieAuthentication.CookieString.Replace(';', ','));
                    }
                    catch (Exception)
                    {
                        Log.ErrorMessage("Failed to parse cookies. This might prevent you from successfully authenticating against the site.");
                    }
                }
            }
        }

        #region Public Methods

        /// <summary>
        /// Starts new session by spawning spider
        /// </summary>
        public async Task Start()
        {
            // The timer starts before Run, so Elapsed includes setup time.
            this._timer.Start();
            await this.Run();
        }

        /// <summary>
        /// Pause session
        /// </summary>
        public void Pause()
        {
            // The timer stops, so Elapsed leaves out time spent paused.
            this._pauseSignalled = true;
            this._timer.Stop();
            using (_downloaderMutex.Lock())
            {
                foreach (IDownloader downloader in this._downloaders.Where(downloader => downloader.CanAbort))
                {
                    downloader.Pause();
                }
            }
        }

        /// <summary>
        /// Resume session if paused
        /// </summary>
        public void Resume()
        {
            this._pauseSignalled = false;
            this._timer.Start();
            using (_downloaderMutex.Lock())
            {
                foreach (IDownloader downloader in this._downloaders)
                {
                    downloader.Resume();
                }
            }
        }

        /// <summary>
        /// Abort session at the first opportunity
        /// </summary>
        public void Abort()
        {
            // The downloaders are aborted first, then the token is cancelled, which ends the Run
            // loop on its next poll.
            this._timer.Stop();
            using (_downloaderMutex.Lock())
            {
                foreach (IDownloader downloader in this._downloaders.Where(downloader => downloader.CanAbort))
                {
                    downloader.Abort();
                }
            }
            this._cancellationTokenSource.Cancel();
        }
        #endregion

        #region Core

        /// <summary>
        /// Entry point for new download sessions
        /// </summary>
        public async Task Run()
        {
            try
            {
                Garsalix.Utils.Log.StartSpiderLogging(FileUtils.ToSafePath(this.CurrentConfiguration.Name));

                Log.InfoMessage("Started ripping to the following location: {0}", this.CurrentConfiguration.TargetFolder);

                if (!Directory.Exists(this.CurrentConfiguration.TargetFolder))
                {
                    Log.InfoMessage("Target directory does not exist so creating: {0}", this.CurrentConfiguration.TargetFolder);
                    Directory.CreateDirectory(this.CurrentConfiguration.TargetFolder);
                }

                // Mode mapping: Restart recreates the repository, Continue resumes the previous
                // one, and Start keeps it as the previous run.
                ProjectRepositoryMode repositoryMode = ProjectRepositoryMode.Start;
                if (this._runMode == SpiderRunMode.Restart)
                {
                    repositoryMode = ProjectRepositoryMode.ReCreate;
                }
                else if (this._runMode == SpiderRunMode.Continue)
                {
                    repositoryMode = ProjectRepositoryMode.Continue;
                }
                this._sessionLinkRepository = new SessionLinkRepository(this.CurrentConfiguration.TargetFolder, repositoryMode);
                this._linkQueue = new LinkManager(this._sessionLinkRepository);

                // A missing state file gives a fresh state. It is marked Running before any
                // download starts.
                ProjectState projectState = await ProjectStateRepository.LoadAsync() ?? new ProjectState();
                projectState.Status = ProjectStatus.Running;
                await ProjectStateRepository.SaveAsync(projectState);
                
                // Create the ActionBlock object which is a central part in the Spider implementation because it controls how many concurrent downloads are allowed.
                _actionBlock = new ActionBlock<WebripperLink>(async link =>
                {
                    // CurrentItem counts links handed to a downloader. At the end it is compared
                    // with TotalItems.
                    this._linkQueue.IncrementCurrentItem();
                    await SpawnNewDownloader(link);
                }, new ExecutionDataflowBlockOptions
                {
                    MaxDegreeOfParallelism = this._concurrentThreads,
                    // After Abort, the links posted but not yet started are dropped.
                    CancellationToken = this._cancellationTokenSource.Token
                });

                // The start links must be queued before the loop, or the first pass would find
                // nothing and wait.
                this.InitFirstLevel();

                do
                {
                    // While paused or cancelled, nothing is posted and the loop keeps polling
                    // every 200 ms. Links already posted still run.
                    if ( !this._cancellationTokenSource.IsCancellationRequested && !this._pauseSignalled)
                    {
                        bool retry = true;
                        // Everything available is drained in one pass. ProcessNextLink returns
                        // false when the queue is empty, paused or cancelled.
                        while (retry)
                        {
                            retry = this.ProcessNextLink();
                        }
                    }

                    await Task.Delay(200);
                } while (!this._isFinished && !this._cancellationTokenSource.IsCancellationRequested && !this._actionBlock.Completion.IsFaulted);

                // We are finished, either we completed the download successfully or the download process was cancelled by calling Abort()
                this._actionBlock.Complete();
                // Handlers still running save their links, so the repository stays open until they
                // end. An exception that ended a handler, and so the block, is thrown here.
                try
                {
                    await this._actionBlock.Completion;
                }
                catch (OperationCanceledException) when (this._cancellationTokenSource.IsCancellationRequested)
                {
                }
                
                if (this._cancellationTokenSource.IsCancellationRequested)
                {
                    Log.InfoMessage("Spider was aborted - waiting for all downloaders to complete the abort");
                    this._linkQueue.PhaseDescription = "** Job aborted **";
                }
                else
                {
                    Log.InfoMessage("Spider finished. All downloaders completed, and no more links in queue.");

                    // The two counts should match once the queue is drained. This only logs when
                    // they differ.
                    if (this._linkQueue.CurrentItem != this._linkQueue.TotalItems)
                    {
                        Log.ErrorMessage("Internal error: Finished job but the number of processed links differ from total links in queue!");
                    }
                    this._linkQueue.PhaseDescription = "** Job completed **";
                }

                await PostProcessSession();
            }
            catch (Exception e)
            {
                Log.ErrorMessage("An unhandled exception occurred in the spider thread. Aborting...", e);
                throw;
            }
            finally
            {
                // Both fields are cleared even after an error. Event handlers and
                // OnDownloadFinished read a null repository as the end of the session.
                this._linkQueue = null;
                if (this._sessionLinkRepository != null)
                {
                    this._sessionLinkRepository.Dispose();
                    this._sessionLinkRepository = null;
                }
                Garsalix.Utils.Log.StopSpiderLogging();
            }
        }

        /// <remarks>NOT THREADSAFE</remarks>
        private void InitFirstLevel()
        {
            foreach (UrlDefinition urlDefinition in this._currentConfiguration.Urls)
            {
                // A single configured URL can expand to several start URLs.
                foreach (String url in RangeUtils.StringRange(urlDefinition.Url))
                {
                    Uri firstUri;
                    try
                    {
                        firstUri = new Uri(url);
                    }
                    catch (UriFormatException)
                    {
                        Log.ErrorMessage(string.Format("Failed to parse address {0}, assuming protocol is http://", url));
                        firstUri = new Uri("http://" + url);
                    }

                    if (UrlUtil.ValidateValidAbsoluteUri(firstUri))
                    {
                        // When resuming, the stored link is reused so its local path and time
                        // stamp carry over.
                        SessionLink sessionLink = this._sessionLinkRepository.LoadFromPreviousRun(firstUri.AbsoluteUri);
                        // If we are working with a fresh project, we won't have a session link for this first link.
                        if (sessionLink == null)
                        {
                            // Start links are level 1 and get high priority.
                            sessionLink = new SessionLink(firstUri.AbsoluteUri, 1);
                        }
                        sessionLink.Status = SessionLinkStatus.Queued;
                        sessionLink.Priority = SessionLinkPriority.High;
                        sessionLink.RelativeTargetDirectory = urlDefinition.RelativeTargetDirectory;

                        // FirstLink is the first valid start URL. The favicon lookup depends on
                        // it.
                        if (this._linkQueue.FirstLink == null)
                        {
                            this._linkQueue.FirstLink = sessionLink;
                        }
                        // Marking start links as handled keeps pages that link back to them from
                        // queueing them again.
                        this._sessionLinkRepository.SetHandled(sessionLink.RequestUri);
                        this._linkQueue.AddLink(sessionLink);
                    }
                }
            }
            // The UI shows the link queue's progress from here on.
            this.CurrentProgressingComponent = this._linkQueue;
        }

        /// <summary>
        /// Spawn a new downloader in order to process next link
        /// </summary>
        private async Task SpawnNewDownloader(WebripperLink link)
        {
            // If any of the sites includes a robot specification, we have to pause the download for the specified time before we continue.
            await ApplyCrawlDelayIfRequired(link.RequestUri);

            // resolve which downloader to create
            string scheme = link.RequestUri.GetLeftPart(UriPartial.Scheme);

            // Use inline browser to get javascript enabled content

            IDownloader downloader;
            if (link.UseInBrowserDownloader)
            {
                InBrowserDownloader inBrowserDownloader = PluginFactory.Instance.CreateInBrowserDownloader();
                // If the MIME type of the downloaded document has been preset in the html META tag, we need to write the HTML document to memory in order to extract the tag
                if (this is FileRipSpider)
                {
                    inBrowserDownloader.WriteToMemoryStream = true;
                }
                inBrowserDownloader.DestinationFileName = link.LocalDownloadPath;
                // A charset the in-browser downloader rejects is ignored, and the page is fetched
                // with its default.
                try
                {
                    inBrowserDownloader.SetCharset(link.CharSet);
                }
                catch (Exception)
                {
                }
                downloader = inBrowserDownloader;
            }
            else
            {
                downloader = PluginFactory.Instance.CreateDownloader(scheme);
            }

            // A scheme without a plugin is logged and skipped. The link is not saved and does not
            // reach OnDownloadFinished.
            if (downloader == null)
            {
                Log.InfoMessage(string.Format("No plugin found for downloading {0} using protocol {1}", link.RequestUri.AbsoluteUri, scheme));
                // It may have been the last link, so the end of session is checked here too.
                if (this._downloaders.Count == 0 && this._actionBlock.InputCount == 0 && !this._linkQueue.HasMoreLinks())
                {
                    this._isFinished = true;
                }
                return;
            }

            // WriteToMemoryStream only has meaning when used with HttpDownloader, otherwise it is ignored
            if (this._currentConfiguration.PreviewMode)
            {
                downloader.WriteToMemoryStream = true;
            }

            await InitializeDownloader(link, downloader);
        }

        /// <summary>
        /// Init, hook up events and add downloader to bindable collection before actually start download
        /// </summary>
        private async Task InitializeDownloader(WebripperLink link, IDownloader downloader)
        {
            downloader.Tag = link;
            downloader.Init(link.RequestUri, link.LocalDownloadPath);

            downloader.Referrer = link.SourcePageAddress;
            // All downloaders share one cookie container and one credential cache, so a login made
            // by one request applies to the rest.
            downloader.CookieContainer = this._sessionCookies;
            downloader.UserAgent = this._currentConfiguration.UserAgent;
            downloader.TimeOutValue = this._downloadTimeOut;
            downloader.Proxy = this._proxy;
            downloader.Credential = this._credentialCache;

            downloader.HeaderRead += OnHeaderRead;
            downloader.ChunkDownloaded += OnChunkDownloaded;

            // The collection is bound to the UI, and downloads add and remove items at the same
            // time, so changes go through the async lock.
            using (await _downloaderMutex.LockAsync())
            {
                this._downloaders.Add(downloader);
            }

            Log.InfoMessage(string.Format("Downloading ({1} of {2}) {0}", link.RequestUri.AbsoluteUri, this._linkQueue.CurrentItem, this._linkQueue.TotalItems));

            await downloader.Start();

            await OnDownloadFinished(downloader);
        }

        /// <summary>
        /// Handle download finished event and if download went well, spawn a new downloader for the next URL where content should be downloaded to file
        /// If URL represent HTML document content is analysed and all links in the document is added to the queue.
        /// If downloader instance represent a processing of downloaded content (used in ripping and parsing), the instance will be released
        /// </summary>
        private async Task OnDownloadFinished(IDownloader downloader)
        {
            // Unhook event
            downloader.ChunkDownloaded -= OnChunkDownloaded;

            // It is actually quite bad design, but the spider scom object is used in these events in order to stop spawning new downloaders
            if (this._sessionLinkRepository == null)
            {
                using (await _downloaderMutex.LockAsync())
                {
                    this._downloaders.Remove(downloader);
                }
                this._isFinished = true;
                downloader.Dispose();
                PluginFactory.Instance.ReleaseDownloader(downloader);
                return;
            }

            if (downloader.Status == DownloadStatus.Success)
            {
                WebripperLink link = (WebripperLink)downloader.Tag;

                if (string.IsNullOrEmpty(link.MimeType))
                {
                    link.MimeType = downloader.MimeType;
                }

                // Only a file that exists on disk counts as downloaded. Memory-only downloads are
                // not counted.
                if (File.Exists(link.LocalDownloadPath))
                {
                    this.Statistics.IncrementDownloadedFiles();
                }

                link.SessionLink.Fresh = true;
                // Process downloaded file
                await PostProcessDownload(downloader, link);
            }
            else
            {
                WebripperLink link = (WebripperLink)downloader.Tag;
                if (downloader.Status == DownloadStatus.Failed)
                {
                    Log.WarningMessage("Download of the file \"{0}\" finished with the status \"{1}\". The link was found in the source document \"{2}\".", downloader.SourceUri.AbsoluteUri, downloader.Status.ToString(), link.SourcePageAddress);
                    link.SessionLink.Status = SessionLinkStatus.Failed;
                    link.SessionLink.StatusText = downloader.StatusText;
                    Interlocked.Increment(ref this._failedLinkDownloads);
                    NotifyOfPropertyChange(() => this.FailedLinkDownloads);
                }
                // Links handed over to the in-browser downloader are not saved here, because their
                // queue state is already stored.
                if (!link.DoNotSaveAborted)
                {
                    SaveRepositorySessionLink(downloader, link);
                }
            }

            // The downloader counts as running until its page has been processed and its links
            // queued, so another download finishing meanwhile does not end the session. Pause and
            // Abort pass over it once its download has ended.
            using (await _downloaderMutex.LockAsync())
            {
                this._downloaders.Remove(downloader);
            }
            downloader.Dispose();

            PluginFactory.Instance.ReleaseDownloader(downloader);

            // Check whether there are any downloaders running, and no more URL in queue. If so the download session is finished.
            if (this._downloaders.Count == 0 && this._actionBlock.InputCount == 0 && !this._linkQueue.HasMoreLinks())
            {
                this._isFinished = true;
            }
        }

        /// <summary>
        /// If respect Robots exclusion Standard is turned on, the configured time for the specified Uri host should be taken into account.
        /// </summary>
        private async Task ApplyCrawlDelayIfRequired(Uri uri)
        {
            if (this._currentConfiguration.DownloaderOptions.UseRobotsTxt)
            {
                int crawlDelay = RobotsManager.Instance.GetCrawlDelay(uri);
                // 0 means no delay is configured for the host.
                if (crawlDelay != 0)
                {
                    Log.InfoMessage("Sleeping for {0} milliseconds as specified by robots.txt", crawlDelay.ToString(NumberFormatInfo.InvariantInfo));
                    await Task.Delay(crawlDelay);
                }
            }
        }

        private void OnHeaderRead(object sender, EventArgs args)
        {
            IDownloader downloader = (IDownloader)sender;
            // Unhook event
            downloader.HeaderRead -= OnHeaderRead;
            Log.InfoMessage("Header read for \"{0}\"", downloader.SourceUri.AbsoluteUri);

            // ignore header if linkcollector is disposed
            if (this._sessionLinkRepository == null) { return; }

            WebripperLink link = (WebripperLink)downloader.Tag;

            String mimeType = this.ResolveMimeType(downloader);
            if (String.IsNullOrEmpty(mimeType))
            {
                try
                {
                    Log.InfoMessage(String.Format("No mimetype received for url \"{0}\".", link.RequestUri));
                }
                catch (Exception)
                {
                }
            }

            // if buggy server response with content-type text/html on embedded resources, re-initialize mimetype
            if (link.IsEmbedded && MimeHelper.GetInstance().IsHtmlMimetype(mimeType) && !link.SessionLink.IsFrameLink)
            {
                link.IsEmbedded = false;
            }

            link.MimeType = mimeType;
            link.SessionLink.Length = downloader.TotalBytes;
            link.ServerFileName = downloader.ServerFileName;
            if (downloader.ServerUri != null)
            {
                link.ResponseUri = downloader.ServerUri;
            }

            // Subclasses decide whether content is kept in memory for analysis. Only links written
            // to disk get a resolved path. When there is no MIME type they fall back to one
            // guessed from the file extension.
            if (this.ShouldWriteToMemoryStream(link))
            {
                // Write the file to memory in order to analyse the content
                downloader.WriteToMemoryStream = true;
            }
            else
            {
                this.ResolveLinkDownloadPath(link);
                downloader.DestinationFileName = link.LocalDownloadPath;
                if (String.IsNullOrEmpty(mimeType))
                {
                    String extension = Path.GetExtension(downloader.DestinationFileName);
                    mimeType = MimeHelper.GetInstance().GetMimeTypeFromExtension(extension);

                    link.MimeType = mimeType;
                }
            }

            // Rules are evaluated only now, because the MIME type, length and response URI are
            // filled in above.
            RuleResult result = this.RulesEngine.EvaluateOnHeaderRead(link);
            if (!result.Result)
            {
                // The link is excluded based on evaluation of the rule engine. Abort the download, and record that no download was performed due to rule evaluation.
                this.AbortDownloaderAndMarkAsAborted(downloader, result.StatusText);
                return;
            }

            SessionLink sessionLink = link.SessionLink;
            if (sessionLink.UseInBrowserDownloader == false && this.CurrentConfiguration.DownloaderOptions.UseInlineBrowserDownloader && mimeType != null && MimeHelper.GetInstance().IsHtmlMimetype(mimeType) && downloader is HttpDownloader)
            {
                Log.InfoMessage("Aborting the current downloader and using the inline browser downloader to support dynamic content.");
                if (downloader.Charset != null)
                {
                    link.CharSet = downloader.Charset;
                }
                // This stops OnDownloadFinished from saving the aborted state over the Queued
                // state written below.
                link.DoNotSaveAborted = true;
                this.AbortDownloader(downloader);
                // The link is about to be posted again to the in-browser downloader, and that pass
                // will increment CurrentItem a second time. Decrementing here keeps CurrentItem
                // equal to TotalItems when the job ends.
                this._linkQueue.DecrementCurrentItem();
                sessionLink.Status = SessionLinkStatus.Queued;
                sessionLink.StatusText = null;
                sessionLink.UseInBrowserDownloader = true;
                sessionLink.FavIconUrl = link.FavIconUrl;
                sessionLink.MimeType = link.MimeType;
                // The charset is stored so the in-browser pass can apply it through SetCharset.
                sessionLink.EncodingName = link.CharSet.WebName;
                _sessionLinkRepository.SaveLink(sessionLink);

                return;
            }
            bool hasParser = false;
            if (!String.IsNullOrEmpty(mimeType))
            {
                hasParser = PluginFactory.Instance.PeekParserAvailable(mimeType);
            }
            // In preview mode a file that no parser or sniffer can read is not kept. It is aborted
            // and marked Preview.
            if (this._currentConfiguration.PreviewMode && !hasParser && !PluginFactory.Instance.PeekSnifferAvailable(mimeType))
            {
                // if no parser exist that analyses the content of the link (aka used in preview mode) we're not interested in downloading the file, so abort.
                // If a javascript parser can be found, we should scan for links in the script and add them to queue (without actually downloading the script).
                // In addition preview mode silently ignores when video or sound files are delayed download. In preview mode we are not interested in keeping the files as we would have to clean it up afterwards.
                this.AbortDownloaderAsPreview(downloader);
            }

            // if a parser exist that can analyse the content, or the link is in a compressed archive we can ignore this logic. By do not mark the link as aborted, it will pickup by TimeStampRipper which also unpacks archive files
            if (!hasParser && downloader.Status != DownloadStatus.Aborted && downloader.Status != DownloadStatus.Aborting)
            {
                PerformTimeStampProcessing(downloader, link.SessionLink);
            }

            this.PostProcessHeaderRead(downloader);
        }

        protected virtual bool ShouldWriteToMemoryStream(WebripperLink link)
        {
            return false;
        }

        protected virtual void PostProcessHeaderRead(IDownloader downloader)
        {
        }

        /// <summary>
        /// Handle ChunkDownloaded event. Part of the download progress process
        /// </summary>
        protected void OnChunkDownloaded(object sender, EventArgs args)
        {
            IDownloader downloader = (IDownloader) sender;

            WebripperLink link = (WebripperLink) downloader.Tag;
            
            // Chunks arrive from concurrent downloads, so the total is added atomically.
            Interlocked.Add(ref this._totalBytesDownloaded, downloader.ReadBytesLastChunk);
            NotifyOfPropertyChange(() => TotalBytesDownloaded);

            RuleResult result = this.RulesEngine.EvaluateOnChunkDownloaded(link, downloader);
            // A link marked Preview was stopped as a preview. Otherwise a failing chunk
            // rule aborts the download and records the reason.
            if (result.Result && link.SessionLink.Status == SessionLinkStatus.Preview)
            {
                this.AbortDownloaderAsPreview(downloader);
            }
            else if (!result.Result)
            {
                this.AbortDownloaderAndMarkAsAborted(downloader, result.StatusText);
            }
            else
            {
                // BytesDownloaded counts only bytes written to disk. TotalBytesDownloaded also
                // includes memory-only reads.
                if (!downloader.WriteToMemoryStream)
                {
                    Interlocked.Add(ref this._bytesDownloaded, downloader.ReadBytesLastChunk);
                    NotifyOfPropertyChange(() => BytesDownloaded);
                }
            }
        }


        /// <summary>
        /// Check time stamp changes. If the file and it's time stamp has not changed, it would be a wast of bandwidth to re-download the file (are already there)
        /// </summary>
        private void PerformTimeStampProcessing(IDownloader downloader, SessionLink sessionLink)
        {
            long serverTimeStamp = downloader.ServerTimeStamp;
            // -1 means the server sent no time stamp, so the download always proceeds.
            if (serverTimeStamp == -1)
            {
                // no time stamp values from server, so proceed with download
                return;
            }

            // if this instance already have downloaded the file, the relative path of the file should be resolved and exist in the sessionlink object
            if (string.IsNullOrEmpty(sessionLink?.LocalRelativePath))
            {
                return;
            }

            string fullPath = Path.Combine(this.CurrentConfiguration.TargetFolder, sessionLink.LocalRelativePath);
            if (File.Exists(fullPath))
            {
                // The file is skipped only when the local file exists and its stored stamp equals
                // the server stamp. Any other stamp deletes the old file so the download can
                // rewrite it.
                if (sessionLink.TimeStamp == serverTimeStamp)
                {
                    // file already exist and newest version so no need to download file
                    Log.InfoMessage("Aborting download of the file \"{0}\" because an up to date version of the file already exist.", sessionLink.RequestUri);
                    this.AbortDownloader(downloader);
                    Interlocked.Increment(ref this._filesAlreadyInCache);
                    NotifyOfPropertyChange(() => this.FilesAlreadyInCache);
                    return;
                }
                else
                {
                    // file already exist, but with different time stamp. Try to delete existing file, and pass through for new download
                    try
                    {
                        File.Delete(fullPath);
                    }
                    catch (Exception ex)
                    {
                        // A locked file cannot be replaced, so the link is marked as not
                        // downloaded instead of failing later. Exceptions of any other type are
                        // rethrown.
                        if (ex is UnauthorizedAccessException || ex is IOException)
                        {
                            // the file appears to be locked, probably by an external application such as a browser. Do not try to download the file as it will fail, and we can not write to it anyway.
                            Log.InfoMessage("Aborting download of the file \"{0}\" because the target file appears to be locked.", sessionLink.RequestUri);
                            this.AbortDownloaderAndMarkAsAborted(downloader, string.Format("Unable to write to target file \"{0}\" because it appears to be locked.", fullPath));
                            return;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process next link (next in queue) if available, or return false if no more downloading
        /// </summary>
        private bool ProcessNextLink()
        {
            if (this._pauseSignalled || this._cancellationTokenSource.IsCancellationRequested)
            {
                return false;
            }

            WebripperLink link = this._linkQueue.NextLink();
            if (link == null)
            {
                return false;
            }

            Log.InfoMessage("Posting \"{0}\" to the action block.", link.RequestUri.ToString());
            // The returned value is not checked. After Complete, or on a declined post, the link
            // is dropped.
            this._actionBlock.Post(link);

            return true;
        }

        #endregion

        #region Core Help Methods

        /// <summary>
        /// Configure parser before scanning link content
        /// </summary>
        private void InitializeParser(IContentParser parser, WebripperLink link)
        {
            IHtmlContentParser htmlParser = parser as IHtmlContentParser;
            if (htmlParser != null)
            {
                htmlParser.ParseEmbeddedCss = this.CurrentConfiguration.ParserOptions.Html.ParseEmbeddedCss;
                htmlParser.ParseEmbeddedJavascript = this.CurrentConfiguration.ParserOptions.Html.ParseEmbeddedJavascript;
                htmlParser.IgnoreFrameLinks = this.CurrentConfiguration.ParserOptions.Html.IgnoreFrameLinks;
                htmlParser.IgnoreJavascriptLinks = this.CurrentConfiguration.ParserOptions.Html.IgnoreScriptLinks;

                if (this._currentConfiguration.HasHtmlFilters())
                {
                    foreach (HtmlFilter htmlFilter in this._currentConfiguration.HtmlFilters)
                    {
                        if (htmlFilter.LevelRange.IsWithin(link.Level))
                        {
                            if (htmlFilter.EnabledFor == HtmlFilterTarget.All)
                            {
                                htmlParser.AddAllParseFilter(htmlFilter.XPath, htmlFilter.SearchMode == HtmlFilterSearchMode.Generic);
                            }
                            else if (htmlFilter.EnabledFor == HtmlFilterTarget.Embedded)
                            {
                                htmlParser.AddEmbeddedParseFilter(htmlFilter.XPath, htmlFilter.SearchMode == HtmlFilterSearchMode.Generic);
                            }
                            else if (htmlFilter.EnabledFor == HtmlFilterTarget.External)
                            {
                                htmlParser.AddExternalParseFilter(htmlFilter.XPath, htmlFilter.SearchMode == HtmlFilterSearchMode.Generic);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// It is more accurate to ask the downloader about length of file when the download is finished because the downloader may not know server header info at time of header read (due to implementation)
        /// </summary>
        private async Task PostProcessDownload(IDownloader downloader, WebripperLink link)
        {
            // -1 means the length was unknown at header time, so the byte count read is used
            // instead.
            if (link.SessionLink.Length == -1)
            {
                link.SessionLink.Length = downloader.ReadBytes;
            }

            if (downloader.Charset != null)
            {
                link.CharSet = downloader.Charset;
            }

            // Even if no parser is available (such as with some DRM content) we need to save the link in order to verify existens in PreProcessDownload
            this.SaveRepositorySessionLink(downloader, link);

            // since mimetype is supported but the parser options for this parser type is disabled, dont bother analyse content
            if (!this.CurrentConfiguration.ParserOptions.Javascript.Parse && MimeHelper.GetInstance().IsJavascriptMimetype(link.MimeType)) { return; }
            if (!this.CurrentConfiguration.ParserOptions.Css.Parse && MimeHelper.GetInstance().IsCssMimetype(link.MimeType)) { return; }
            if (!this.CurrentConfiguration.ParserOptions.Rss.Parse && MimeHelper.GetInstance().IsRssMimetype(link.MimeType)) { return; }

            IContentParser parser = PluginFactory.Instance.CreateParser(link.MimeType);

            // Ignore HTML scanning when it's at the last scan level, or it has reached the page limit (this are only meaning full when the links are not embedded)
            if ((parser is IHtmlContentParser) && !link.IsEmbedded)
            {
                // HTML that is not embedded is skipped once the level or page limit is reached, or
                // when HTML parsing is turned off. The parser is released before it is dropped.
                if (this._currentConfiguration.ExceedsLevelLimit(link.Level) || this._currentConfiguration.ExceedsPageLimit(this.TotalPagesScanned) || !this._currentConfiguration.ParserOptions.Html.Parse)
                {
                    // no need to continue parsing this time
                    PluginFactory.Instance.ReleaseParser(parser);
                    parser = null;
                }
            }

            if (parser == null) { return; }


            // For some parser types such as external css and javascript (level + 1), checking for level restriction is required for such types too
            if (!link.IsEmbedded && this._currentConfiguration.ExceedsLevelLimit(link.Level))
            {
                // no need to continue parsing this time
                PluginFactory.Instance.ReleaseParser(parser);

                Log.InfoMessage("The downloaded url \"{0}\" is a parseable file, but we have exceeded the level limit. This will only happen if a link has a configured extension but resolves to something different when downloaded.", link.RequestUri.AbsoluteUri);

                return;
            }

            this.InitializeParser(parser, link);

            Log.InfoMessage("Scanning \"{0}\"", link.RequestUri.AbsoluteUri);

            // Only document parsers count towards TotalPagesScanned, which the page limit and
            // IsLastLevel read.
            if (parser.IsDocumentType)
            {
                Interlocked.Increment(ref this._totalPagesScanned);
                this.NotifyOfPropertyChange(() => this.TotalPagesScanned);
            }

            bool parseResult;
            if (!downloader.WriteToMemoryStream)
            {
                // file downloaded to file, so initiate scanning of downloaded file
                parseResult = parser.Parse(downloader.DestinationFileName, link.CharSet, link.RequestUri.AbsoluteUri);
            }
            else
            {
                // parse directly from memory stream
                parseResult = parser.Parse(downloader.OutStream, link.CharSet, link.RequestUri.AbsoluteUri);
            }

            if (parseResult)
            {
                IHtmlContentParser htmlParser = parser as IHtmlContentParser;
                if (htmlParser != null)
                {
                    // The favicon is looked up only from first-level pages.
                    if (link.IsFirstLevel)
                    {
                        link.FavIconUrl = htmlParser.GetFavIconUrl();
                        // The favicon lookup reads the icon from FirstLink, a separate object from
                        // the start link loaded here.
                        if (link.SessionLink.RequestUri == this._linkQueue.FirstLink?.RequestUri)
                        {
                            this._linkQueue.FirstLink.FavIconUrl = link.FavIconUrl;
                        }
                        await this.FetchFavouriteIcon();
                    }

                    // When the page declares its own encoding, the link is saved again so a later
                    // run reads it with that charset.
                    if (htmlParser.Encoding != null && !htmlParser.Encoding.Equals(link.CharSet))
                    {
                        // encoding was found in HTML so we can have the spider place it in repository
                        link.CharSet = htmlParser.Encoding;
                        this.SaveRepositorySessionLink(downloader, link);
                    }
                }

                this.AddParsedLinksToQueue(link, parser);
            }
            else
            {
                Log.WarningMessage(String.Format("Unable to parse {0}", link.RequestUri.AbsoluteUri));
            }

            PluginFactory.Instance.ReleaseParser(parser);
        }

        /// <summary>
        /// Write session links to file repository
        /// </summary>
        private void SaveRepositorySessionLink(IDownloader downloader, WebripperLink link)
        {
            SessionLink sessionLink = link.SessionLink;
            sessionLink.Referrer = downloader.Referrer;
            sessionLink.TimeStamp = downloader.ServerTimeStamp;
            sessionLink.ResponseUri = link.ResponseUri;
            // link.CharSet must be non-null here, because its WebName is read directly.
            sessionLink.EncodingName = link.CharSet.WebName;
            sessionLink.MimeType = link.MimeType;
            // Only a successful download whose target is still unknown gets a local path or the
            // Scanned state. Other states set earlier, such as Aborted, are kept, and a download
            // stopped by Abort stays InProgress, so Continue queues it again.
            if (sessionLink.Status == SessionLinkStatus.InProgress && downloader.Status == DownloadStatus.Success)
            {
                if (downloader.WriteToMemoryStream)
                {
                    sessionLink.Status = SessionLinkStatus.Scanned;
                }
                else
                {
                    sessionLink.LocalRelativePath = FileUtils.GetRelativePath(downloader.DestinationFileName, this.CurrentConfiguration.TargetFolder);
                    sessionLink.LocalFullPath = downloader.DestinationFileName;
                    sessionLink.Extension = link.Extension;
                    sessionLink.Status = SessionLinkStatus.Success;
                }
            }
            this._sessionLinkRepository.SaveLink(sessionLink);
        }

        /// <summary>
        /// Parse the generated content extract links and add them to queue
        /// </summary>
        protected virtual void AddParsedLinksToQueue(WebripperLink sourceLink, IContentParser parser)
        {
            int currentLevel = sourceLink.Level;
            /*
             * Rules to apply for different parser types:
             * 
             * HtmlContentParser: No levelrestriction.
             *                    Depth limit = 1. External links with configured extension will be downloaded to file. No parsing though
             * CssContentParser: No levelrestriction.
             *                   Depth limit = 1. Css file parsed, but not if the file has been downloaded where it is parsed by the parser that identified the link
             * JavascriptParser: No levelrestriction.
             *                   Depth limit = 1. Javascript file parsed, but not if the file has been downloaded where it is parsed by the parser that identified the link
             */

            if (parser.IsRequiredByParent)
            {
                // if the parser is required by parent, the current downloaded file should not be considered.
                // A downloaded css file is embedded in a html file, the css parser should not go any futher now.
                // But the downloaded css file is needed to analyse in order to find embedded links (i.e. images)
                currentLevel--;
            }

            // if the parser generated embedded links they are added without regards to any level restrictions.
            // They should make part of a newly created request which basically updates the current documents content.

            // Event thou it's technically correct to set isEmbeddedLinks to true, this is not what we want when downloading external resources.
            // In addition with javascript content embedded links may not really be a embedded content, just a download
            IEnumerable<ContentLink> embeddedLinks = parser.GetEmbeddedLinks();
            // Embedded links are queued without any level check. External links are queued only
            // while this is not the last level.
            this.AddLinksToQueue(embeddedLinks, sourceLink, sourceLink.CharSet, true, false, currentLevel, parser.LinksRelativeToSource);

            // if the parse exceeds the level restriction, then bail out parsing the rest of the content.
            // external links are not added if document parsed is equal with the levelrestriction
            if (!this.IsLastLevel(currentLevel))
            {
                // Event thou it's technically correct to set isEmbeddedLinks to false, it is wrong when downloading embedded content.
                IEnumerable<ContentLink> externalLinks = parser.GetExternalLinks();
                this.AddLinksToQueue(externalLinks, sourceLink, sourceLink.CharSet, false, false, currentLevel, parser.LinksRelativeToSource);
            }
        }

        /// <summary>
        /// Add a list of content links to the linkqueue
        /// </summary>
        /// <remarks>Should be changed to use ParsedLink structure so charset, mimetype and isembedded info does not have to passed aswell</remarks>
        protected void AddLinksToQueue(IEnumerable<ContentLink> links, WebripperLink sourceLink, Encoding charset, bool isEmbeddedLinks, bool isPrioritized, int sourceLevel, bool isRelativeToSource)
        {
            // Child links are always one level below the source level passed in. Level 2 content
            // gives level 3 links.
            int level = sourceLevel + 1;

            Dictionary<String, SessionLink> sessionLinks = new Dictionary<string, SessionLink>();

            // go through all parsed links and add them to a collection, unless parser returned with an empty link
            foreach (ContentLink contentLink in links)
            {
                if (!string.IsNullOrEmpty(contentLink.Url))
                {
                    // When transformers apply at this level, a link matching none of them is
                    // dropped. If several match, each one runs on the output of the previous one,
                    // so the last match decides the URL.
                    if (this._currentConfiguration.HasLinkTransformers(sourceLevel))
                    {
                        bool validLink = false;
                        foreach (LinkTransformer linkTransformer in this._currentConfiguration.LinkTransformers)
                        {
                            if (linkTransformer.LevelRange.IsWithin(sourceLevel))
                            {
                                Match match = Regex.Match(contentLink.Url, linkTransformer.Regex);
                                if (match.Success)
                                {
                                    contentLink.Url = match.Value;
                                    validLink = true;
                                }
                            }
                        }
                        if (!validLink) { continue; }
                    }

                    Uri link;
                    // Some parsers produce URLs relative to the source file rather than to the
                    // response URI. A redirected page has a ResponseUri that differs from the
                    // request, so the choice changes the result.
                    if (isRelativeToSource && !string.IsNullOrEmpty(sourceLink.SessionLink.SourceUri))
                    {
                        link = UrlUtil.ResolveAbsoluteUri(contentLink.Url, new Uri(sourceLink.SessionLink.SourceUri));
                    }
                    else
                    {
                        link = UrlUtil.ResolveAbsoluteUri(contentLink.Url, sourceLink.ResponseUri);
                    }

                    // If the source is redirected by the server, the ResponseUri will be something different than the request URI

                    if (link != null)
                    {
                        if (UrlUtil.ValidateValidAbsoluteUri(link))
                        {
                            // Fragments makes the same URL appear as different links (#top for example)
                            if (!string.IsNullOrEmpty(link.Fragment))
                            {
                                UriBuilder uriBuilder = new UriBuilder(link);
                                uriBuilder.Fragment = string.Empty;
                                link = uriBuilder.Uri;
                            }

                            lock(_uniqueLinkLockObject)
                            {
                                // The check and the SetHandled call form one step under the lock.
                                // Downloads finishing at the same time can find the same URL, and
                                // only the first one queues it. This also keeps duplicates out of
                                // the dictionary, whose Add would throw on a repeated key.
                                if (this._sessionLinkRepository.IsHandled(link.AbsoluteUri))
                                {
                                    continue;
                                }
                                this._sessionLinkRepository.SetHandled(link.AbsoluteUri);
                            }

                            // Check if the link already exist from previous session
                            SessionLink sessionLink = this._sessionLinkRepository.LoadFromPreviousRun(link.AbsoluteUri);

                            // If we are working with a fresh project, we won't have a session link for this first link.
                            if (sessionLink == null)
                            {
                                sessionLink = new SessionLink(link.AbsoluteUri, sourceLink.RequestUri.AbsoluteUri, level);
                                sessionLink.RelativeTargetDirectory = sourceLink.SessionLink.RelativeTargetDirectory;
                            }

                            sessionLink.Status = SessionLinkStatus.Queued;
                            sessionLink.MimeType = contentLink.MimeType;
                            sessionLink.IsFrameLink = contentLink.IsFrameLink;
                            sessionLink.EncodingName = charset != null ? charset.WebName : null;
                            sessionLink.IsEmbedded = isEmbeddedLinks;

                            if (isPrioritized)
                            {
                                sessionLink.Priority = SessionLinkPriority.High;
                            }
                            else if (contentLink.IsAppRelativeLink)
                            {
                                sessionLink.Priority = SessionLinkPriority.Medium;
                            }
                            else
                            {
                                sessionLink.Priority = SessionLinkPriority.Low;
                            }

                            RuleResult result = this.ShouldLinkBeAddedToQueue(contentLink, sessionLink);
                            if (result.Result)
                            {
                                sessionLinks.Add(sessionLink.RequestUri, sessionLink);
                            }
                            else
                            {
                                // log links not added to queue
                                sessionLink.Status = SessionLinkStatus.Aborted;
                                sessionLink.StatusText = result.StatusText;
                                this._sessionLinkRepository.SaveLink(sessionLink);
                            }
                        }
                    }
                }
            }

            // All accepted links from one document are added in a single call after the loop.
            this._linkQueue.AddLinks(sessionLinks.Values.ToList());
        }

        /// <summary>
        /// Resolve where the content of the location should be downloaded to. The path depends on UI configuration
        /// </summary>
        private void ResolveLinkDownloadPath(WebripperLink link)
        {
            // Has the location already been downloaded in a previous session so the local path is already resolved
            if (!string.IsNullOrEmpty(link.SessionLink.LocalRelativePath))
            {
                // A path resolved in an earlier session is reused, so a rerun writes over the same
                // file.
                link.LocalDownloadPath = Path.Combine(this.CurrentConfiguration.TargetFolder, link.SessionLink.LocalRelativePath);
                return;
            }

            // The local path was not found on the SessionLink object, so resolve the best path
            // use the target folder in user configuration as default, but if the destination url is on a folder structure, use that
            string destinationFolder = this.CurrentConfiguration.TargetFolder;
            if (!string.IsNullOrEmpty(link.SessionLink.RelativeTargetDirectory))
            {
                destinationFolder = Path.Combine(this.CurrentConfiguration.TargetFolder,
                                                        link.SessionLink.RelativeTargetDirectory);
            }

            link.ResolveDownloadPath(destinationFolder, this.CurrentConfiguration.DownloaderOptions.FlatFolderStructure);

            if (this.CurrentConfiguration.DownloaderOptions.FlatFolderStructure)
            {
                lock (_flatFolderLockObject)
                {
                    // if the url is not part of downloadfolder restriction process it like normal (use relatively to rootfolder instead of destination folder)
                    link.SessionLink.LocalRelativePath = FileUtils.GetRelativePath(link.LocalDownloadPath, this.CurrentConfiguration.TargetFolder);

                    // In a flat folder, different URLs can map to the same file name. On a clash
                    // the file gets a GUID name with the same extension, such as "x.html" becoming
                    // "<guid>.html". The check and the save share the static lock, so two
                    // downloads cannot claim the same name.
                    if (this.SessionLinkRepository.ContainsLinkWithRelativePath(link.SessionLink.LocalRelativePath))
                    {
                        string directory = Path.GetDirectoryName(link.LocalDownloadPath);
                        string extension = Path.GetExtension(link.LocalDownloadPath);
                        link.LocalDownloadPath = Path.Combine(directory, Guid.NewGuid() + extension);

                        link.SessionLink.LocalRelativePath = FileUtils.GetRelativePath(link.LocalDownloadPath, this.CurrentConfiguration.TargetFolder);
                    }
                    this.SessionLinkRepository.SaveLink(link.SessionLink);
                }
            }
        }

        /// <summary>
        /// Test whether a parsed url should be added to the linkqueue
        /// </summary>
        private RuleResult ShouldLinkBeAddedToQueue(ContentLink parsedLink, SessionLink link)
        {
            // ignore mailto links
            if (parsedLink.Url.Contains(MAILTO_LINKTYPE))
            {
                // The test matches "mailto:" anywhere in the URL, not just as the scheme.
                return new RuleResult(false, "\"mailto\" link ignored");
            }
            if (link.RequestUri == null)
            {
                return new RuleResult(false, "Unable to resolve link");
            }

            RuleResult result = this.RulesEngine.EvaluateOnUrlResolved(link);
            if (!result.Result)
            {
                return result;
            }

            return new RuleResult(true, null);
        }

        /// <summary>
        /// Do anything required after a download session complete
        /// </summary>
        protected virtual async Task PostProcessSession()
        {
            // An aborted run is saved as Aborted and a finished one as Done.
            if (this._cancellationTokenSource.IsCancellationRequested)
            {
                await SaveProjectStats(ProjectStatus.Aborted);
            }
            else
            {
                await SaveProjectStats(ProjectStatus.Done);
            }
        }

        private async Task SaveProjectStats(ProjectStatus projectStatus)
        {
            // A new state object replaces the stored one, so only these fields are kept.
            ProjectState projectState = new ProjectState();
            projectState.DocumentsScanned = TotalPagesScanned;
            // TotalItems is read from the link queue, which Run clears in its finally block, so
            // this must run before that block does.
            projectState.LinksProcessed = this._linkQueue.TotalItems;
            projectState.ElapsedTicks = this.Elapsed.Ticks;
            projectState.TotalBytesDownloaded = TotalBytesDownloaded;
            projectState.BytesDownloaded = BytesDownloaded;
            projectState.FilesDownloaded = this.Statistics.DownloadedFiles;
            projectState.Status = projectStatus;

            await ProjectStateRepository.SaveAsync(projectState);
        }

        protected void AbortDownloader(IDownloader downloader)
        {
            this.AbortDownloader(downloader, false, false, null);
        }

        protected void AbortDownloaderAndMarkAsAborted(IDownloader downloader, string statusText)
        {
            this.AbortDownloader(downloader, true, false, statusText);
        }

        protected void AbortDownloaderAsPreview(IDownloader downloader)
        {
            this.AbortDownloader(downloader, false, true, null);
        }

        private void AbortDownloader(IDownloader downloader, bool markLinkAsAborted, bool markLinkAsPreview, string statusText)
        {
            // Bytes read before the abort already count towards the total traffic, chunk by
            // chunk in OnChunkDownloaded.
            WebripperLink link = (WebripperLink) downloader.Tag;
            if (markLinkAsAborted)
            {
                // The three abort modes leave different states. "Aborted" sets Aborted with
                // a reason. "Preview" sets Preview. The plain mode sets Success,
                // because the file is already up to date or is taken over by another downloader.
                link.SessionLink.Status = SessionLinkStatus.Aborted;
                link.SessionLink.StatusText = statusText;
            }
            else if (markLinkAsPreview)
            {
                link.SessionLink.Status = SessionLinkStatus.Preview;
            }
            else
            {
                link.SessionLink.Status = SessionLinkStatus.Success;
            }

            downloader.Abort();
        }

        protected bool IsLastLevel(int level)
        {
            // If the SourceLevel (the document that already has been parsed) are equal to the LevelLimit - 1, then dont bother parse it
            // If we used 'bigger than or equal' we would protect the user from accessing the last scan level, and thats not we want
            // Plus if the LevelLimit is set to zero, the parse process should be stopped regardless.
            if ((this._currentConfiguration.LevelLimit.HasValue && level >= this._currentConfiguration.LevelLimit)
                || (this._currentConfiguration.PageLimit.HasValue &&
                    this._totalPagesScanned + 1 >= this._currentConfiguration.PageLimit))
            {
                return true;
            }
            return false;
        }

        #endregion

        #region FavIcon Methodes

        private async Task FetchFavouriteIcon()
        {
            // Preview runs never fetch a favicon, and a known icon is never fetched twice.
            if (this._currentConfiguration.PreviewMode)
            {
                return;
            }
            if (!string.IsNullOrEmpty(this.FavouriteIcon))
            {
                return;
            }
            Uri uri = null;
            string favIconLocalPath = null;
            SessionLink sessionLink = this._linkQueue.FirstLink;
            if (!string.IsNullOrEmpty(sessionLink?.FavIconUrl))
            {
                uri = UrlUtil.ResolveAbsoluteUri(sessionLink.FavIconUrl, new Uri(sessionLink.RequestUri));
                if (uri != null && UrlUtil.ValidateValidAbsoluteUri(uri))
                {
                    // A favicon named in the page is queued as a level 2 link and gets a normal
                    // local path.
                    SessionLink favIconLink = new SessionLink(uri.AbsoluteUri, 2);
                    favIconLink.Status = SessionLinkStatus.InProgress;
                    this._sessionLinkRepository.SetHandled(favIconLink.RequestUri);

                    this._linkQueue.AddLink(favIconLink);

                    WebripperLink link = new WebripperLink(favIconLink);
                    this.ResolveLinkDownloadPath(link);
                    favIconLocalPath = link.LocalDownloadPath;
                }
            }

            if (uri == null && sessionLink != null)
            {
                // try the default
                favIconLocalPath = Path.Combine(this.CurrentConfiguration.TargetFolder, "favicon.ico");

                Uri requestUri = new Uri(sessionLink.RequestUri);

                uri = new Uri(requestUri.Scheme + "://" + requestUri.Authority + "/favicon.ico");
                sessionLink.FavIconUrl = uri.AbsoluteUri;
            }

            // An icon already on disk is reused without downloading it.
            if (!File.Exists(favIconLocalPath))
            {
                IDownloader downloader = PluginFactory.Instance.CreateDownloader("http://");
                downloader.Init(uri, favIconLocalPath);
                downloader.CookieContainer = this._sessionCookies;
                downloader.UserAgent = this._currentConfiguration.UserAgent;
                downloader.TimeOutValue = this._downloadTimeOut;
                downloader.Proxy = this._proxy;
                downloader.Credential = this._credentialCache;

                try
                {
                    await downloader.Start();
                }
                finally
                {
                    this.FavIconFetched(downloader);
                }
            }
            else
            {
                this.FavouriteIcon = favIconLocalPath;
            }
        }

        /// <summary>
        /// Callback when favicon download completed
        /// </summary>
        private void FavIconFetched(IDownloader downloader)
        {
            // Only a finished download sets the icon, in both the spider and the project
            // configuration.
            if (downloader.Status == DownloadStatus.Success)
            {
                this.FavouriteIcon = downloader.DestinationFileName;
                this.CurrentConfiguration.FavoriteIcon = downloader.DestinationFileName;
            }
            downloader.Dispose();
            PluginFactory.Instance.ReleaseDownloader(downloader);
        }

        #endregion

        protected string ResolveMimeType(IDownloader downloader)
        {
            WebripperLink link = (WebripperLink) downloader.Tag;
            // A MIME type stored earlier, from the repository or a META tag, takes precedence over
            // the server header.
            if (!string.IsNullOrEmpty(link.MimeType))
            {
                //we have probably already received mimetype from a previous call, so use that.
                return link.MimeType;
            }
            return downloader.MimeType;
        }

        public int FilesAlreadyInCache
        {
            get { return this._filesAlreadyInCache; }
            private set { this._filesAlreadyInCache = value; NotifyOfPropertyChange(() => this.FilesAlreadyInCache); }
        }

        public int FailedLinkDownloads
        {
            get { return this._failedLinkDownloads; }
            private set { this._failedLinkDownloads = value; NotifyOfPropertyChange(() => this.FailedLinkDownloads); }
        }

        public String FavouriteIcon
        {
            get { return this._favouriteIcon; }
            private set { this._favouriteIcon = value; NotifyOfPropertyChange(() => this.FavouriteIcon); }
        }

        public IProgressingComponent CurrentProgressingComponent
        {
            get { return this._currentProgressingComponent; }
            set { this._currentProgressingComponent = value; NotifyOfPropertyChange(() => this.CurrentProgressingComponent); }
        }

        public Engine RulesEngine
        {
            get { return this._rulesEngine; }
        }
    }
}
