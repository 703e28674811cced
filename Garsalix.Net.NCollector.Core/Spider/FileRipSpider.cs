/*
 * Spider for file-collecting projects. Its constructor registers filter rules on the base rules
 * engine from the download options. Its overrides decide which downloads are buffered in memory
 * for parsing and which parsed links are queued. Links past the last level are dropped, unless the
 * options let links that match a configured extension pass the level limit.
 */
using System;
using System.IO;
using System.Linq;
using Garsalix.Net.NCollector.Core.RulesEngine;
using Garsalix.Parser;
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core.Spider
{
	/// <summary>
	/// Spider that collects the files selected by the project's download rules.
	/// </summary>
	public class FileRipSpider : WebripperSpider
	{
		#region Constructor, Destructor
		/// <summary>
		///  Creates a new WebRipper instance using the specified parameters.
		/// </summary>
		public FileRipSpider(ProjectSchema project, SpiderRunMode runMode)
			: base(project, runMode)
		{
			// Each rule is added only when its option is configured, so an unset option imposes no
			// filter.
			if (CurrentConfiguration.DownloaderOptions.SizeRestriction != null)
			{
				RulesEngine.AddRule(new FileSizeLimitRule(CurrentConfiguration.DownloaderOptions.SizeRestriction.MinimumBytes, CurrentConfiguration.DownloaderOptions.SizeRestriction.MaximumBytes));
			}

			if (CurrentConfiguration.DownloaderOptions.HasExtensions())
			{
				RulesEngine.AddRule(new IsSelectedExtensionOrMimeTypeRule(CurrentConfiguration.DownloaderOptions.Extensions));
			}

			if (CurrentConfiguration.DownloaderOptions.ImageDimensionRestriction != null)
			{
				RulesEngine.AddRule(new ImageDimensionsRule(CurrentConfiguration.DownloaderOptions.ImageDimensionRestriction));
			}

			if (CurrentConfiguration.DownloadLimit.HasValue)
			{
				RulesEngine.AddRule(new MaxDownloadedLimitRule(CurrentConfiguration.DownloadLimit.Value));
			}
		}
		#endregion

		protected override bool ShouldWriteToMemoryStream(WebripperLink link)
		{
			var extension = Path.GetExtension(link.LocalDownloadPath);
			var mimetype = link.MimeType;
			var extensionRule = new IsSelectedExtensionOrMimeTypeRule(CurrentConfiguration.DownloaderOptions.Extensions);
			// A resource that matches neither a selected MIME type nor a selected extension at its
			// level is still buffered when a parser exists for its MIME type, so its links can be
			// parsed.
			if (!extensionRule.IsSelectedMimeTypeForRipJob(mimetype, link.Level) && !extensionRule.IsSelectedExtensionForRipJob(extension, link.Level))
			{
				if (PluginFactory.Instance.PeekParserAvailable(mimetype))
					return true;
			}
			return base.ShouldWriteToMemoryStream(link);
		}

		protected override void AddParsedLinksToQueue(WebripperLink sourceLink, IContentParser parser)
		{
			var sourceLinkLevel = sourceLink.Level;
			// A parser required by its parent counts one level up, so its links are queued at the
			// parent's depth; for example, a file at level 3 required by its page is treated as
			// level 2.
			if (parser.IsRequiredByParent)
				sourceLinkLevel -= 1;

			//embedded
			AddLinksToQueue(parser.GetEmbeddedLinks(), sourceLink, sourceLink.CharSet, true, false, sourceLinkLevel, parser.LinksRelativeToSource);
			// Embedded links are queued at every depth, while other links are queued only while
			// the effective level is not the last.
			if (!IsLastLevel(sourceLinkLevel))
			{
				//all other
				var externalLinks = parser.GetExternalLinks();
				AddLinksToQueue(externalLinks, sourceLink, sourceLink.CharSet, false, false, sourceLinkLevel, parser.LinksRelativeToSource);
			}
			else
			{
				if (CurrentConfiguration.DownloaderOptions.IgnoreLevelLimitForMatchingExtensions)
				{
					// Each link is checked against extensions allowed at the level it would land
					// on, one deeper than the source; for example, from level 3 it is checked with
					// level 4.
					var extensionLinks = parser.GetExternalLinks().Where(currentLink => DoesLinkMatchAtLeastOneExtension(currentLink.Url, sourceLinkLevel + 1));
					AddLinksToQueue(extensionLinks, sourceLink, sourceLink.CharSet, true, true, sourceLinkLevel, parser.LinksRelativeToSource);
				}
			}
		}

		public bool DoesLinkMatchAtLeastOneExtension(string url, int level)
		{
			bool match = false;
			foreach (Extension extension in CurrentConfiguration.DownloaderOptions.Extensions)
			{
				// This is a case-insensitive substring search over the whole URL, so ".jpg" also
				// matches "a.jpg?x=1". The first extension whose level range holds the level wins,
				// and an empty list gives false.
				if (extension.Level.IsWithin(level) &&
					url.IndexOf(extension.Name, StringComparison.OrdinalIgnoreCase) != -1)
				{
					match = true;
					break;
				}
			}
			return match;
		}
	}
}
