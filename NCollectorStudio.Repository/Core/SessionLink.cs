/*
 * Describes one queued or fetched URI. SessionLinkRepository stores the whole object as JSV, so
 * every property survives a save and load, and indexes Status and Level for queries.
 */
using System;
using System.Diagnostics;

namespace NCollectorStudio.Repository.Core
{
	[DebuggerDisplay("RequestUri: {RequestUri}")]
	public class SessionLink
	{
		public SessionLink() { }

		public SessionLink(string requestUri, int level)
		{
			RequestUri = requestUri;
			Level = level;
		}

		public SessionLink(string absoluteUri, string sourceUri, int level)
		{
			RequestUri = absoluteUri;
			SourceUri = sourceUri;
			Level = level;
		}

		/// <summary>
		/// Lucene primary key: SaveLink replaces any document with the same RequestUri, so set it
		/// before saving.
		/// </summary>
		public string RequestUri { get; set; }
		/// <summary>
		/// Unset, Status is Queued and Priority is High, the first value of each enum.
		/// </summary>
		public SessionLinkStatus Status { get; set; }
		public SessionLinkPriority Priority { get; set; }
		public string StatusText { get; set; }
		public bool IsEmbedded { get; set; }
		public int Level { get; set; }
		public string SourceUri { get; set; }
		public bool UseInBrowserDownloader { get; set; }
		public string MimeType { get; set; }
		public string EncodingName { get; set; }
		public Uri ResponseUri { get; set; }
		public bool Fresh { get; set; }
		public string FavIconUrl { get; set; }
		public string LocalFullPath { get; set; }
		public string LocalRelativePath { get; set; }
		public string RelativeTargetDirectory { get; set; }
		public long TimeStamp { get; set; }
		public long Length { get; set; }
		public string Referrer { get; set; }
		public string Extension { get; set; }
		public bool IsFrameLink { get; set; }
	}
}
