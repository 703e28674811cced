/*
 * Fetches each site's robots.txt at most once and parses it into groups of user agents, each with
 * its Allow and Disallow prefixes and crawl delay, then answers whether a URL may be fetched.
 * Groups are cached per scheme and authority in a concurrent dictionary of lazy loads, so callers
 * on many threads share one download per site. A failed or unsuccessful fetch caches an empty
 * list, which allows every URL of that site and gives no delay for the life of the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    /// <summary>
    /// Reads and caches the robots.txt of each host: the Allow and Disallow paths and the
    /// Crawl-delay of the group for the user agent, or of the "*" group.
    /// </summary>
    public sealed class RobotsManager
    {
        private static readonly ILog Log = Garsalix.Utils.Log.For(typeof(RobotsManager));
        /// <summary>
        /// One client serves every fetch; requests time out after 30 seconds.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// GetOrAdd may build more than one Lazy under contention, but only the stored one is ever
        /// evaluated, so Load runs once per site.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<List<RobotsGroup>>> _hosts = new ConcurrentDictionary<string, Lazy<List<RobotsGroup>>>();

        public static RobotsManager Instance { get; } = new RobotsManager();

        /// <summary>
        /// The crawl delay of the host in milliseconds, 0 when none is given.
        /// </summary>
        public int GetCrawlDelay(Uri uri)
        {
            // No user agent is passed, so only the "*" group supplies the delay.
            RobotsGroup group = GetGroup(uri, null);
            return group == null ? 0 : group.CrawlDelay;
        }

        /// <summary>
        /// The longest matching path decides; Allow wins over a Disallow of the same length.
        /// </summary>
        public bool IsAllowed(Uri uri, string userAgent)
        {
            RobotsGroup group = GetGroup(uri, userAgent);
            if (group == null)
            {
                return true;
            }
            string path = uri.PathAndQuery;
            // Empty paths are skipped, so an empty Disallow blocks nothing. Matching is an
            // ordinal, case-sensitive prefix test, and the second sort puts Allow before Disallow.
            // Example: with Disallow "/a" and Allow "/a/b", the path "/a/b/c" matches the longer
            // Allow, so it is allowed.
            var match = group.Rules.Where(rule => rule.Key.Length > 0 && path.StartsWith(rule.Key, StringComparison.Ordinal))
                .OrderByDescending(rule => rule.Key.Length).ThenByDescending(rule => rule.Value).FirstOrDefault();
            // With no matching rule, the default pair has a null key, which means allowed.
            return match.Key == null || match.Value;
        }

        private RobotsGroup GetGroup(Uri uri, string userAgent)
        {
            string site = uri.GetLeftPart(UriPartial.Authority);
            List<RobotsGroup> groups = _hosts.GetOrAdd(site, key => new Lazy<List<RobotsGroup>>(() => Load(key))).Value;
            // A named group wins when its agent appears anywhere in the user agent, with case
            // ignored, so the agent "examplebot" matches "ExampleBot/2.1". Otherwise the "*" group
            // is used, and with neither the result is null. Among several matches, the first
            // listed wins.
            return groups.FirstOrDefault(group => !string.IsNullOrEmpty(userAgent) && group.Agents.Any(agent => agent != "*" && userAgent.IndexOf(agent, StringComparison.OrdinalIgnoreCase) >= 0))
                ?? groups.FirstOrDefault(group => group.Agents.Contains("*"));
        }

        private static List<RobotsGroup> Load(string site)
        {
            var groups = new List<RobotsGroup>();
            string text;
            try
            {
                // Send is synchronous, so the calling thread blocks until the response arrives or
                // the timeout expires.
                using (HttpResponseMessage response = _client.Send(new HttpRequestMessage(HttpMethod.Get, site + "/robots.txt")))
                {
                    // A non-success status, such as a missing file, leaves no groups and so no
                    // restrictions.
                    if (!response.IsSuccessStatusCode)
                    {
                        return groups;
                    }
                    using (var reader = new StreamReader(response.Content.ReadAsStream()))
                    {
                        text = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WarningMessage(string.Format("Unable to read robots.txt of \"{0}\"", site), e);
                return groups;
            }

            RobotsGroup current = null;
            bool readingAgents = false;
            // Splitting on '\n' and trimming also removes the '\r' of CRLF lines; text after '#'
            // is a comment.
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Split('#')[0].Trim();
                int colon = line.IndexOf(':');
                // Lines without a colon, blank ones included, are skipped and do not end a run of
                // User-agent lines.
                if (colon < 0)
                {
                    continue;
                }
                string field = line.Substring(0, colon).Trim().ToLowerInvariant();
                string value = line.Substring(colon + 1).Trim();
                if (field == "user-agent")
                {
                    // Consecutive User-agent lines share one group.
                    if (!readingAgents)
                    {
                        current = new RobotsGroup();
                        groups.Add(current);
                    }
                    current.Agents.Add(value);
                    readingAgents = true;
                    continue;
                }
                // Any other field ends the run of agents, so a later User-agent line starts a new
                // group.
                readingAgents = false;
                // Rules that come before the first User-agent line belong to no group and are
                // dropped.
                if (current == null)
                {
                    continue;
                }
                if (field == "disallow" || field == "allow")
                {
                    // The value keeps its case, because path matching is case-sensitive.
                    current.Rules.Add(new KeyValuePair<string, bool>(value, field == "allow"));
                }
                else if (field == "crawl-delay")
                {
                    double seconds;
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                    {
                        // Seconds are parsed with the invariant culture and stored as
                        // milliseconds: "1.5" gives 1500. An unparsable value leaves the delay
                        // unchanged.
                        current.CrawlDelay = (int)(seconds * 1000);
                    }
                }
            }
            return groups;
        }

        private sealed class RobotsGroup
        {
            public readonly List<string> Agents = new List<string>();
            /// <summary>
            /// Each rule pairs a path prefix with true for Allow and false for Disallow.
            /// </summary>
            public readonly List<KeyValuePair<string, bool>> Rules = new List<KeyValuePair<string, bool>>();
            public int CrawlDelay;
        }
    }
}
