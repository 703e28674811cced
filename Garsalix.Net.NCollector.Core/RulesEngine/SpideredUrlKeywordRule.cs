using Garsalix.Net.NCollector.Core.Spider;
using Garsalix.Utils.Interfaces;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Keyword rule applied while crawling; only the header stage checks the pattern, the resolved
    /// stage always accepts.
    /// </summary>
    public class SpideredUrlKeywordRule : UrlKeywordRule
    {
        #region Constructors and Destructors

        /// <summary>
        /// Construct an instance of SpideredUrlKeywordRule with the supplied keyword filter. 
        /// </summary>
        /// <param name="keywordFilter">The underlying <see cref="NCollectorStudio.ProjectSchema.v01.KeywordFilter"/>.</param>
        public SpideredUrlKeywordRule(NCollectorStudio.ProjectSchema.v01.KeywordFilter keywordFilter) : base(keywordFilter)
        {
     
        }

        #endregion
        public override RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            // Only content some parser plugin can read is filtered; other mime types always pass,
            // so non-parseable resources are never rejected by keyword.
            if (PluginFactory.Instance.PeekParserAvailable(webripperLink.MimeType))
            {
                // The absolute request uri and the link's crawl depth decide the outcome through
                // the shared Include/Exclude and level-range rules.
                return EvaluateRule(webripperLink.RequestUri.AbsoluteUri, webripperLink.Level);
            }
            return new RuleResult(true, null);
        }

        /// <summary>
        /// The rules engine will invoke this method once a uri has been resolved, at this point all information is available
        /// in the <see cref="SessionLink"/>. 
        /// </summary>
        /// <param name="webripperSpider">The current <see cref="WebripperSpider"/> </param>
        /// <param name="sessionLink">The current sessionlink</param>
        /// <returns>A <see cref="RuleResult"/> specifying wether the url was accepted/rejected and textual information about the outcome</returns>
        public override RuleResult OnUrlResolved(WebripperSpider webripperSpider, SpiderStatistics statistics, SessionLink sessionLink)
        {
            return new RuleResult(true, null);

        }

    }
}
