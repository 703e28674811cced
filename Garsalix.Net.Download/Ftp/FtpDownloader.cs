/*
 * Connects to an FTP source for BaseDownloader: ReadHeader builds a binary-mode download request,
 * passes credentials if any are set, awaits the response and records its content length and
 * responding URI. BaseDownloader then streams the body from the stored response. A WebException
 * becomes a false result with StatusText set, which BaseDownloader turns into Failed.
 */
using System.Net;
using System.Threading.Tasks;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.Download.Ftp {
  public class FtpDownloader : BaseDownloader {
    private static readonly ILog Log = Utils.Log.For(typeof(FtpDownloader));

    protected new FtpWebRequest WebRequest {
      // The cast holds because ReadHeader stores an FtpWebRequest through this same property.
      get { return (FtpWebRequest)base.WebRequest; }
      set { base.WebRequest = value; }
    }

    protected new FtpWebResponse WebResponse {
      get { return (FtpWebResponse)base.WebResponse; }
      set { base.WebResponse = value; }
    }

    protected override async Task<bool> ReadHeader() {
      ChangeStatus(DownloadStatus.Connecting);

      try {
        WebRequest = (FtpWebRequest)System.Net.WebRequest.Create(SourceUri);
        WebRequest.Method = WebRequestMethods.Ftp.DownloadFile;
        WebRequest.UseBinary = true;
        if (Credential != null) {
          WebRequest.Credentials = Credential;
        }

        WebResponse = (FtpWebResponse)(await WebRequest.GetResponseAsync());
        TotalBytes = WebResponse.ContentLength;
        // Save the actual urls
        ServerUri = WebResponse.ResponseUri;
      } catch (WebException exception) {
        Log.ErrorMessage($"An error occurred while reading the header for \"{SourceUri}\". Aborting...", exception);
        StatusText = "An error occurred while reading the response header";
        return false;
      }
      return true;
    }
  }
}
