/*
 * Defines what a caller needs to run one download: configure it through Init and the settings,
 * await Start, follow progress through PropertyChanged, ChunkDownloaded and HeaderRead, then read
 * the result from the destination file, or from OutStream when WriteToMemoryStream is set. Pause,
 * Resume and Abort act on a running download, while Status and StatusText report its outcome.
 * CookieContainer can only be set through this interface.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Garsalix.Net.Download {
  public interface IDownloader : INotifyPropertyChanged, IDisposable {
    event EventHandler<EventArgs> ChunkDownloaded;
    event EventHandler<EventArgs> HeaderRead;

    void Init(Uri sourceUrl, string destinationFile);
    bool WriteToMemoryStream { get; set; }

    Uri SourceUri { get; }
    Uri ServerUri { get; }
    string DestinationFileName { get; set; }
    string ServerFileName { get; set; }
    string Referrer { get; set; }
    WebProxy Proxy { get; set; }
    Encoding Charset { get; }
    string MimeType { get; }
    long TotalBytes { get; }
    long ReadBytes { get; }
    int ReadBytesLastChunk { get; }
    byte Percent { get; }

    CookieContainer CookieContainer { set; }

    long ServerTimeStamp { get; }

    object Tag { get; set; }

    string UserAgent { get; set; }
    int TimeOutValue { get; set; }
    ICredentials Credential { get; set; }
    Stream OutStream { get; }
    string StatusText { get; }

    Task Start();
    void Pause();
    void Resume();
    void Abort();

    DownloadStatus Status { get; }
    bool CanAbort { get; }
  }
}
