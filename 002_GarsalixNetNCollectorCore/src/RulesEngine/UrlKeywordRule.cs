using System.Text.RegularExpressions;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Defines a base rule for url keyword instructions
    /// </summary>
    public abstract class UrlKeywordRule : FilterRuleBase
    {
        private readonly bool _isRegexKeyWord;
        private readonly bool _isLevelRangeFilter;
        private readonly KeywordFilter _keywordFilter;
        private readonly LevelRange _levelRange;
        private readonly string _keyWord;
        private readonly Regex _regularExpression;

        /// <summary>
        /// Initializes a new instance of the UrlKeywordRule class.
        /// </summary>
        protected UrlKeywordRule(KeywordFilter keywordFilter)
        {
            _keywordFilter = keywordFilter;
            // In regex mode, IncludeExclude and the level range are ignored; a link passes only
            // when the pattern matches.
            _isRegexKeyWord = keywordFilter.FilterMode == UrlMode.RegEx;

            if (!_isRegexKeyWord)
            {
                // The keyword and the url are both lowercased, so plain keyword matching ignores
                // case.
                _keyWord = keywordFilter.Keyword.ToLower();
                _isLevelRangeFilter = keywordFilter.IsLevelRangeFilter;

                if (_isLevelRangeFilter)
                {
                    _levelRange = keywordFilter.LevelRange;
                }
            }
            else
            {
                _regularExpression = new Regex(keywordFilter.Keyword, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Analyzes the given file name against the provided level and returns the rule result
        /// </summary>
        /// <param name="fileName">The url/filename to be checked.</param>
        /// <param name="level">The file level.</param>
        /// <returns></returns>
        protected RuleResult EvaluateRule(string fileName, int level)
        {
            if (_isLevelRangeFilter)
            {
                // Outside the level range the filter does not apply and the link passes. Example:
                // a filter limited to level 3 lets every level-2 link through.
                if (!_levelRange.IsWithin(level))
                {
                    return new RuleResult(true, null);
                }
            }

            var lowerCaseFileName = fileName.ToLower();

            if (_isRegexKeyWord)
            {
                Match result = _regularExpression.Match(lowerCaseFileName);

                return !result.Success
                           ? new RuleResult(false, "Aborted by keyword filter.")
                           : new RuleResult(true, null);
            }

            // An include filter rejects a url without the keyword; an exclude filter rejects a url
            // that contains it.
            if ((_keywordFilter.IncludeExclude == IncludeExclude.Include && !lowerCaseFileName.Contains(_keyWord)) ||
                (_keywordFilter.IncludeExclude == IncludeExclude.Exclude && lowerCaseFileName.Contains(_keyWord)))
            {
                return new RuleResult(false, "Aborted by keyword filter.");
            }

            return new RuleResult(true, null);
        }
    }
}
