/*
 * Evaluates a set of URL keyword rules as one filter, both when a URL is resolved and when its
 * header is read. Exclude rules veto at once. Include rules act as alternatives, so one passing
 * include is enough. A rejection is counted in the statistics once, here, and carries the message
 * of the rule that caused it.
 */
using System;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// A link passes when every exclude rule passes and, where there are include rules, at least
    /// one of them passes.
    /// </summary>
    public class KeywordsCombinedRule : FilterRuleBase
    {
        private readonly UrlKeywordRule[] _rules;

        public KeywordsCombinedRule(UrlKeywordRule[] rules)
        {
            _rules = rules;
        }

        public override RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            return Combine(rule => rule.OnHeaderRead(webripperSpider, statistics, webripperLink), statistics);
        }

        public override RuleResult OnUrlResolved(WebripperSpider webripperSpider, SpiderStatistics statistics, SessionLink sessionLink)
        {
            return Combine(rule => rule.OnUrlResolved(webripperSpider, statistics, sessionLink), statistics);
        }

        private RuleResult Combine(Func<UrlKeywordRule, RuleResult> evaluate, SpiderStatistics statistics)
        {
            // Holds the last failing include result; it stays passing when no include rule fails,
            // including when there are no include rules at all.
            RuleResult rejection = new RuleResult(true, null);
            bool includePassed = false;
            foreach (UrlKeywordRule rule in _rules)
            {
                RuleResult result = evaluate(rule);
                // The first failing exclude returns immediately, so later rules, includes among
                // them, are not evaluated.
                if (rule.KeywordFilter.IncludeExclude == IncludeExclude.Exclude && !result.Result)
                {
                    statistics.IncrementLinksNotMatchingKeywordRule();
                    return result;
                }
                if (rule.KeywordFilter.IncludeExclude == IncludeExclude.Include)
                {
                    includePassed |= result.Result;
                    rejection = result.Result ? rejection : result;
                }
            }
            // Example: with include rules A and B, where A fails and B passes, includePassed is
            // true and the link passes; if both fail, it is rejected with B's result.
            if (!rejection.Result && !includePassed)
            {
                statistics.IncrementLinksNotMatchingKeywordRule();
                return rejection;
            }
            return new RuleResult(true, null);
        }
    }
}
