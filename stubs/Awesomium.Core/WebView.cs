// Stand-in for the Awesomium browser engine (not available): a view that fetches its Source over
// HTTP with its session's cookies and raises its events on the WebCore thread. It runs no script.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Awesomium.Core
{
    public class WebView : IDisposable
    {
        private Uri _source;
        private string _document;

        internal WebView(WebSession session)
        {
            WebSession = session;
            IsLive = true;
        }

        public event EventHandler<ShowCreatedWebViewEventArgs> ShowCreatedWebView;
        public event EventHandler<LoadingFrameFailedEventArgs> LoadingFrameFailed;
        public event EventHandler<FrameEventArgs> LoadingFrameComplete;
        public event EventHandler<DocumentReadyEventArgs> DocumentReady;

        public WebSession WebSession { get; }

        public bool IsLive { get; private set; }

        public bool IsDocumentReady { get; private set; }

        /// <summary>
        /// Setting it starts loading the page.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                Load(value);
            }
        }

        private async void Load(Uri uri)
        {
            try
            {
                _document = await WebSession.Client.GetStringAsync(uri);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                WebCore.QueueWork(() => LoadingFrameFailed?.Invoke(this, new LoadingFrameFailedEventArgs { IsMainFrame = true, ErrorCode = e.Message }));
                return;
            }
            WebCore.QueueWork(() =>
            {
                IsDocumentReady = true;
                LoadingFrameComplete?.Invoke(this, new FrameEventArgs { IsMainFrame = true });
                DocumentReady?.Invoke(this, new DocumentReadyEventArgs { ReadyState = DocumentReadyState.Ready });
            });
        }

        /// <summary>
        /// Answers only a script reading outerHTML, with the fetched document.
        /// </summary>
        public string ExecuteJavascriptWithResult(string script)
        {
            if (!script.Contains("outerHTML"))
            {
                throw new NotSupportedException("The stand-in runs no script.");
            }
            return _document;
        }

        public void Dispose()
        {
            IsLive = false;
            _document = null;
        }
    }
}
