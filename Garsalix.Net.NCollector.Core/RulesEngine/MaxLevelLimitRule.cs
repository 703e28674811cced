/*
 * Stops the crawl from following page links beyond a configured depth while still letting embedded
 * resources through.
 */
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Rejects links that are not embedded and lie deeper than the level limit.
    /// </summary>
    public class MaxLevelLimitRule : FilterRuleBase
    {
        private readonly int _maxLevel;

        public MaxLevelLimitRule(int maxLevel)
        {
            _maxLevel = maxLevel;
        }

        public override RuleResult OnUrlResolved(WebripperSpider webripperSpider, SpiderStatistics statistics, SessionLink sessionLink)
        {
            // Embedded resources are exempt, so a page at the limit keeps its images and styles.
            // Example: with a limit of 2, a level 3 link is rejected and a level 2 link passes.
            if (!sessionLink.IsEmbedded && sessionLink.Level > _maxLevel)
            {
                statistics.IncrementPageNotScannedMaxLevelsReached();
                return new RuleResult(false, string.Format("Aborted because the level limit \"{0}\" is reached", _maxLevel));
            }
            return new RuleResult(true, null);
        }
    }
}
