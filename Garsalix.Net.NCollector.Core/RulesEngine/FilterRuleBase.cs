using Garsalix.Net.Download;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Defines a base class from which all rules should be derived
    /// </summary>
    public class FilterRuleBase : IFilterRule
    {
        /// <summary>
        /// Called when [header read].
        /// </summary>
        /// <param name="webripperSpider">The webripper spider.</param>
        /// <param name="statistics"></param>
        /// <param name="webripperLink">The webripper link.</param>
        /// <returns></returns>
        public virtual RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            // Every stage accepts by default. Subclasses override only the stages they filter, so
            // stages left alone never block a link.
            return new RuleResult(true, null);
        }

        /// <summary>
        /// Called when [URL resolved].
        /// </summary>
        /// <param name="webripperSpider">The webripper spider.</param>
        /// <param name="statistics"></param>
        /// <param name="sessionLink">The session link.</param>
        /// <returns></returns>
        public virtual RuleResult OnUrlResolved(WebripperSpider webripperSpider, SpiderStatistics statistics, SessionLink sessionLink)
        {
            // Accepting by default here lets rules that only check headers or chunks pass every
            // url.
            return new RuleResult(true, null);
        }

        /// <summary>
        /// Called when [chunk downloaded].
        /// </summary>
        /// <param name="webripperSpider">The webripper spider.</param>
        /// <param name="statistics"></param>
        /// <param name="webripperLink">The webripper link.</param>
        /// <param name="downloader"></param>
        public virtual RuleResult OnChunkDownloaded(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink, IDownloader downloader)
        {
            // Accepting by default lets a download go on unless a subclass overrides this stage.
            return new RuleResult(true, null);
        }
    }
}
