/*
 * Decides at header time whether a downloaded link is kept, by matching its extension or its MIME
 * type against the job's selected extensions, each limited to a range of levels. A link whose type
 * the factory can parse is kept regardless of the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Keeps only the selected extensions or their MIME types at their levels; content a parser
    /// reads still passes so the crawl goes on.
    /// </summary>
    public class IsSelectedExtensionOrMimeTypeRule : FilterRuleBase
    {
        private readonly List<Extension> _extensions;

        public IsSelectedExtensionOrMimeTypeRule(List<Extension> extensions)
        {
            // A null list becomes empty, so only parseable content passes.
            _extensions = extensions ?? new List<Extension>();
        }

        public bool IsSelectedExtensionForRipJob(string extension, int level)
        {
            // Leading dots are dropped on both sides and case is ignored, so a selected ".JPG"
            // matches "jpg"; an empty extension never matches.
            return !string.IsNullOrEmpty(extension) && _extensions.Any(selected => selected.Level.IsWithin(level) &&
                string.Equals(selected.Name.TrimStart('.'), extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase));
        }

        public bool IsSelectedMimeTypeForRipJob(string mimeType, int level)
        {
            if (string.IsNullOrEmpty(mimeType))
            {
                return false;
            }
            string mimeTypePart = MimeHelper.GetMimeTypePartFromMimeType(mimeType).Trim();
            // Each selected name is turned into a MIME type through its extension, then compared
            // with the link's trimmed type part.
            return _extensions.Any(selected => selected.Level.IsWithin(level) &&
                string.Equals(MimeHelper.GetInstance().GetMimeTypeFromExtension("." + selected.Name.TrimStart('.')), mimeTypePart, StringComparison.OrdinalIgnoreCase));
        }

        public override RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            // Any one of the three tests is enough to pass; the extension test is tried first.
            if (IsSelectedExtensionForRipJob(webripperLink.Extension, webripperLink.Level) || IsSelectedMimeTypeForRipJob(webripperLink.MimeType, webripperLink.Level)
                || PluginFactory.Instance.PeekParserAvailable(webripperLink.MimeType))
            {
                return new RuleResult(true, null);
            }
            return new RuleResult(false, "Aborted because the file type is not selected");
        }
    }
}
