/*
 * Caps the number of HTML documents the spider scans; other content is not affected.
 */
using Garsalix.Net.NCollector.Core.Spider;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Stops further documents from being scanned once the spider has scanned the page limit.
    /// </summary>
    public class MaxPagesLimitRule : FilterRuleBase
    {
        private readonly int _maxPages;

        public MaxPagesLimitRule(int maxPages)
        {
            _maxPages = maxPages;
        }

        public override RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            // The test is greater-or-equal: with a limit of 10, once 10 pages are scanned the next
            // HTML header is rejected and counted. Non-HTML types always pass.
            if (MimeHelper.GetInstance().IsHtmlMimetype(webripperLink.MimeType) && webripperSpider.TotalPagesScanned >= _maxPages)
            {
                statistics.IncrementPageNotScannedMaxPagesReached();
                return new RuleResult(false, string.Format("Aborted because the page limit \"{0}\" is reached", _maxPages));
            }
            return new RuleResult(true, null);
        }
    }
}
