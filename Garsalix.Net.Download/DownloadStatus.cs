/*
 * States a download passes through, reported through Status and CanAbort.
 */
namespace Garsalix.Net.Download {
  public enum DownloadStatus {
    Uninitialized,
    Connecting,
    Downloading,
    Failed,
    Success,
    Paused,
    Aborting,
    Aborted
  }
}
