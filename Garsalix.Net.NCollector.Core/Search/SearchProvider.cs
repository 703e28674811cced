using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core.Search
{
    /// <summary>
    /// Defines configuration data structure for url access to search engines
    /// </summary>
    public class SearchProvider
    {
        private readonly List<SearchProviderLevelExpression> _levelLinkExpressions = new List<SearchProviderLevelExpression>();

        private readonly List<HtmlFilter> _parseFilters = new List<HtmlFilter>();

        private readonly List<LinkTransformer> _linkTransformers = new List<LinkTransformer>();

        private List<string> _extensions;

        private List<string> _queryUrls;

        /// <summary>
        /// Gets or sets the name of the provider.
        /// </summary>
        public string ProviderName { get; set; }

        /// <summary>
        /// Gets or sets the query urls to be used for the given search engine.
        /// Thereby one must use the magic token [SEARCHQUERY] to inject the query string for
        /// the search expression.
        /// </summary>
        public List<string> QueryUrls
        {
            get
            {
                // Lazily created, so the getter never returns null, even after null was assigned.
                return _queryUrls ?? (_queryUrls = new List<string>());
            }

            set
            {
                _queryUrls = value;
            }
        }

        /// <summary>
        /// Gets the list of extensions.
        /// </summary>
        public List<string> Extensions
        {
            get
            {
                return _extensions ?? (_extensions = new List<string>());
            }

            set
            {
                _extensions = value;
            }
        }

        /// <summary>
        /// Gets or sets the levels.
        /// </summary>
        public int Levels { get; set; }

        /// <summary>
        /// Gets the list of LevelLinkExpressions.
        /// </summary>
        public List<SearchProviderLevelExpression> LevelLinkExpressions
        {
            get
            {
                return _levelLinkExpressions;
            }
        }

        /// <summary>
        /// Gets the filters used for parsing search engine results.
        /// </summary>
        public List<HtmlFilter> ParseFilters
        {
            get
            {
                return _parseFilters;
            }
        }

        /// <summary>
        /// Gets the list of link transformers.
        /// </summary>
        public List<LinkTransformer> LinkTransformers
        {
            get
            {
                return _linkTransformers;
            }
        }

        /// <summary>
        /// Gets or sets the minimum width.
        /// </summary>
        public int MinWidth { get; set; }

        /// <summary>
        /// Gets or sets the minimum height.
        /// </summary>
        public int MinHeight { get; set; }

        /// <summary>
        /// Gets or sets the minimum size.
        /// </summary>
        public int MinSize { get; set; }

        /// <summary>
        /// Gets or sets the user agent.
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// Gets or sets the safe on.
        /// </summary>
        public string SafeOn { get; set; }

        /// <summary>
        /// Gets or sets the safe off.
        /// </summary>
        public string SafeOff { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is safe mode supported.
        /// </summary>
        public bool IsSafeModeSupported { get; set; }

        /// <summary>
        /// Returns true if the given search providers are the same.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns></returns>
        public bool Equals(SearchProvider other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Equality depends only on ProviderName; providers with the same name but different
            // urls compare equal. Two null names count as equal.
            return Equals(other.ProviderName, ProviderName);
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        /// true if the current object is equal to the <paramref name="obj"/> parameter; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare to the current object.</param>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact type must match, so an instance of a derived type never equals a
            // SearchProvider.
            if (obj.GetType() != typeof(SearchProvider))
            {
                return false;
            }

            return Equals((SearchProvider)obj);
        }

        /// <summary>
        /// Serves as the default hash function.
        /// </summary>
        /// <returns>
        /// A hash code for the current object.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash uses only ProviderName so that it agrees with Equals. A null name hashes to
            // 0.
            if (ProviderName == null)
            {
                return 0;
            }

            return ProviderName.GetHashCode();
        }

        /// <summary>
        /// This method applies the search provider configuration to the given project schema.
        /// So the new properties introduced need to be copied as well to the project schema to be used.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        public void ConfigureProject(ProjectSchema configuration)
        {
            // The parameter values are read into a list once, so the count checked below is known
            // and the values are not enumerated again for every query url.
            List<ProjectParameter> searchQueries = configuration.GetParameters("[SEARCHQUERY]").ToList();

            // Any existing start urls are removed. The project ends with one url per search query
            // per query url, for example 2 queries × 3 query urls = 6 urls. With no search query
            // parameters, the project has no urls at all.
            configuration.Urls.Clear();

            foreach (ProjectParameter parameter in searchQueries)
            {
                foreach (string queryUrl in QueryUrls)
                {
                    // The placeholder replaced here is [SEARCHQUERY]. Spaces become '+', so "red
                    // car" is injected as "red+car".
                    var url = queryUrl.Replace("[SEARCHQUERY]", parameter.Value.Replace(' ', '+'));

                    if (url.Contains("[SAFEMODEFLAG]"))
                    {
                        // SafeOn and SafeOff default to "on" and "off" when the provider file does
                        // not set them.
                        url = url.Replace("[SAFEMODEFLAG]", configuration.SafeMode ? SafeOn : SafeOff);
                    }

                    UrlDefinition urlDefinition = configuration.AddUrl(url);
                    // Each query gets its own target directory, named after the raw query value
                    // with spaces kept, but only when there is more than one query.
                    if (searchQueries.Count > 1)
                    {
                        urlDefinition.RelativeTargetDirectory = parameter.Value;
                    }
                }
            }

            configuration.LevelLimit = Levels;

            // The provider's extensions replace the project's; the null check lets a project
            // without an extension list still receive them.
            configuration.DownloaderOptions.Extensions?.Clear();
            Extensions.ForEach(extensionName =>
                                   {
                                       configuration.DownloaderOptions.AddExtension(extensionName);
                                   });

            // The project gets the provider's own list instances, so later changes to the
            // provider's lists also show up in the project.
            configuration.HtmlFilters = ParseFilters;
            configuration.LinkTransformers = LinkTransformers;

            // An empty or missing provider user agent leaves the project's user agent unchanged.
            if (!string.IsNullOrEmpty(UserAgent))
            {
                configuration.UserAgent = UserAgent;
            }

            // This is set to true for every provider, whatever the provider file contains.
            configuration.DownloaderOptions.IgnoreLevelLimitForMatchingExtensions = true;

            configuration.ParserOptions.ParseOnlyHtmlText();

            // Existing keyword filters are dropped first. A provider without level expressions
            // therefore leaves the project with no keyword filters.
            configuration.KeywordFilters?.Clear();

            if (LevelLinkExpressions != null && LevelLinkExpressions.Count > 0)
            {
                foreach (SearchProviderLevelExpression levelLinkExpression in LevelLinkExpressions)
                {
                    // Each expression becomes an include filter on the whole url, limited to its
                    // single level. The level is formatted with the invariant culture so the range
                    // text does not depend on machine settings.
                    configuration.AddKeywordFilter(new KeywordFilter
                                                       {
                                                           Keyword = levelLinkExpression.KeywordExpression,
                                                           FilterMode = UrlMode.All,
                                                           UrlFragment = UrlFragment.Complete,
                                                           IncludeExclude = IncludeExclude.Include,
                                                           LevelRange = LevelRange.Parse(levelLinkExpression.Level.ToString(CultureInfo.InvariantCulture))
                                                       });
                }
            }
        }
    }
}
