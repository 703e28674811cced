/*
 * Runs Awesomium's WebCore on one dedicated thread and loads pages there. Start launches that
 * thread and spins until the WebCore reports it has started. DownloadUrl queues work onto the
 * core, where NavigateAndDownloadHtml opens a fresh web view in the last created session, sets
 * cookies and navigates. The view's events produce the result: a main-frame load failure passes
 * null to the callback, and a document-ready event past the loading state passes the page's outer
 * HTML, read through JavaScript. The view is disposed before or inside each of those two paths.
 */
using System;
using System.Linq;
using System.Threading;
using Awesomium.Core;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.Download.InBrowser {
  public class InBrowserDownloaderThread {
    private static ILog Log = Utils.Log.For(typeof(InBrowserDownloaderThread));
    /// <summary>
    /// Static and volatile, so the spin in Start sees the write made on the Awesomium thread.
    /// </summary>
    private static volatile bool _webCoreStarted;

    public void Start() {
      new Thread(AwesomiumThread) { Name = "Awesomium Thread" }.Start();
      // Blocks the caller in 10 ms steps until WebCore.Run has signalled startup.
      while (!_webCoreStarted) {
        Thread.Sleep(10);
      }
    }

    public void DownloadUrl(Uri sourceUrl, string cookieString, Action<string> callBack) {
      Log.InfoMessage("Queing web core work.");
      // Everything must happen from the awesomium thread
      WebCore.QueueWork(() => NavigateAndDownloadHtml(sourceUrl, cookieString, callBack));
      Log.InfoMessage("Queing done.");
    }

    private void NavigateAndDownloadHtml(Uri sourceUri, string cookieString, Action<string> callBack) {
      Log.InfoMessage("Creating WebView");
      // Sessions.Last() picks the most recently created session, which is the one AwesomiumThread
      // creates with its custom CSS.
      var webView = WebCore.CreateWebView(1100, 600, WebCore.Sessions.Last());
      Log.InfoMessage("WebView Created");

      // Assign cookie string if any
      if (!string.IsNullOrEmpty(cookieString)) {
        try {
          webView.WebSession.SetCookie(sourceUri.AbsoluteUri.ToUri(), cookieString, false, true);
          Log.InfoMessage("Cookies assigned");
        } catch (Exception exc) {
          Log.ErrorMessage("An error occurred while setting cookie string on the web view.", exc);
        }
      }
      // Register events
      webView.ShowCreatedWebView += (s, e) => {
        // Supress popup windows
        e.Cancel = true;
      };
      webView.LoadingFrameFailed += (s, e) => {
        // Check if the main frame loading failed
        if (e.IsMainFrame) {
          Log.ErrorMessage($"Failed to load URL: {((WebView)s).Source}, Error: {e.ErrorCode}");
          // Cleanup
          webView.Dispose();
          callBack.Invoke(null);
        } else {
          // a child frame failed to load
          Log.ErrorMessage($"Failed to load URL (not the main frame): {((WebView)s).Source}, Error: {e.ErrorCode}");
        }
      };
      webView.LoadingFrameComplete += (s, e) => {
        // Check if the main frame finished loading
        if (e.IsMainFrame) {
          Log.InfoMessage($"Loaded URL: {((WebView)s).Source}");
        } else {
          // a child frame finished loading
          Log.InfoMessage($"Loaded URL (not the main frame): {((WebView)s).Source}");
        }
      };
      webView.DocumentReady += (s, e) => {
        // Wait for the document to be ready
        if (e.ReadyState == DocumentReadyState.Loading) {
          Log.InfoMessage($"Document ready URL (not the main frame): {((WebView)s).Source}");
        } else {
          Log.InfoMessage($"Document ready URL: {((WebView)s).Source}");
          // ExtractHtml disposes the view on every path, so the view is gone by the time callBack
          // runs.
          var html = ExtractHtml((WebView)s, sourceUri);
          Log.InfoMessage("Returning html");
          callBack.Invoke(html);
        }
      };

      webView.Source = sourceUri;
    }

    private string ExtractHtml(WebView webView, Uri sourceUri) {
      Log.InfoMessage("Extracting HTML");
      string html = null;
      // Validate webView status
      if (!webView.IsLive) {
        webView.Dispose();
        return null;
      }
      if (!webView.IsDocumentReady) {
        webView.Dispose();
        return null;
      }
      try {
        // The script's result is turned to text with ToString; if the call throws, html stays
        // null.
        html = webView.ExecuteJavascriptWithResult("document.getElementsByTagName('html')[0].outerHTML;").ToString();
      } catch (Exception exc) {
        Log.ErrorMessage($"An error occurred while trying to fetch html content from the embedded browser for url {sourceUri}", exc);
      }
      webView.Dispose();
      return html;
    }

    private static void AwesomiumThread() {
      // Skips initialization when the WebCore is already set up in this process.
      if (!WebCore.IsInitialized) {
        WebCore.Initialize(new WebConfig());
      }
      // Create web session with custom preferences.
      WebCore.CreateWebSession(new WebPreferences {
        // Hide scrollbars  
        CustomCSS = "::-webkit-scrollbar { visibility: hidden; }"
      });
      // Run blocks this thread in the WebCore loop for good; the lambda fires once the core has
      // started and releases the spin in Start.
      WebCore.Run(
        // Register a lamdba here that will notify us when the WebCore has started.
        (s, e) => _webCoreStarted = true
      );
    }
  }
}
