namespace NCollectorStudio.Repository
{
	/// <summary>
	/// Chooses how SessionLinkRepository treats an existing link index and its previous-run copy.
	/// </summary>
	public enum ProjectRepositoryMode
	{
		/// <summary>
		/// Read-only mode (no recording of links or generation of timestamps)
		/// </summary>
		ReadOnly,
		/// <summary>
		/// Recreate mode (recreates link repository)
		/// </summary>
		ReCreate,
		/// <summary>
		/// Continue mode (will use pre-existing link repository and use timestamps if configured)
		/// </summary>
		Continue,
		/// <summary>
		/// Start clean (will use pre-existing link repository if not first start and use timestamps if configured)
		/// </summary>
		Start
	}
}
