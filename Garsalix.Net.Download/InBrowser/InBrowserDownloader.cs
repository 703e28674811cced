/*
 * Gets a page's rendered HTML through an embedded Awesomium browser instead of a raw request.
 * Start sets the MIME type to HTML and awaits RunDownloader, which joins the container's cookies
 * for the source URI into one string, hands the URL to the shared browser thread and returns a
 * task that the thread's callback completes. The callback encodes the HTML with Charset, raises
 * HeaderRead, and either wraps the bytes in OutStream or writes them to DestinationFileName. This
 * downloader never reads the pause flag or the cancellation token, and it never sets TotalBytes or
 * ReadBytes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Awesomium.Core;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.Download.InBrowser {
  public class InBrowserDownloader : Downloader {
    private static readonly ILog Log = Utils.Log.For(typeof(InBrowserDownloader));
    /// <summary>
    /// One browser thread per process, shared by every instance and started on first use; Lazy's
    /// default thread-safe mode runs this factory once even when two downloads start together, and
    /// Value waits until the thread's Start returns.
    /// </summary>
    private readonly static Lazy<InBrowserDownloaderThread> _downloaderThread = new Lazy<InBrowserDownloaderThread>(() => {
      var downloaderThread = new InBrowserDownloaderThread();
      downloaderThread.Start();
      return downloaderThread;
    });

    private Stream _outStream;

    public override object Tag { get; set; }

    public override Stream OutStream {
      get { return _outStream; }
    }

    public void SetCharset(Encoding charset) {
      Charset = charset;
    }

    public override async Task Start() {
      MimeType = "text/html";
      // The result is only logged; a failure shows up in Status, and only exceptions other than IO
      // or access errors fault the awaited task.
      var success = await RunDownloader();
      Log.InfoMessage("Success: " + success);
    }

    private Task<bool> RunDownloader() {
      // Bridges the browser callback, which runs on the Awesomium thread, to the task returned to
      // Start.
      var tcs = new TaskCompletionSource<bool>();
      ChangeStatus(DownloadStatus.Downloading);
      // Prepare cookie container content... I'm not aware of an easier way to achieve this
      var cookieString = string.Empty;
      if (CookieContainer != null) {
        // Cookies are joined with ';' and no space; with cookies a=1 and b=2 the string becomes
        // "a=1;b=2".
        foreach (Cookie cookie in CookieContainer.GetCookies(SourceUri)) {
          if (string.IsNullOrEmpty(cookieString)) {
            cookieString = cookie.ToString();
          } else {
            cookieString += ";" + cookie;
          }
        }
      }
      Log.InfoMessage($"Starting download of \"{SourceUri}\" using the InBrowser downloader.");
      _downloaderThread.Value.DownloadUrl(SourceUri, cookieString, html => {
        // Check if we got any content from the embedded browser
        if (string.IsNullOrEmpty(html)) {
          var errorText = $"Unable to retrieve html content from page \"{SourceUri}\".";
          Log.ErrorMessage(errorText);
          ChangeStatus(DownloadStatus.Failed, errorText);
          tcs.SetResult(false);
          return;
        }
        // Convert the html from string to bytes using the selected encoding (default to UTF8)
        var encoding = Charset ?? Encoding.UTF8;
        var bytes = encoding.GetBytes(html);
        OnHeaderRead(EventArgs.Empty);
        // Write in memory or save to file
        if (WriteToMemoryStream) {
          // The stream wraps the encoded bytes and starts at position 0, ready to read.
          _outStream = new MemoryStream(bytes);
          ChangeStatus(DownloadStatus.Success);
          Log.InfoMessage("Setting task result true");
          tcs.SetResult(true);
        } else {
          try {
            FileUtils.EnsureFileDirectoryCreated(DestinationFileName);
            // Written straight to the destination, replacing any existing file; no temp file is
            // used here.
            File.WriteAllBytes(DestinationFileName, bytes);
            ChangeStatus(DownloadStatus.Success);
            Log.InfoMessage("Setting task result true");
            tcs.SetResult(true);
          } catch (Exception exc) {
            var exceptionText = $"Unable to save in memory html document to destination file \"{DestinationFileName}\".";
            Log.ErrorMessage(exceptionText, exc);
            if (exc is UnauthorizedAccessException || exc is IOException) {
              ChangeStatus(DownloadStatus.Failed, exceptionText);
              Log.InfoMessage("Setting task result false");
              tcs.SetResult(false);
            } else {
              // Any other exception is handed to the caller awaiting Start.
              tcs.SetException(exc);
            }
          }
        }
      });
      Log.InfoMessage("Returning task");
      return tcs.Task;
    }

    protected virtual void Dispose(bool disposing) {
      // Only the output stream is released; the shared browser thread keeps running.
      if (disposing && _outStream != null) {
        _outStream.Close();
        _outStream.Dispose();
      }
    }

    #region IDisposable implementation

    public override void Dispose() {
      Dispose(true);
      // Use SupressFinalize in case a subclass of this type implements a finalizer.
      GC.SuppressFinalize(this);
    }

    #endregion
  }
}
