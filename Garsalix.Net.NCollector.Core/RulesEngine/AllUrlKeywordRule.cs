using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Defines a all url keyword rule. This rule will be evaluated for all
    /// url/filenames crawled and parsed.
    /// </summary>
    public class AllUrlKeywordRule : UrlKeywordRule
    {
        /// <summary>
        /// Initializes a new instance of the AllUrlKeywordRule class.
        /// </summary>
        public AllUrlKeywordRule(NCollectorStudio.ProjectSchema.v01.KeywordFilter keywordFilter)
            : base(keywordFilter)
        {
        }

        /// <summary>
        /// Called when [header read].
        /// </summary>
        /// <param name="webripperSpider"></param>
        /// <param name="statistics"></param>
        /// <param name="webripperLink"></param>
        /// <returns></returns>
        public override RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            // This rule does its check when the url is resolved, before any request, so it passes
            // here.
            return new RuleResult(true, null);
        }

        /// <summary>
        /// Called when [URL resolved].
        /// </summary>
        /// <param name="webripperSpider">The webripper spider.</param>
        /// <param name="statistics"></param>
        /// <param name="sessionLink">The session link.</param>
        /// <returns></returns>
        public override RuleResult OnUrlResolved(WebripperSpider webripperSpider, SpiderStatistics statistics, SessionLink sessionLink)
        {
            // The whole request uri, including query string, is checked for every link, pages
            // included, at the link's session level.
            return EvaluateRule(sessionLink.RequestUri, sessionLink.Level);
        }
    }
}
