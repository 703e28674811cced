using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Defines a keyword rule which will be evaluated during
    /// a downloaded url/file, so only the url of target content will be analyzed, not the url of referal pages.
    /// </summary>
    public class DownloadedUrlKeywordRule : UrlKeywordRule
    {
        /// <summary>
        /// Initializes a new instance of the DownloadedUrlKeywordRule class.
        /// </summary>
        public DownloadedUrlKeywordRule(KeywordFilter keywordFilter)
            : base(keywordFilter)
        {
        }

        /// <summary>
        /// Called when [header read].
        /// </summary>
        /// <param name="webripperSpider">The webripper spider.</param>
        /// <param name="statistics"></param>
        /// <param name="webripperLink">The webripper link.</param>
        /// <returns></returns>
        public override RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            // Only content that no parser handles, judged by mime type, is checked. Pages that can
            // be parsed always pass, so the crawl still follows links through them.
            if (!PluginFactory.Instance.PeekParserAvailable(webripperLink.MimeType))
            {
                return EvaluateRule(webripperLink.RequestUri.AbsoluteUri, webripperLink.Level);
            }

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
            // The mime type is known only after the headers are read, so nothing is decided at url
            // resolution.
            return new RuleResult(true, null);
        }
    }
}
