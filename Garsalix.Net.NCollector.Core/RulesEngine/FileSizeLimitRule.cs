using Garsalix.Net.NCollector.Core.Spider;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Defines rule to exclude files from crawling when header file size violates the restrictions set.
    /// This rule uses a pre-check mechanism to identify whether a file to download should be validated or not.
    /// If yes the rule declares an OK return value, if no, link content download will be aborted
    /// and no binary content will be fetched. So massive network traffic is ignored.
    /// </summary>
    public class FileSizeLimitRule : FilterRuleBase
    {
        private static ILog Log = Garsalix.Utils.Log.For(typeof(FileSizeLimitRule));

        /// <summary>
        /// A null bound switches that side of the check off.
        /// </summary>
        private readonly long? _maximumSizeInBytes;
        private readonly long? _minimumSizeInBytes;

        /// <summary>
        /// Initializes a new instance of the FileSizeLimitRule class.
        /// </summary>
        /// <param name="minimumSizeInBytes">The minimum size in bytes.</param>
        /// <param name="maximumSizeInBytes">The maximum size in bytes.</param>
        public FileSizeLimitRule(long? minimumSizeInBytes, long? maximumSizeInBytes)
        {
            _maximumSizeInBytes = maximumSizeInBytes;
            _minimumSizeInBytes = minimumSizeInBytes;
        }

        /// <summary>
        /// Analyzes or an file size on the given webripper link and returns an result
        /// </summary>
        /// <param name="webripperSpider"></param>
        /// <param name="statistics"></param>
        /// <param name="webripperLink"></param>
        /// <returns></returns>
        public override RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            if (webripperLink.Length == -1)
            {
                // File size not known, so we cannot apply the rule
                return new RuleResult(true, null);
            }

            // A zero length passes both checks, so empty files are never rejected here. Both
            // bounds are inclusive: with a minimum of 1024, a length of 1023 is rejected and 1024
            // passes.
            if (webripperLink.Length != 0 && _minimumSizeInBytes != null && (webripperLink.Length < _minimumSizeInBytes.Value))
            {
                Log.InfoMessage(string.Format("File \"{0}\" is below the minimum file size specified \"{1}\".", webripperLink.GetSafeAbsoluteUriString(), _minimumSizeInBytes.Value));
                return new RuleResult(false, string.Format("Aborted because file is below the minimum file size specified \"{0}\"", _minimumSizeInBytes.Value));
            }

            // The decision is made from the header length before any content is fetched, which is
            // why only OnHeaderRead is overridden.
            if (webripperLink.Length != 0 && _maximumSizeInBytes != null && (webripperLink.Length > _maximumSizeInBytes.Value))
            {
                Log.InfoMessage(string.Format("File \"{0}\" is above the maximum file size specified \"{1}\".", webripperLink.GetSafeAbsoluteUriString(), _maximumSizeInBytes.Value));
                return new RuleResult(false, string.Format("Aborted because file is above the maximum file size specified \"{0}\"", _maximumSizeInBytes.Value));
            }

            return new RuleResult(true, null);
        }
    }
}
