/*
 * Offline-browsing spider. It works like a mirror spider, but after a session that scanned at
 * least one page it rewrites links in the successfully downloaded files by the translator options,
 * then runs base post-processing. Once a download's header is read, it also renames the
 * destination file when its extension does not fit the resolved MIME type, keeping the link's
 * local path in step.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Garsalix.Net.Download;
using Garsalix.Net.NCollector.Core.LinkTranslator;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using NCollectorStudio.ProjectSchema.v01;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.Spider
{
	public class OfflineBrowseSpider : MirrorSpider
	{
		private static ILog Log = Garsalix.Utils.Log.For(typeof(OfflineBrowseSpider));
		public OfflineBrowseSpider(ProjectSchema project, SpiderRunMode runMode)
			: base(project, runMode)
		{
		}

		protected override async Task PostProcessSession()
		{
			// Translation is skipped when no page was scanned, but base post-processing still runs
			// afterwards.
			if (TotalPagesScanned > 0)
			{
				var translator = new LinkTranslationWorker();
				translator.TranslateHtml = CurrentConfiguration.TranslatorOptions.Html.Translate;
				translator.TranslateCss = CurrentConfiguration.TranslatorOptions.Css.Translate;
				translator.TranslateJavascript = CurrentConfiguration.TranslatorOptions.Javascript.Translate;
				translator.TranslateRss = CurrentConfiguration.TranslatorOptions.Rss.Translate;
				translator.RemoveFrames = CurrentConfiguration.TranslatorOptions.Html.RemoveFrames;
				translator.RemoveJavascript = CurrentConfiguration.TranslatorOptions.Html.RemoveJavascript;
				CurrentProgressingComponent = translator;
				Log.InfoMessage("Translating links");
				// A batch size of int.MaxValue loads all successful links in a single batch.
				translator.TranslateLinks(SessionLinkRepository.LoadWithStatus(SessionLinkStatus.Success, batchSize: int.MaxValue));
				Log.InfoMessage("Finished translating links");
			}
			await base.PostProcessSession();
		}

		/// <summary>
		/// Give a chance to replace files.
		///
		/// Current situation: Local file name resolution and sniffing happens
		/// BEFORE the header is read: No chance to change the file name after
		/// this was done
		/// </summary>
		/// <param name="downloader">The downloader whose header has been read.</param>
		protected override void PostProcessHeaderRead(IDownloader downloader)
		{
			base.PostProcessHeaderRead(downloader);

			var mimeType = ResolveMimeType(downloader);
			var ext = Path.GetExtension(downloader.DestinationFileName);
			var newExt = string.Empty;
			// newExt stays empty when the MIME type is unknown or the current extension already
			// fits it, and that skips the rename below.
			if (!string.IsNullOrEmpty(mimeType) && !MimeHelper.GetInstance().IsCorrectExtensionForMimeType(mimeType, ext))
			{
				newExt = MimeHelper.GetInstance().GetExtensionFromMimeType(mimeType);
			}

			if (!string.IsNullOrEmpty(newExt) && !newExt.Equals(ext, StringComparison.InvariantCultureIgnoreCase))
			{
				// An ArgumentException while building the new path leaves the original name in
				// place.
				try
				{
					var newFileName = Path.ChangeExtension(downloader.DestinationFileName, newExt);
					// Both the downloader and the link get the new name, so the stored path
					// matches the written file; for example, if the helper maps text/html to
					// ".html", "page.php" becomes "page.html".
					downloader.DestinationFileName = newFileName;
					// Tag may hold no link; casting null gives null, and that case is skipped.
					var link = (WebripperLink)downloader.Tag;
					if (link != null)
						link.LocalDownloadPath = newFileName;
				}
				catch (ArgumentException)
				{
				}
			}
		}
	}
}
