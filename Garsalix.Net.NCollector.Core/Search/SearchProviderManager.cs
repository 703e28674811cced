/*
 * Builds SearchProvider objects from XML ".nsp" files found in the application's standard
 * search-provider folder and in the configured custom folder, through one shared instance. Every
 * read of Providers rescans both folders, loads each file independently and keeps the standard
 * providers ahead of the custom ones. A file that cannot be read or parsed is logged and skipped
 * rather than stopping the scan. Validation rules in a file become level-numbered keyword
 * expressions, which ConfigureProject later turns into Include keyword filters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Garsalix.Net.NCollector.ConfigurationRepository;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core.Search
{
    /// <summary>
    /// Manages the access to the given search providers and handles configurations needed for using different
    /// search providers.
    /// </summary>
    public class SearchProviderManager
    {
        private static ILog Log = Garsalix.Utils.Log.For(typeof(SearchProviderManager));

        /// <summary>
        /// Defines the directory where the standard search providers are provided.
        /// </summary>
        public static readonly string _standardProvidersFolder = Path.Combine(WebripperConfiguration.Instance.ApplicationPath, "searchproviders");

        private static SearchProviderManager _instance;

        /// <summary>
        /// Gets the singleton providers manager instance for the application
        /// </summary>
        public static SearchProviderManager Instance
        {
            get
            {
                // Created on first access of Instance and reused afterwards.
                if (_instance == null)
                {
                    _instance = new SearchProviderManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Loads the configured providers for the application
        /// </summary>
        public IList<SearchProvider> Providers
        {
            get
            {
                // No caching: each get re-reads both folders from disk and returns a new list, so
                // edits to provider files show up on the next access.
                return LoadProvidersFromDisk();
            }
        }

        /// <summary>
        /// Method loads providers from all known provider directories.
        /// </summary>
        /// <returns></returns>
        private IList<SearchProvider> LoadProvidersFromDisk()
        {
            var customFolder = WebripperConfiguration.Instance.ProvidersFolder;

            // Standard providers come first and custom ones are appended; the cast holds because
            // LoadProvidersFromFolder builds a List.
            IList<SearchProvider> searchProviders = LoadProvidersFromFolder(_standardProvidersFolder);
            ((List<SearchProvider>)searchProviders).AddRange(LoadProvidersFromFolder(customFolder));
            return searchProviders;
        }

        /// <summary>
        /// Loads Provider configuration from a given folder
        /// </summary>
        /// <param name="providerFolder">The directory containing provider descriptions/configurations</param>
        /// <returns>A list of configuration search providers which can be used by the application</returns>
        private IList<SearchProvider> LoadProvidersFromFolder(string providerFolder)
        {
            // A missing folder is logged as an error and contributes no providers.
            if (!Directory.Exists(providerFolder))
            {
                Log.ErrorMessage($"Search provider folder \"{providerFolder}\" does not exist.");
                return new List<SearchProvider>();
            }

            // Only files with the ".nsp" extension directly inside the folder are read; subfolders
            // are not searched.
            string[] providerFiles = Directory.GetFiles(providerFolder, "*.nsp");
            var searchProviders = new List<SearchProvider>(providerFiles.Length);
            foreach (string providerFile in providerFiles)
            {
                var searchProvider = LoadProviderFromFile(providerFile);
                // Files that fail to load or lack a single provider element come back as null and
                // are left out.
                if (searchProvider != null)
                {
                    searchProviders.Add(searchProvider);
                }
            }

            return searchProviders;
        }

        /// <summary>
        /// Loads the provider from a given file containing a provider configuration.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>a loaded provider</returns>
        private SearchProvider LoadProviderFromFile(string fileName)
        {
            try
            {
                var providerXmlDocument = new XmlDocument();
                // With no resolver, references to external DTDs or entities in the file are not
                // fetched.
                providerXmlDocument.XmlResolver = null;
                providerXmlDocument.Load(fileName);

                var providerElements = providerXmlDocument.GetElementsByTagName("searchprovider");

                // The file must contain exactly one "searchprovider" element anywhere in the
                // document; zero or several make the method return null without logging.
                if (providerElements.Count == 1)
                {
                    var providerElement = providerElements[0] as XmlElement;

                    if (providerElement == null)
                    {
                        return null;
                    }

                    // GetAttribute returns an empty string for a missing attribute and
                    // Convert.ToInt32 throws on it, so a file without "levels", "minwidth",
                    // "minheight" or "minsize" fails as a whole and is logged below.
                    var searchProvider = new SearchProvider
                    {
                        ProviderName = providerElement.GetAttribute("name"),
                        Levels = Convert.ToInt32(providerElement.GetAttribute("levels")),
                        MinWidth = Convert.ToInt32(providerElement.GetAttribute("minwidth")),
                        MinHeight = Convert.ToInt32(providerElement.GetAttribute("minheight")),
                        MinSize = Convert.ToInt32(providerElement.GetAttribute("minsize")),
                        UserAgent = providerElement.GetAttribute("user_agent")
                    };

                    // Missing safe-mode values default to "on" and "off"; ConfigureProject puts
                    // one of them in place of the [SAFEMODEFLAG] token.
                    searchProvider.SafeOn = providerElement.HasAttribute("safeOn") ? providerElement.GetAttribute("safeOn") : "on";
                    searchProvider.SafeOff = providerElement.HasAttribute("safeOff") ? providerElement.GetAttribute("safeOff") : "off";
                    // Missing or unparsable values give false.
                    searchProvider.IsSafeModeSupported = GetBoolValue(providerElement.HasAttribute("safeModeSupported") ? providerElement.GetAttribute("safeModeSupported") : "False");

                    // Only the first "queryurls" element is read; the indexer yields null when
                    // there is none, which GetStringValues turns into an empty list.
                    searchProvider.QueryUrls = new List<string>(
                        GetStringValues(providerElement.GetElementsByTagName("queryurls")[0]));

                    searchProvider.Extensions = new List<string>(
                        GetStringValues(providerElement.GetElementsByTagName("extensions")[0]));

                    var linkTransformers = providerElement.GetElementsByTagName("linkTransformers")[0];

                    if (linkTransformers != null)
                    {
                        // Only element children become transformers; text and comment nodes are
                        // skipped.
                        foreach (var linkTransformer in linkTransformers.ChildNodes)
                        {
                            var linkTransformerElement = linkTransformer as XmlElement;
                            if (linkTransformerElement != null)
                            {
                                var newNsLinkTransformer = new LinkTransformer(
                                    linkTransformerElement.GetAttribute("regex"),
                                    linkTransformerElement.GetAttribute("level"));

                                searchProvider.LinkTransformers.Add(newNsLinkTransformer);
                            }
                        }
                    }

                    var filterRules = providerElement.GetElementsByTagName("filterRules")[0];

                    if (filterRules != null)
                    {
                        foreach (var filterRule in filterRules.ChildNodes)
                        {
                            var filterRuleElement = filterRule as XmlElement;
                            if (filterRuleElement != null)
                            {
                                // Each rule becomes an HtmlFilter targeting external links; its
                                // search mode is changed only when the attribute is exactly
                                // "Generic", letter case included.
                                var filter = new HtmlFilter(filterRuleElement.GetAttribute("xPath"), filterRuleElement.GetAttribute("level"), HtmlFilterTarget.External);
                                var searchMode = filterRuleElement.GetAttribute("searchMode");

                                if ("Generic".Equals(searchMode))
                                {
                                    filter.SearchMode = HtmlFilterSearchMode.Generic;
                                }

                                searchProvider.ParseFilters.Add(filter);
                            }
                        }
                    }

                    var validationRules = providerElement.GetElementsByTagName("validationrules")[0];

                    // Validation rules are numbered from level 2 in document order; an explicit
                    // level resets the counter, so rules without a level, with level="5", and
                    // without a level get levels 2, 5 and 6.
                    int startingLevel = 2;

                    if (validationRules != null)
                    {
                        foreach (var validationRule in validationRules.ChildNodes)
                        {
                            var validationRuleElement = validationRule as XmlElement;
                            if (validationRuleElement != null)
                            {
                                if (validationRuleElement.HasAttribute("level"))
                                {
                                    int parsedLevel;
                                    if (int.TryParse(validationRuleElement.GetAttribute("level"), NumberStyles.Number,
                                                     CultureInfo.InvariantCulture, out parsedLevel))
                                    {
                                        startingLevel = parsedLevel;
                                    }
                                    else
                                    {
                                        // Thrown inside the try block, so it ends up logged at the
                                        // catch below and the provider file is skipped.
                                        throw new SearchProviderConfigurationException(
                                            string.Format("The configured level \"{0}\" could not be parsed to a valid numeric value.",
                                                          validationRuleElement.GetAttribute("level")));
                                    }
                                }

                                searchProvider.LevelLinkExpressions.Add(new SearchProviderLevelExpression()
                                {
                                    KeywordExpression = validationRuleElement.GetAttribute("value"),
                                    Level = startingLevel
                                });
                                startingLevel++;
                            }
                        }
                    }

                    return searchProvider;
                }
            }
            catch (Exception exception)
            {
                // Any failure while reading the file is logged with its name and yields null,
                // letting the remaining files load.
                Log.ErrorMessage("Failed to load search provider from file {0}", exception, fileName);
            }

            return null;
        }

        /// <summary>
        /// Gets the bool value.
        /// </summary>
        /// <param name="attributeValue">The attribute value.</param>
        /// <returns></returns>
        private bool GetBoolValue(string attributeValue)
        {
            // Empty or whitespace-only input gives false; bool.TryParse accepts "true" and "false"
            // in any letter case, and anything else also gives false.
            if (string.IsNullOrWhiteSpace(attributeValue))
            {
                return false;
            }

            bool result;
            if (bool.TryParse(attributeValue, out result))
            {
                return result;
            }

            return false;
        }

        /// <summary>
        /// Gets the string values.
        /// </summary>
        /// <param name="parentElement">The parent element.</param>
        /// <returns></returns>
        private IEnumerable<string> GetStringValues(XmlNode parentElement)
        {
            // Runs lazily; a null parent yields nothing. Each element child contributes its
            // "value" attribute, an empty string when absent, while non-element nodes are skipped.
            if (parentElement == null)
            {
                yield break;
            }

            foreach (var node in parentElement.ChildNodes)
            {
                var valueElement = node as XmlElement;
                if (valueElement != null)
                {
                    yield return valueElement.GetAttribute("value");
                }
            }

            yield break;
        }
    }
}
