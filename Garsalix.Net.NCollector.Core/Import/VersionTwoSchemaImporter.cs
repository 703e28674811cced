/*
 * Converts a legacy project file into a v01 ProjectSchema. Convert reads the file's text and hands
 * it to Parse. When asked to, and when no backup exists yet, Convert then moves the original file
 * aside as a "_20backup" copy and writes the new schema in its place, putting the original back if
 * that save fails. Parse first copies the general limits and the downloader, parser and translator
 * flags. It then adds start addresses with their authentication and domain restrictions, HTML and
 * keyword filters, and last the settings tied to the legacy project's runtime type. Convert logs
 * any exception and returns null, so callers only need to check for null.
 */
using System;
using System.IO;
using System.Linq;
using NCollectorStudio.ProjectSchema.v01;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using ProjectSchema = NCollectorStudio.ProjectSchema;

namespace Garsalix.Net.NCollector.Core.Import
{
    public class VersionTwoSchemaImporter
    {
        private static ILog Log = Utils.Log.For(typeof(VersionTwoSchemaImporter));
        /// <summary>
        /// The backup-and-save step runs only when parsing succeeded and the backup file does not
        /// exist yet. A second conversion of the same path therefore leaves the file on disk alone
        /// but still returns the freshly parsed schema.
        /// </summary>
        public static ProjectSchema.v01.ProjectSchema Convert(string wrpFullPath, bool backupAndSave)
        {
            ProjectSchema.v01.ProjectSchema result = null; // default failure indication
            try
            {
                VersionTwoSchemaImporter importer = new VersionTwoSchemaImporter();
                // The suffix is appended to the whole path, e.g. "C:\p\site.wrp" gives
                // "C:\p\site.wrp_20backup".
                string backupFileName = wrpFullPath + "_20backup";
                string xml = System.IO.File.ReadAllText(wrpFullPath);
                result = importer.Parse(xml);
                if (result != null && backupAndSave && !System.IO.File.Exists(backupFileName))
                {

                    // The original is moved before the new schema is saved, so the legacy content
                    // survives under the backup name while the converted file is written to the
                    // original path.
                    System.IO.File.Move(wrpFullPath, backupFileName);
                    try
                    {
                        result.Save(wrpFullPath);
                    }
                    catch
                    {
                        // The original goes back in place of a project that could not be saved.
                        System.IO.File.Move(backupFileName, wrpFullPath, true);
                        // Rethrowing hands the failure to the outer catch, which logs it and turns
                        // the result into null.
                        throw;
                    }
                }
            }
            catch (Exception exc)
            {
                Log.ErrorMessage(string.Format("An error occurred trying to convert legacy project from location \"{0}\"", wrpFullPath), exc);
                // A schema that was parsed before the failure is discarded, so callers never get a
                // result whose save step failed.
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Returns null when the legacy loader yields no project; otherwise it always returns a
        /// schema. Later assignments overwrite earlier ones to the same option, so the order of the
        /// blocks below decides which legacy flag wins.
        /// </summary>
        public ProjectSchema.v01.ProjectSchema Parse(string source)
        {
            ProjectSchema.v01.ProjectSchema schema = new ProjectSchema.v01.ProjectSchema();

            WebripperProject wripperProjectLegacy = WebripperProject.Load(source);
            if (wripperProjectLegacy == null)
            {
                return null;
            }

            schema.Name = wripperProjectLegacy.ProjectName;
            // In the legacy format zero means no limit, which the schema expresses as null: Levels
            // 0 gives null, Levels 3 gives 3. The page limit follows the same rule.
            schema.LevelLimit = wripperProjectLegacy.Levels == 0 ? (int?)null : wripperProjectLegacy.Levels;
            schema.PageLimit = wripperProjectLegacy.MaxPages == 0 ? (int?)null : wripperProjectLegacy.MaxPages;
            // A legacy project with no user agent gets a fixed default string.
            schema.UserAgent = wripperProjectLegacy.UserAgent ?? "NCollector Studio 1.0";

            schema.DownloaderOptions.UseRobotsTxt = wripperProjectLegacy.UseRobotsTxt;
            schema.DownloaderOptions.UseInlineBrowserDownloader = wripperProjectLegacy.UseInlineBrowserDownloader;
            // The legacy flag for unrestricted embedded links becomes permission to ignore the
            // level limit for links with matching extensions.
            schema.DownloaderOptions.IgnoreLevelLimitForMatchingExtensions = wripperProjectLegacy.TreatEmbeddedLinksAsUnrestricted;

            // A single RemoveJavascript flag drives four options: script links are ignored and
            // scripts are stripped, while script parsing and translating are switched off.
            schema.ParserOptions.Html.IgnoreScriptLinks = wripperProjectLegacy.RemoveJavascript;
            schema.ParserOptions.Javascript.Parse = !wripperProjectLegacy.RemoveJavascript;

            schema.TranslatorOptions.Javascript.Translate = !wripperProjectLegacy.RemoveJavascript;
            schema.TranslatorOptions.Html.RemoveJavascript = wripperProjectLegacy.RemoveJavascript;

            schema.ParserOptions.Html.IgnoreFrameLinks = wripperProjectLegacy.RemoveFrames;
            schema.TranslatorOptions.Html.RemoveFrames = wripperProjectLegacy.RemoveFrames;



            // For each start address, cookie authentication takes precedence over a site
            // credential; an address with neither is added without authentication.
            foreach (string link in wripperProjectLegacy.StartAddresses)
            {
                if (wripperProjectLegacy.UseCookieAuthentication)
                {
                    schema.AddUrl(link, new CookieAuthentication(wripperProjectLegacy.CookieString));
                }
                else if (wripperProjectLegacy.SiteCredential != null)
                {
                    schema.AddUrl(link, new HttpAuthentication(wripperProjectLegacy.SiteCredential.UserName, wripperProjectLegacy.SiteCredential.Password));
                }
                else
                {
                    schema.AddUrl(link);
                }

                // A start address that is not a valid absolute URI is still added above, but the
                // exception is swallowed here, so it gets no domain restriction.
                try
                {
                    Uri uri = new Uri(link);
                    string host = uri.Host;
                    string folderPath;
                    if (uri.Segments.Length > 0 && uri.Segments[uri.Segments.Length - 1].IndexOf('.') > 0)
                    {
                        folderPath = string.Join("", uri.Segments.Take(uri.Segments.Length - 1));
                    }
                    else
                    {
                        folderPath = string.Join("", uri.Segments);
                    }

                    switch (wripperProjectLegacy.ProjectRestriction)
                    {
                        case ProjectRestrictions.DomainOnly:

                            // A three-label host has its first label replaced by a wildcard
                            // ("a.b.com" gives "*.b.com"). A two-label host gets a wildcard prefix
                            // ("b.com" gives "*.b.com"). Hosts with any other number of labels,
                            // such as "a.b.c.com", stay as they are.
                            string domain = host;
                            var segments = host.Split('.');
                            if (segments.Length == 3) // split by dots, if it has 3 then it has at least two levels. e.g. a.b.com
                            {
                                domain = "*" + host.Substring(host.IndexOf(".", StringComparison.Ordinal)); // e.g *.b.com
                            }
                            else if (segments.Length == 2) // e.g a.com
                            {
                                domain = "*." + host;
                            }
                            schema.AddDomainRestriction(new DomainRestriction(domain));
                            break;

                        case ProjectRestrictions.SubdomainOnly:
                            // The restriction is the exact host, so sibling subdomains fall
                            // outside it.
                            schema.AddDomainRestriction(new DomainRestriction(host));
                            break;

                        case ProjectRestrictions.FolderOnly:
                            // Host and folder are concatenated, e.g. "a.b.com" and "/docs/" give
                            // "a.b.com/docs/". Restriction values other than the three cases add
                            // no restriction.
                            schema.AddDomainRestriction(new DomainRestriction(host + folderPath));
                            break;
                    }
                }
                catch (Exception)
                {

                }
            }


            // handle filters
            schema.ParserOptions.Html.ParseEmbeddedJavascript = wripperProjectLegacy.ParseJavascript;
            // This overrides the value derived from RemoveJavascript above, so for script parsing
            // ParseJavascript decides.
            schema.ParserOptions.Javascript.Parse = wripperProjectLegacy.ParseJavascript;

            schema.ParserOptions.Html.ParseEmbeddedCss = wripperProjectLegacy.ParseCss;
            schema.ParserOptions.Css.Parse = wripperProjectLegacy.ParseCss;

            // level starts at zero in xpath documents could start at one and above e.g //div/a[@href='#'] should be written as //div[level=1]/a etc..

            foreach (var parseFilter in wripperProjectLegacy.ParseFilters)
            {
                // The level shifts up by one and is passed as invariant-culture text, so legacy
                // level 0 becomes "1". The XPath is copied unchanged and the filter targets all
                // elements.
                schema.AddHtmlFilter(new HtmlFilter(parseFilter.XPath, (parseFilter.Level + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), HtmlFilterTarget.All));
            }

            foreach (var keywordFilter in wripperProjectLegacy.KeywordFilters)
            {
                var newKeywordFilter = new ProjectSchema.v01.KeywordFilter();

                newKeywordFilter.Keyword = keywordFilter.Keyword;
                // Legacy level 2 becomes range text "3". A filter without a level keeps the new
                // filter's default range.
                if (keywordFilter.Level.HasValue)
                    newKeywordFilter.LevelRange = ProjectSchema.v01.LevelRange.Parse((keywordFilter.Level.Value + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Any type other than Include is treated as Exclude.
                newKeywordFilter.IncludeExclude = keywordFilter.Type == FilterType.Include ? ProjectSchema.v01.IncludeExclude.Include : ProjectSchema.v01.IncludeExclude.Exclude;

                // A legacy fragment type outside the three cases leaves the new filter's default
                // fragment in place. The filter mode below follows the same rule.
                switch (keywordFilter.UrlFragmentType)
                {
                    case UrlFragment.Complete:
                        newKeywordFilter.UrlFragment = ProjectSchema.v01.UrlFragment.Complete;
                        break;
                    case UrlFragment.WithoutFileName:
                        newKeywordFilter.UrlFragment = ProjectSchema.v01.UrlFragment.WithoutFileName;
                        break;
                    case UrlFragment.OnlyFileName:
                        newKeywordFilter.UrlFragment = ProjectSchema.v01.UrlFragment.OnlyFileName;
                        break;
                }

                switch (keywordFilter.UrlFilterType)
                {
                    case UrlType.Downloaded:
                        newKeywordFilter.FilterMode = UrlMode.Downloaded;
                        break;

                    case UrlType.Spidered:
                        newKeywordFilter.FilterMode = UrlMode.Spidered;
                        break;

                    case UrlType.All:
                        newKeywordFilter.FilterMode = UrlMode.All;
                        break;
                }
                schema.AddKeywordFilter(newKeywordFilter);
            }

            // handle project types
            if (wripperProjectLegacy is SearchProject)
            {
                // SearchProject is tested first, and OfflineBrowseProject before its base
                // MirrorProject, because an is-test on a base type also matches derived types.
                // SearchProject derives from FileRipProject, so search projects never reach the
                // file-rip branch below.
                schema.ProjectType = SchemaProjectType.Search;
                var searchProject = (wripperProjectLegacy as SearchProject);
                schema.ProviderName = searchProject.ProviderName;
                // The search phrase is stored as a parameter under the "[SEARCHQUERY]" token.
                schema.AddParameter("[SEARCHQUERY]", searchProject.SearchPhrase);
            }
            else if (wripperProjectLegacy is OfflineBrowseProject)
            {
                schema.ProjectType = SchemaProjectType.OfflineBrowser;
                // The legacy format has no switch for it: an offline-browse project translates
                // its pages, with the frame and script options set above.
                schema.TranslatorOptions.Html.Translate = true;
            }
            else if (wripperProjectLegacy is MirrorProject)
            {
                schema.ProjectType = SchemaProjectType.Mirror;
            }
            else // its the spider project or file rip project
            {
                // This branch covers a plain WebripperProject as well as a FileRipProject; only
                // the latter carries the extra settings copied below.
                schema.ProjectType = SchemaProjectType.Downloader;
                // handle file ripper settings, if any.
                var frProject = wripperProjectLegacy as FileRipProject;
                if (frProject != null) // way of testing if this is filerip project.
                {
                    foreach (string extensionName in frProject.FileRipExtensions)
                    {
                        schema.DownloaderOptions.AddExtension(extensionName);
                    }

                    schema.DownloaderOptions.FlatFolderStructure = frProject.FlatFolderStructure;
                    // A zero dimension means no bound and becomes null. A minimum of 200x0, for
                    // example, gives a minimum width of 200 and no minimum height.
                    schema.SetImageDimensionRestriction(frProject.ImageDimensionMinSize.X == 0 ? (int?)null : frProject.ImageDimensionMinSize.X,
                        frProject.ImageDimensionMinSize.Y == 0 ? (int?)null : frProject.ImageDimensionMinSize.Y,
                        frProject.ImageDimensionMaxSize.X == 0 ? (int?)null : frProject.ImageDimensionMaxSize.X,
                        frProject.ImageDimensionMaxSize.Y == 0 ? (int?)null : frProject.ImageDimensionMaxSize.Y);
                    // File sizes follow the same zero-means-unbounded rule as the dimensions.
                    schema.SetSizeRestriction(frProject.FileRipMinSize == 0 ? (int?)null : frProject.FileRipMinSize,
                        frProject.FileRipMaxSize == 0 ? (int?)null : frProject.FileRipMaxSize);

                    if (frProject.ScanOnlyTextHTMLForLinks)
                    {
                        schema.ParserOptions.ParseOnlyHtmlText();
                    }

                    if (frProject.ExtractOnlyFilesWithRightExtensionAtLastLevel)
                    {
                        // This step needs both a level limit and at least one extension. With
                        // LevelLimit 3, every extension gets the range text "3-".
                        if (schema.LevelLimit.HasValue && schema.DownloaderOptions.HasExtensions())
                        {
                            // set it for all
                            foreach (var extension in schema.DownloaderOptions.Extensions)
                            {
                                extension.Level = ProjectSchema.v01.LevelRange.Parse(schema.LevelLimit.Value + "-");
                            }
                        }
                    }
                }
            }
            schema.EnsureTargetFolder(); // for safety cause it might not exist so we need to target defiunitively to write
            return schema;
        }
    }
}
