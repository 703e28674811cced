namespace NCollectorStudio.Repository.Core
{
	/// <summary>
	/// High gets a search boost of 1.25 and Low 0.8, while Medium keeps the default.
	/// </summary>
	public enum SessionLinkPriority
	{
		High,
		Medium,
		Low
	}
}
