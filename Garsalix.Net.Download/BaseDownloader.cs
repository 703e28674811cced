using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.Download {
  /// <summary>
  /// Shared copy loop for WebRequest-based downloaders. Subclasses supply only ReadHeader, which
  /// must set WebRequest and WebResponse.
  /// </summary>
  public abstract class BaseDownloader : Downloader {
    private static readonly ILog Log = Utils.Log.For(typeof(BaseDownloader));

    /// <summary>
    /// 8 KB read buffer, reduced when the announced length is smaller.
    /// </summary>
    private const ushort _defaultBufferSize = 8192;
    private Stream _inStream;
    private Stream _outStream;

    public override object Tag { get; set; }

    public override Stream OutStream {
      get { return _outStream; }
    }

    protected WebRequest WebRequest { get; set; }

    protected WebResponse WebResponse { get; set; }

    protected abstract Task<bool> ReadHeader();

    /// <summary>
    /// Paused is reported at once. The read loop switches back to Downloading after the next chunk
    /// once resumed.
    /// </summary>
    public override void Pause() {
      ChangeStatus(DownloadStatus.Paused);
      base.Pause();
    }

    /// <summary>
    /// Clears the pause flag first so IsPaused is false after an abort.
    /// </summary>
    public override void Abort() {
      Resume();
      base.Abort();
    }

    public override Task Start() {
      return Run();
    }

    private async Task Run() {
      // The method ReadHeader has to be implemented by subclasses and should assign
      // a value to the WebRequest and WebResponse properties.
      var headerRead = await ReadHeader();
      // If the header could not be read the file download cannot start
      if (!headerRead) {
        ChangeStatus(DownloadStatus.Failed);
        return;
      }
      // Start downloading response and read it into the output stream.
      try {
        _inStream = WebResponse.GetResponseStream();
        // Initialize the output stream after the response stream to ensure
        // proper throwing of exceptions.
        InitOutStream();
        var buffer = new byte[GetOptimalBufferSize()];
        // Ends on end of stream (ReadAsync returns 0), on cancellation, or on a null stream.
        // ReadBytesLastChunk is assigned inside the condition so the body sees the size of this
        // read.
        while (_inStream != null && !_cancellationTokenSource.IsCancellationRequested && (ReadBytesLastChunk = await _inStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token)) > 0) {
          // Download paused implementation
          while (!_cancellationTokenSource.IsCancellationRequested && IsPaused) {
            // Polls every 500 ms. The chunk already read stays in the buffer and is written after
            // resuming.
            await Task.Delay(500);
          }
          // Changes status only when it differs, avoiding a Status notification for every chunk.
          if (Status != DownloadStatus.Downloading) {
            ChangeStatus(DownloadStatus.Downloading);
          }
          // Progress is counted before the chunk is written.
          ReadBytes += ReadBytesLastChunk;
          await _outStream.WriteAsync(buffer, 0, ReadBytesLastChunk, _cancellationTokenSource.Token);

          OnChunkDownloaded(EventArgs.Empty);
        }
        // A stream that ends before the announced length is a broken transfer: it fails below
        // instead of leaving a file padded to the announced size.
        if (TotalBytes > 0 && ReadBytes < TotalBytes && !_cancellationTokenSource.IsCancellationRequested) {
          throw new IOException($"The connection closed after {ReadBytes} of {TotalBytes} bytes.");
        }
        // Reset the position of the output stream to zero
        if (_outStream != null && WriteToMemoryStream) {
          // Rewound so the caller reads the memory stream from the start.
          _outStream.Position = 0;
        }
      } catch (OperationCanceledException) when (_cancellationTokenSource.IsCancellationRequested) {
        // An abort from another thread cancels the pending read or write; it ends Aborted below.
      } catch (Exception e) {
        Log.ErrorMessage("An error occurred while reading a response from the protocol.", e);
        ChangeStatus(DownloadStatus.Failed, "An error occurred while reading a response from the protocol");
        Close();
        DeleteTempFile();
        return;
      } finally {
        // Runs on every path, including the failure return in the catch block.
        WebResponse?.Close();
      }
      // Reached when the loop stopped on the cancellation check or its read or write was cancelled.
      if (_cancellationTokenSource.IsCancellationRequested) {
        Close();
        DeleteTempFile();
        ChangeStatus(DownloadStatus.Aborted);
      } else {
        // Success is set before the temp file is moved. A failure during the move changes it to
        // Failed afterwards.
        ChangeStatus(DownloadStatus.Success);
        // Finalize writing to the destination file
        if (!WriteToMemoryStream) {
          // The output FileStream on the temp file must be closed before File.Open reopens it, or
          // the open can fail on the existing handle.
          Close();
          try {
            FileUtils.EnsureFileDirectoryCreated(DestinationFileName);
            // Check if the destination file already exist... If so, erase it
            if (File.Exists(DestinationFileName)) {
              Log.WarningMessage($"Destination file \"{DestinationFileName}\" already exist, so deleting the file and use the fresh file.");
              File.Delete(DestinationFileName);
            }
            // Write the temp file to the destination
            using (var sourceStream = File.Open(TempFile, FileMode.Open)) {
              using (var destinationStream = File.Create(DestinationFileName)) {
                await sourceStream.CopyToAsync(destinationStream);
              }
            }
            // Delete the temp file
            File.Delete(TempFile);
          } catch (Exception exc) {
            // Only file-access errors become Failed. Any other exception propagates out of Start.
            if (exc is UnauthorizedAccessException || exc is IOException) {
              Log.ErrorMessage("Unable to finalize file {0}.", exc, DestinationFileName);
              ChangeStatus(DownloadStatus.Failed, $"Unable to finalize the file \"{DestinationFileName}\"");
              return;
            }
            throw;
          }
        }
      }
    }

    /// <summary>
    /// Example: TotalBytes 1000 gives a 1000-byte buffer. A value of -1 or 0 gives 8192.
    /// </summary>
    private long GetOptimalBufferSize() {
      if (TotalBytes > 0) {
        return Math.Min(_defaultBufferSize, TotalBytes);
      }
      return _defaultBufferSize;
    }

    /// <summary>
    /// Delete errors are logged, not thrown, so cleanup does not replace the failure already being
    /// reported.
    /// </summary>
    private void DeleteTempFile() {
      try {
        File.Delete(TempFile);
      } catch (Exception e) {
        if (e is UnauthorizedAccessException || e is IOException) {
          Log.ErrorMessage("Failed to delete temporary file.", e);
        } else {
          throw;
        }
      }
    }

    protected void InitOutStream() {
      // check the WriteToMemoryStream
      if (WriteToMemoryStream) {
        if (TotalBytes != -1) {
          // Preallocates capacity when the length is known.
          _outStream = new MemoryStream((int)TotalBytes);
        } else {
          _outStream = new MemoryStream();
        }
      } else {
        _outStream = new FileStream(TempFile, FileMode.Create);
        // Set the length of the stream so that OS can reserve
        // space on disk before actual data is copied.
        if (TotalBytes != -1) {
          _outStream.SetLength(TotalBytes);
        }
      }
    }

    private void Close() {
      if (_inStream != null) {
        _inStream.Close();
        _inStream.Dispose();
      }
      if (_outStream != null) {
        _outStream.Close();
        _outStream.Dispose();
      }
    }

    protected virtual void Dispose(bool disposing) {
      if (disposing) {
        Close();
        _cancellationTokenSource?.Dispose();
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
