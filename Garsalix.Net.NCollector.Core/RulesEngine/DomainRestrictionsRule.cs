/*
 * Decides, when a link's URL is resolved, whether its host and folder path fall within the
 * configured domain restrictions, while the header-read and chunk-downloaded hooks accept every
 * link. The URL is split into a host and a folder path, embedded links see only the restrictions
 * enabled for embedded URLs, and the first restriction whose level range and expression both match
 * decides: Include accepts, anything else rejects. When nothing matches, the link is accepted only
 * if every considered restriction is an Exclude rule. Each rejection increments the
 * domain-restriction counter in the spider statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garsalix.Net.NCollector.Core.Spider;
using NCollectorStudio.ProjectSchema.v01;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Defines a pre download url analyzer which evaluates whether the url can be accepted or not.
    /// The decision is made based on the provided domain restrictions.
    /// </summary>
    public class DomainRestrictionsRule : IFilterRule
    {
        /// <summary>
        /// Held by reference as passed in; order matters because the first matching entry wins.
        /// </summary>
        private readonly List<DomainRestriction> _domainRestrictions;

        /// <summary>
        /// Initializes a new instance of the DomainRestrictionsRule class.
        /// </summary>
        public DomainRestrictionsRule(List<DomainRestriction> domainRestrictions)
        {
            _domainRestrictions = domainRestrictions;
        }

        /// <summary>
        /// Called when [header read].
        /// </summary>
        /// <param name="webripperSpider">The webripper spider.</param>
        /// <param name="statistics"></param>
        /// <param name="webripperLink">The webripper link.</param>
        /// <returns></returns>
        public RuleResult OnHeaderRead(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink)
        {
            // Accepts every link, since this rule acts only when a URL is resolved.
            return new RuleResult(true, null);
        }

        /// <summary>
        /// Called when [URL resolved].
        /// </summary>
        /// <param name="webripperSpider">The webripper spider.</param>
        /// <param name="statistics"></param>
        /// <param name="sessionLink">The session link.</param>
        /// <returns></returns>
        public RuleResult OnUrlResolved(WebripperSpider webripperSpider, SpiderStatistics statistics, SessionLink sessionLink)
        {
            string folderPath;
            string hostName;
            bool restrictionMatch = false;

            // Local alias so the embedded-link filter below can replace the working list without
            // altering the field.
            var restrictions = _domainRestrictions;

            try
            {
                // Only ArgumentOutOfRangeException and InvalidOperationException from this parsing
                // are turned into a rejection; any other exception is rethrown to the caller.
                var uri = new Uri(sessionLink.RequestUri);
                hostName = uri.Host;

                if (uri.Segments.Length > 0 && uri.Segments[uri.Segments.Length - 1].IndexOf('.') > 0)
                {
                    folderPath = string.Join("", uri.Segments.Take(uri.Segments.Length - 1));
                }
                else
                {
                    folderPath = string.Join("", uri.Segments);
                }
            }
            catch (Exception exception)
            {
                if (exception is ArgumentOutOfRangeException || exception is InvalidOperationException)
                {
                    statistics.IncrementLinksIgnoredDomainRestrictions();
                    return new RuleResult(false, "Aborted because unable to resolve domain for url");
                }

                throw;
            }

            // Stays false unless an Include restriction matches or every restriction is an Exclude
            // rule; false at the end means rejection.
            var includeByDefault = false;

            // When we have an embedded URL only use Restrictions that are marked for EmbeddedUrls.
            if (sessionLink.IsEmbedded)
            {
                restrictions = restrictions.Where(restriction => restriction.EnabledForEmbedded).ToList();

                // An embedded link with no embedded-enabled restrictions is accepted outright.
                if (!restrictions.Any())
                {
                    return new RuleResult(true, null);
                }
            }

            foreach (var domainRestriction in restrictions)
            {
                // Restrictions with an empty expression, or whose level range rejects the link's
                // level, are skipped here, yet still count in the all-Exclude check after the
                // loop.
                if (!string.IsNullOrEmpty(domainRestriction.UriExpression))
                {
                    if (domainRestriction.Level.IsWithin(sessionLink.Level))
                    {
                        var matching = false;
                        // A leading '*' selects suffix matching against the parent domain; any
                        // other expression must be a prefix of host plus folder path.
                        if (domainRestriction.UriExpression.Length > 0 && domainRestriction.UriExpression[0] == '*')
                        {
                            // TrimStart removes every leading '*' and '.', so "*.example.com"
                            // becomes "example.com".
                            var suffixToMatch = domainRestriction.UriExpression.TrimStart(new[] { '*', '.' });
                            var hostNameSegments = hostName.Split('.');
                            var parentDomain = hostName;

                            // The first label is dropped only when the host has more than two
                            // labels: "img.example.com" gives "example.com", while "example.com"
                            // stays as is.
                            if (hostNameSegments.Length > 2)
                            {
                                parentDomain = string.Join(".", hostNameSegments, 1, hostNameSegments.Length - 1);
                            }

                            // With suffix "example.com", host "a.b.example.com" has parent
                            // "b.example.com", which ends with ".example.com" and matches.
                            if (parentDomain.Equals(suffixToMatch, StringComparison.OrdinalIgnoreCase) ||
                                parentDomain.EndsWith("." + suffixToMatch))
                            {
                                matching = true;
                            }
                            else
                            {
                                if (folderPath.Length > 1)
                                {
                                    if ((parentDomain + folderPath).Contains(suffixToMatch))
                                    {
                                        matching = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if ((hostName + folderPath).StartsWith(domainRestriction.UriExpression, StringComparison.OrdinalIgnoreCase))
                            {
                                matching = true;
                            }
                        }

                        if (matching)
                        {
                            restrictionMatch = true;
                            // The first match ends the loop; a non-Include match leaves
                            // includeByDefault false, so the link is rejected even if a later
                            // restriction would include it.
                            if (domainRestriction.IncludeExclude != IncludeExclude.Include)
                            {
                                break;
                            }

                            includeByDefault = true;
                            break;
                        }
                    }
                }
            }

            // Without a match the link passes only if all considered restrictions are Exclude
            // rules; an empty list also passes because All is true when there are no elements.
            if (!restrictionMatch)
            {
                // check, whether all were only exclude rules, so all urls will be accepted by default
                if (restrictions.All(restriction => restriction.IncludeExclude == IncludeExclude.Exclude))
                {
                    includeByDefault = true;
                }
            }

            if (!includeByDefault)
            {
                statistics.IncrementLinksIgnoredDomainRestrictions();
                return new RuleResult(false, "Aborted because of domain restrictions");
            }

            return new RuleResult(true, null);
        }

        /// <summary>
        /// Called when [chunk downloaded].
        /// </summary>
        /// <param name="webripperSpider">The webripper spider.</param>
        /// <param name="statistics"></param>
        /// <param name="webripperLink">The webripper link.</param>
        /// <param name="downloader"></param>
        /// <returns></returns>
        public RuleResult OnChunkDownloaded(WebripperSpider webripperSpider, SpiderStatistics statistics, WebripperLink webripperLink, Download.IDownloader downloader)
        {
            return new RuleResult(true, null);
        }
    }
}
