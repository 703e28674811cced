/*
 * Rule contract with three hooks named for reading headers, resolving a URL and downloading a
 * chunk. Each hook receives the spider and its statistics and returns a RuleResult.
 */
using Garsalix.Net.Download;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    public interface IFilterRule
    {
        RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink);
        RuleResult OnUrlResolved(WebripperSpider webripperSpider, SpiderStatistics statistics, SessionLink sessionLink);
        RuleResult OnChunkDownloaded(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink, IDownloader downloader);
    }
}
