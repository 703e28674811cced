/*
 * Run lifecycle; None is what an unset ProjectState.Status holds.
 */
namespace NCollectorStudio.Repository.Core
{
	public enum ProjectStatus
	{
		None,
		Running,
		Aborted,
		Done
	}
}
