/*
 * Plain mutable record of a run's status and counters, serialized whole to and from a JSV file by
 * ProjectStateRepository.
 */
namespace NCollectorStudio.Repository.Core
{
	public class ProjectState
	{
		public ProjectState()
		{
		}

		public ProjectStatus Status { get; set; }
		public long ElapsedTicks { get; set; }
		public long TotalBytesDownloaded { get; set; }
		public long BytesDownloaded { get; set; }
		public int LinksProcessed { get; set; }
		public int DocumentsScanned { get; set; }
		public int FilesDownloaded { get; set; }
	}
}
