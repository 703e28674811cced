/*
 * Prepares an HTTP download for BaseDownloader. ReadHeader configures the request from the
 * downloader's settings, awaits the response and, on status 200, takes its cookies, final URI,
 * last-modified time, a server file name, charset, MIME type and length. Each optional step has
 * its own try block, so a malformed header only loses that one value. A non-200 status, a zero
 * length, an unsupported URI or a WebException returns false with StatusText set, and HeaderRead
 * is raised only on success. The time stamp is captured here because the response is closed once
 * the body has been read.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.Download.Http {
  public class HttpDownloader : BaseDownloader {
    private static readonly ILog Log = Utils.Log.For(typeof(HttpDownloader));
    private long _serverTimeStamp = -1;

    protected new HttpWebRequest WebRequest {
      get { return (HttpWebRequest)base.WebRequest; }
      set { base.WebRequest = value; }
    }

    protected new HttpWebResponse WebResponse {
      get { return (HttpWebResponse)base.WebResponse; }
      set { base.WebResponse = value; }
    }

    protected override async Task<bool> ReadHeader() {
      ChangeStatus(DownloadStatus.Connecting);

      try {
        WebRequest = System.Net.WebRequest.CreateHttp(SourceUri);
        WebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        if (!string.IsNullOrEmpty(UserAgent)) {
          WebRequest.UserAgent = UserAgent;
        }
        WebRequest.Proxy = Proxy;
        WebRequest.Referer = Referrer;
        WebRequest.CookieContainer = CookieContainer;
        // The timeout of the WebRequest is expressed in milliseconds, the configured value in seconds.
        WebRequest.Timeout = TimeOutValue * 1000;
        if (Credential != null) {
          // GetCredential with "Basic" picks that scheme's entry from a credential cache; a plain
          // NetworkCredential returns itself.
          WebRequest.Credentials = Credential.GetCredential(SourceUri, "Basic");
        }

        WebResponse = (HttpWebResponse)(await WebRequest.GetResponseAsync());
        // Error statuses such as 404 already surface as WebException from GetResponseAsync; this
        // branch rejects the other non-200 codes, such as 204 or 206.
        if (WebResponse.StatusCode == HttpStatusCode.OK) {
          // Init cookie container or add cookies
          if (CookieContainer == null) {
            // A container supplied by the caller is kept, so the cookies of this response reach
            // every other user of that same container.
            CookieContainer = new CookieContainer();
          }
          try {
            CookieContainer.Add(WebResponse.Cookies);
          } catch (CookieException exception) {
            Log.WarningMessage("An invalid cookie was detected. Continue the request without cookies.", exception);
          }
          // Save the actual urls
          ServerUri = WebResponse.ResponseUri;
          // Read now: the response is closed before the spider asks for the time stamp.
          try {
            // A bad date only logs; _serverTimeStamp then stays -1.
            _serverTimeStamp = WebResponse.LastModified.ToFileTimeUtc();
          } catch (Exception exc) {
            Log.ErrorMessage("Failed to read the timestamp of the remote resource", exc);
          }
          try {
            if (WebResponse.Headers["Content-Disposition"] != null) {
              // Resolve the filename from the Content-Disposition header
              var slices = WebResponse.Headers["Content-Disposition"].Split(';');
              foreach (var slice in slices) {
                var currentSlice = slice.Trim();
                // Only a slice beginning with "filename=" counts, so "filename*=" does not match.
                // Example: attachment; filename="report.pdf" splits into "attachment" and a slice
                // that trims to filename="report.pdf", giving report.pdf; a later matching slice
                // overwrites an earlier one.
                if (currentSlice.IndexOf("filename=", StringComparison.OrdinalIgnoreCase) == 0) {
                  ServerFileName = currentSlice.Substring("filename=".Length).Trim('"');
                }
              }
            }
            // if the extraction of the file name failed, try with the location header
            if (ServerFileName == null && WebResponse.Headers["Location"] != null) {
              // Used only when Content-Disposition gave no name; takes the last path segment of
              // the Location value.
              ServerFileName = Path.GetFileName(WebResponse.Headers["Location"]);
            }
          } catch (Exception exc) {
            Log.WarningMessage($"An error occurred while resolving filename from response url \"{SourceUri}\"", exc);
          }
          try {
            // Resolve encoding from the response
            if (string.IsNullOrEmpty(WebResponse.ContentType)) {
              Charset = null;
            } else {
              // The lowered copy is only searched; the value is cut from the original ContentType,
              // so the encoding name keeps its case.
              string lowerContentType = WebResponse.ContentType.ToLower();
              var index = lowerContentType.IndexOf("charset=", StringComparison.Ordinal);
              if (index == -1) {
                Charset = null;
              } else {
                // time to extract
                index += 8;
                var endIndex = lowerContentType.IndexOf(';', index);
                var encStr = endIndex == -1 ? WebResponse.ContentType.Substring(index) : WebResponse.ContentType.Substring(index, endIndex - index);
                Charset = Encoding.GetEncoding(encStr.Trim('"'));
              }
            }
          } catch (Exception) {
            // An unknown encoding name makes GetEncoding throw; null here reads back as UTF-8
            // through the Charset getter.
            Charset = null;
          }
          // set the mimetype and the total size of the file being downloaded
          MimeType = WebResponse.ContentType;
          TotalBytes = WebResponse.ContentLength;
          // Zero is rejected, but -1 for a missing Content-Length passes and counts as an unknown
          // size downstream.
          if (TotalBytes == 0) {
            StatusText = "The response does not contain any bytes";
            return false;
          }
        } else {
          StatusText = $"The response returned with status code \"{WebResponse.StatusCode}\"";
          return false;
        }
      } catch (NotSupportedException exception) {
        Log.ErrorMessage($"The uri {SourceUri} does not appear to be supported. Aborting...", exception);
        StatusText = "The uri does not appear to be supported";
        return false;
      } catch (WebException exception) {
        Log.ErrorMessage($"An error occurred while reading the header for \"{SourceUri}\". Aborting...", exception);
        StatusText = "An error occurred while reading the response header";
        return false;
      }
      OnHeaderRead(EventArgs.Empty);
      return true;
    }

    public override long ServerTimeStamp {
      get {
        // -1 until ReadHeader has stored a response, even though the field already starts at -1.
        if (WebResponse == null) {
          return -1;
        }
        return _serverTimeStamp;
      }
    }
  }
}
