/*
 * Applies robots.txt rules to each resolved URL, using the configured user agent to pick the group
 * from RobotsManager.
 */
using System;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Rejects links that the robots.txt of their host does not allow.
    /// </summary>
    public class RespectRobotFollowRule : FilterRuleBase
    {
        public override RuleResult OnUrlResolved(WebripperSpider webripperSpider, SpiderStatistics statistics, SessionLink sessionLink)
        {
            // RequestUri must be an absolute address, since the Uri constructor throws on a
            // relative one. The first call for a host fetches its robots.txt.
            if (!RobotsManager.Instance.IsAllowed(new Uri(sessionLink.RequestUri), webripperSpider.CurrentConfiguration.UserAgent))
            {
                statistics.IncrementLinksNotAllowedByRobot();
                return new RuleResult(false, "Aborted because robots.txt does not allow the url");
            }
            return new RuleResult(true, null);
        }
    }
}
