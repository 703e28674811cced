using System.Collections.Generic;
using Garsalix.Net.Download;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Handles evaluation logic for filter rules during crawling.
    /// </summary>
    public class Engine
    {
        private readonly WebripperSpider _webripperSpider;
        /// <summary>
        /// Rules run in the order they were added. The first rejection is returned and the rules
        /// after it are not run.
        /// </summary>
        private readonly List<IFilterRule> _filterRules = new List<IFilterRule>();

        /// <summary>
        /// Initializes a new instance of the Engine class.
        /// </summary>
        /// <param name="webripperSpider">The webripper spider to be used for the current job.</param>
        public Engine(WebripperSpider webripperSpider)
        {
            _webripperSpider = webripperSpider;
        }

        /// <summary>
        /// Checks whether the filter rules are ok for the given link
        /// </summary>
        /// <param name="webripperLink"></param>
        /// <returns></returns>
        public RuleResult EvaluateOnHeaderRead(WebripperLink webripperLink)
        {
            // First-level links skip every rule, so the start urls are always fetched.
            if (webripperLink.IsFirstLevel)
            {
                return new RuleResult(true, null);
            }

            foreach (IFilterRule filterRule in _filterRules)
            {
                RuleResult result = filterRule.OnHeaderRead(_webripperSpider, _webripperSpider.Statistics, webripperLink);

                if (!result.Result)
                {
                    return result;
                }
            }

            return new RuleResult(true, null);
        }

        /// <summary>
        /// Checks whether the filter rules are ok for the given link
        /// </summary>
        /// <param name="sessionLink"></param>
        /// <returns></returns>
        public RuleResult EvaluateOnUrlResolved(SessionLink sessionLink)
        {
            // Level 1 is the first level for session links, so start urls also pass every rule
            // here.
            if (sessionLink.Level == 1)
            {
                return new RuleResult(true, null);
            }

            foreach (IFilterRule filterRule in _filterRules)
            {
                RuleResult result = filterRule.OnUrlResolved(_webripperSpider, _webripperSpider.Statistics, sessionLink);

                if (!result.Result)
                {
                    return result;
                }
            }

            return new RuleResult(true, null);
        }

        /// <summary>
        /// Checks whether the filter rules are ok for the given link
        /// </summary>
        /// <param name="webripperLink"></param>
        /// <param name="downloader"></param>
        /// <returns></returns>
        public RuleResult EvaluateOnChunkDownloaded(WebripperLink webripperLink, IDownloader downloader)
        {
            if (webripperLink.IsFirstLevel)
            {
                return new RuleResult(true, null);
            }

            foreach (IFilterRule filterRule in _filterRules)
            {
                RuleResult result = filterRule.OnChunkDownloaded(_webripperSpider, _webripperSpider.Statistics, webripperLink, downloader);

                if (!result.Result)
                {
                    return result;
                }
            }

            return new RuleResult(true, null);
        }

        /// <summary>
        /// Adds the rule.
        /// </summary>
        /// <param name="filterRule">The filter rule.</param>
        public void AddRule(IFilterRule filterRule)
        {
            // The order of adding sets the evaluation order and decides which rejection message is
            // reported.
            _filterRules.Add(filterRule);
        }
    }
}
