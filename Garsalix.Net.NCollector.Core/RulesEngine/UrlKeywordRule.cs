/*
 * Matches a URL, or a chosen part of it, against a keyword filter's case-insensitive regular
 * expression and turns the outcome into a rule result, applying the filter only inside its level
 * range; derived rules decide at which crawl hook EvaluateRule runs.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Garsalix.Utils.Interfaces;
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Defines a base rule for url keyword instructions
    /// </summary>
    public abstract class UrlKeywordRule : FilterRuleBase
    {
        private static ILog Log = Garsalix.Utils.Log.For(typeof(UrlKeywordRule));

        private readonly KeywordFilter _keywordFilter;
        /// <summary>
        /// Stays null when the keyword is not a valid pattern; VerifyKeyword then accepts every
        /// URL.
        /// </summary>
        private readonly Regex _regex;

        public UrlKeywordRule(KeywordFilter keywordFilter)
        {
            _keywordFilter = keywordFilter;
            try
            {
                _regex = new Regex(_keywordFilter.Keyword, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            catch (ArgumentException e)
            {
                Log.WarningMessage("The supplied Regex expression is not valid", e);
            }
        }

        public KeywordFilter KeywordFilter
        {
            get { return _keywordFilter; }
        }

        protected RuleResult EvaluateRule(string requestUri, int level)
        {
            // Outside the level range an Include filter rejects and an Exclude filter accepts.
            if (!_keywordFilter.LevelRange.IsWithin(level))
            {
                if (_keywordFilter.IncludeExclude == IncludeExclude.Include)
                {
                    return new RuleResult(false, "Aborted by keyword filter.");
                }
                return new RuleResult(true, null);
            }

            if (VerifyKeyword(requestUri))
            {
                return new RuleResult(true, null);
            }
            return new RuleResult(false, "Aborted by keyword filter.");
        }

        public bool VerifyKeyword(string url)
        {
            if (_regex == null)
            {
                return true;
            }

            string fragment = null;
            if (_keywordFilter.UrlFragment == UrlFragment.Complete)
            {
                fragment = url;
            }
            else if (_keywordFilter.UrlFragment == UrlFragment.WithoutFileName)
            {
                // Applies file-system path rules to the URL string to drop its last segment.
                fragment = Path.GetDirectoryName(url);
            }
            else if (_keywordFilter.UrlFragment == UrlFragment.OnlyFileName)
            {
                // A URL ending in a separator has no file name and is accepted regardless of
                // Include or Exclude.
                if (String.IsNullOrEmpty(Path.GetFileName(url)))
                {
                    return true;
                }
                // Without an extension the fragment stays null, so an Include filter rejects and
                // an Exclude filter accepts.
                if (Path.HasExtension(url))
                {
                    fragment = Path.GetFileNameWithoutExtension(url);
                }
            }

            if (_keywordFilter.IncludeExclude == IncludeExclude.Include)
            {
                return fragment != null && _regex.IsMatch(fragment);
            }

            if (_keywordFilter.IncludeExclude == IncludeExclude.Exclude)
            {
                return !(fragment != null && _regex.IsMatch(fragment));
            }

            // Any other IncludeExclude value accepts.
            return true;
        }
    }
}
