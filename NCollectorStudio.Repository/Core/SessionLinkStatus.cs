/*
 * Queued is the default, so a new SessionLink is picked up by LoadBatch.
 */
namespace NCollectorStudio.Repository.Core
{
	public enum SessionLinkStatus
	{
		Queued,
		InProgress,
		Success,
		Aborted,
		Scanned,
		Preview,
		Failed
	}
}
