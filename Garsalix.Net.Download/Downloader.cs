/*
 * Holds the shared state and bookkeeping of one download: source and destination, request
 * settings, byte counts and the current status. Subclasses implement Start and write status, size,
 * MIME type and counts through protected setters. Setting ReadBytes or TotalBytes raises
 * PropertyChanged for both counts and for Percent, and each status change raises it for Status.
 * Pausing only flips a flag, and aborting sets Aborting and cancels the shared token source, so a
 * subclass has to watch both. Init must come before Start, since it is the only writer of
 * SourceUri.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garsalix.Net.Download {
  public abstract class Downloader : IDownloader {
    /// <summary>
    /// Shared with subclasses, which pass its token to their reads and writes; it is created once
    /// per instance, so once cancelled it stays cancelled for this downloader.
    /// </summary>
    protected readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    private DownloadStatus _downloadStatus = DownloadStatus.Uninitialized;
    private bool _paused;
    /// <summary>
    /// In seconds; HttpDownloader multiplies it by 1000 for the request timeout.
    /// </summary>
    private int _timeoutValue = 60;
    private string _destinationFile;
    private string _tempFile;
    private Uri _serverUri;
    private Uri _sourceUri;
    private Encoding _charset;
    private string _mimeType;
    private long _readBytes;
    private int _readBytesLastChunk;
    private long _totalBytes;

    public abstract object Tag { get; set; }

    public abstract Stream OutStream { get; }

    #region IDisposable implementation

    public abstract void Dispose();

    #endregion

    #region INotifyPropertyChanged implementation

    public event PropertyChangedEventHandler PropertyChanged;

    private void NotifyPropertyChanged(string propertyName) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void NotifyProgressChanged() {
      NotifyPropertyChanged("TotalBytes");
      NotifyPropertyChanged("ReadBytes");
      NotifyPropertyChanged("Percent");
    }

    #endregion

    #region IDownloader implementation

    public string DestinationFileName {
      get { return _destinationFile; }
      set { _destinationFile = value; }
    }

    public string ServerFileName { get; set; }

    /// <summary>
    /// Created on first read with Path.GetTempFileName, which also creates an empty file on disk;
    /// the same path is then returned for the rest of this instance's life.
    /// </summary>
    protected string TempFile {
      get {
        if (string.IsNullOrEmpty(_tempFile)) {
          _tempFile = Path.GetTempFileName();
        }
        return _tempFile;
      }
    }

    public bool WriteToMemoryStream { get; set; }

    public Encoding Charset {
      // A null value is replaced by UTF-8 and cached, so setting null from a subclass still reads
      // back as UTF-8.
      get { return _charset ?? (_charset = Encoding.UTF8); }
      protected set { _charset = value; }
    }

    public CookieContainer CookieContainer { get; set; }

    public string MimeType {
      get { return _mimeType; }
      protected set {
        _mimeType = value;
        NotifyPropertyChanged("MimeType");
      }
    }

    public long ReadBytes {
      get { return _readBytes; }
      protected set {
        _readBytes = value;
        NotifyProgressChanged();
      }
    }

    public int ReadBytesLastChunk {
      get { return _readBytesLastChunk; }
      protected set { _readBytesLastChunk = value; }
    }

    public byte Percent {
      get {
        // -1 marks an unknown length. Example: 4096 bytes read of 16384 gives 4096 * 100 / 16384 =
        // 25; the product is computed in long before narrowing to byte.
        if (TotalBytes == -1 || ReadBytes == 0) {
          return 0;
        }
        // Capped at 100, since more bytes than announced can arrive, as with a compressed response.
        return (byte)Math.Min(100, ReadBytes * 100 / TotalBytes);
      }
    }

    public string Referrer { get; set; }

    public WebProxy Proxy { get; set; }

    public Uri ServerUri {
      get { return _serverUri; }
      set { _serverUri = value; }
    }

    public Uri SourceUri {
      get { return _sourceUri; }
    }

    /// <summary>
    /// -1 means no time stamp is known; HttpDownloader overrides this with the response's
    /// Last-Modified value.
    /// </summary>
    public virtual long ServerTimeStamp {
      get { return -1; }
    }

    public long TotalBytes {
      get { return _totalBytes; }
      protected set {
        _totalBytes = value;
        NotifyProgressChanged();
      }
    }

    public string UserAgent { get; set; }

    public int TimeOutValue {
      get { return _timeoutValue; }
      set { _timeoutValue = value; }
    }

    public ICredentials Credential { get; set; }

    public string StatusText { get; set; }

    public void Init(Uri sourceUrl, string destinationFile) {
      _sourceUri = sourceUrl;
      DestinationFileName = destinationFile;
    }

    public abstract Task Start();

    /// <summary>
    /// Status is set before cancelling so observers see Aborting while the running download
    /// unwinds; the final Aborted status is left to the subclass.
    /// </summary>
    public virtual void Abort() {
      ChangeStatus(DownloadStatus.Aborting);
      _cancellationTokenSource.Cancel();
    }

    public virtual void Pause() {
      // Only a flag: BaseDownloader's read loop checks it and waits in 500 ms steps until Resume
      // clears it.
      _paused = true;
    }

    public virtual void Resume() {
      _paused = false;
    }

    public bool IsPaused {
      get { return _paused; }
    }

    public DownloadStatus Status {
      get { return _downloadStatus; }
    }

    public bool CanAbort {
      // Aborting, Aborted, Failed and Success all give false.
      get { return Status == DownloadStatus.Downloading || Status == DownloadStatus.Connecting || Status == DownloadStatus.Paused || Status == DownloadStatus.Uninitialized; }
    }

    /// <summary>
    /// Status has no setter, so these two overloads are the only way it changes; both write the
    /// field before raising PropertyChanged for "Status".
    /// </summary>
    protected void ChangeStatus(DownloadStatus status) {
      _downloadStatus = status;
      NotifyPropertyChanged("Status");
    }

    protected void ChangeStatus(DownloadStatus status, string statusText) {
      _downloadStatus = status;
      // StatusText is written without its own notification, so listeners see it together with the
      // Status change.
      StatusText = statusText;
      NotifyPropertyChanged("Status");
    }

    public event EventHandler<EventArgs> ChunkDownloaded;
    public event EventHandler<EventArgs> HeaderRead;

    protected void OnChunkDownloaded(EventArgs e) {
      ChunkDownloaded?.Invoke(this, e);
    }

    protected void OnHeaderRead(EventArgs e) {
      HeaderRead?.Invoke(this, e);
    }

    #endregion
  }
}
