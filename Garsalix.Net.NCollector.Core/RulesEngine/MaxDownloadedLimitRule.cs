/*
 * A filter rule that rejects links at the header stage once the spider's count of downloaded files
 * has reached a fixed limit. It overrides only the header check, and it is skipped for first-level
 * links because Engine passes those before running any rule.
 */
using Garsalix.Net.NCollector.Core.Spider;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Lets no more files through once the number of downloaded files reaches the limit.
    /// </summary>
    public class MaxDownloadedLimitRule : FilterRuleBase
    {
        private readonly int _maxDownloaded;

        public MaxDownloadedLimitRule(int maxDownloaded)
        {
            _maxDownloaded = maxDownloaded;
        }

        public override RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            // With a limit of 3, once 3 files are downloaded 3 >= 3 rejects the next link; a limit
            // of 0 or less rejects every link below the first level.
            if (statistics.DownloadedFiles >= _maxDownloaded)
            {
                return new RuleResult(false, string.Format("Aborted because the download limit \"{0}\" is reached", _maxDownloaded));
            }
            return new RuleResult(true, null);
        }
    }
}
