/*
 * Holds a whole crawl project: its type, limits, start URLs, filters, parameters, and parser,
 * translator and downloader options. It is built fluently or read from disk. Fluent building
 * starts with CreateProjectNamed, then As, With, Using and similar calls change and return the
 * same instance. Load strips the indented text back to JSV. Lists other than Urls stay null until
 * their first Add call, and the Has methods treat null and empty alike. Saving omits translator
 * settings except for offline browser projects, and Validate checks what each project type needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Garsalix.Net.NCollector.ConfigurationRepository;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using NCollectorStudio.ProjectSchema.Extensions;
using ServiceStack.Text;

namespace NCollectorStudio.ProjectSchema.v01
{
    public class ProjectSchema
    {
        /// <summary>
        /// Defaults to 1; the public setter lets deserialization replace it.
        /// </summary>
        private int _schemaVersion = 1;

        private List<UrlDefinition> _urls;
        private string _projectFilename;

        private List<DomainRestriction> _domainRestrictions;
        private List<HtmlFilter> _htmlFilters;
        private List<LinkTransformer> _linkTransformers;
        private List<KeywordFilter> _keywordFilters;
        private List<ProjectParameter> _parameters;

        /// <summary>
        /// Filled on the first GetCacheDirectory call and kept after that.
        /// </summary>
        private string _cacheDirectory;

        private static readonly ILog Log = Garsalix.Utils.Log.For(typeof(ProjectSchema));

        /// <summary>
        /// Creates the three option groups so fluent calls such as ParsingHtml and
        /// ToFlatFolderStructure can reach them without null checks.
        /// </summary>
        public ProjectSchema()
        {
            ParserOptions = new ParserOptions();
            TranslatorOptions = new TranslatorOptions();
            DownloaderOptions = new DownloaderOptions();
        }

        public int SchemaVersion
        {
            get { return _schemaVersion; }
            set { _schemaVersion = value; }
        }

        public SchemaProjectType ProjectType { get; set; }

        public string Name { get; set; }

        public string FavoriteIcon { get; set; }

        public string TargetFolder { get; set; }
        
        public string UserAgent { get; set; }

        public string ProviderName { get; set; }

        public bool PreviewMode { get; set; }

        public bool SafeMode { get; set; }

        /// <summary>
        /// Null means no limit; ExceedsLevelLimit and ExceedsPageLimit treat a null limit as never
        /// exceeded.
        /// </summary>
        public int? LevelLimit { get; set; }

        public int? PageLimit { get; set; }

        public int? DownloadLimit { get; set; }

        /// <summary>
        /// Unlike the other lists, the getter creates an empty list on first read, so reading Urls
        /// never yields null.
        /// </summary>
        public List<UrlDefinition> Urls
        {
            get
            {
                return _urls ?? (_urls = new List<UrlDefinition>());
            }
            set
            {
                _urls = value;
            }
        }

        public string ProjectFilename
        {
            get { return _projectFilename; }
            set { _projectFilename = value; }
        }

        /// <summary>
        /// The setter is private; from outside, entries are added with AddDomainRestriction.
        /// </summary>
        public List<DomainRestriction> DomainRestrictions
        {
            get { return _domainRestrictions; }
            private set { _domainRestrictions = value; }
        }

        public List<LinkTransformer> LinkTransformers
        {
            get { return _linkTransformers; }
            set { _linkTransformers = value; }
        }

        /// <summary>
        /// True only when some transformer's levels include this one; a transformer built without a
        /// level expression matches every level.
        /// </summary>
        public bool HasLinkTransformers(int level)
        {
            return _linkTransformers != null && _linkTransformers.Count > 0 && _linkTransformers.Any(x => x.LevelRange.IsWithin(level));
        }
        
        public List<HtmlFilter> HtmlFilters
        {
            get { return _htmlFilters; }
            set { _htmlFilters = value; }
        }

        public bool HasHtmlFilters()
        {
            return _htmlFilters != null && _htmlFilters.Count > 0;
        }
        
        public List<KeywordFilter> KeywordFilters
        {
            get { return _keywordFilters; }
            set { _keywordFilters = value; }
        }

        public bool HasKeywords()
        {
            return _keywordFilters != null && _keywordFilters.Count > 0;
        }

        public ParserOptions ParserOptions { get; set; }

        public TranslatorOptions TranslatorOptions { get; set; }

        public DownloaderOptions DownloaderOptions { get; set; }

        public List<ProjectParameter> Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        
        public bool IsSearch()
        {
            // Validate uses this to choose between the search checks and the URL checks.
            return ProjectType == SchemaProjectType.Search || ProjectType == SchemaProjectType.SimpleSearch;
        }

        /// <summary>
        /// Strictly greater: with LevelLimit 3, level 3 passes and level 4 exceeds.
        /// </summary>
        public bool ExceedsLevelLimit(int level)
        {
            if (LevelLimit != null)
            {
                return level > LevelLimit.Value;
            }

            return false;
        }

        /// <summary>
        /// Same rule as levels: PageLimit 10 lets page 10 through and stops page 11.
        /// </summary>
        public bool ExceedsPageLimit(int page)
        {
            if (PageLimit != null)
            {
                return page > PageLimit.Value;
            }

            return false;
        }

        /// <summary>
        /// Appends without checking for duplicates and returns the new definition so the caller can
        /// fill in more, such as RelativeTargetDirectory.
        /// </summary>
        public UrlDefinition AddUrl(string url)
        {
            if (_urls == null)
            {
                _urls = new List<UrlDefinition>();
            }

            var urlDefinition = new UrlDefinition {Url = url};
            _urls.Add(urlDefinition);

            return urlDefinition;
        }

        public UrlDefinition AddUrl(string url, HttpAuthentication authentication)
        {
            if (_urls == null)
            {
                _urls = new List<UrlDefinition>();
            }

            var urlDefinition = new UrlDefinition {Url = url, HttpAuthentication = authentication};
            _urls.Add(urlDefinition);

            return urlDefinition;
        }

        public UrlDefinition AddUrl(string url, CookieAuthentication authentication)
        {
            if (_urls == null)
            {
                _urls = new List<UrlDefinition>();
            }

            var urlDefinition = new UrlDefinition {Url = url, CookieAuthentication = authentication};
            _urls.Add(urlDefinition);

            return urlDefinition;
        }

        /// <summary>
        /// Fluent form of AddUrl; the new definition is not returned, only this project.
        /// </summary>
        public ProjectSchema WithUrl(string url)
        {
            AddUrl(url);
            return this;
        }

        public ProjectSchema WithUrl(string url, HttpAuthentication authentication)
        {
            AddUrl(url, authentication);
            return this;
        }

        /// <summary>
        /// Creates the list on first use; duplicates and null entries are appended as given.
        /// </summary>
        public void AddDomainRestriction(DomainRestriction domainRestriction)
        {
            if (_domainRestrictions == null)
            {
                _domainRestrictions = new List<DomainRestriction>();
            }

            _domainRestrictions.Add(domainRestriction);
        }

        public void AddParameter(string name, string value)
        {
            if (_parameters == null)
            {
                _parameters = new List<ProjectParameter>();
            }

            _parameters.Add(new ProjectParameter(name, value));
        }

        public void AddKeywordFilter(KeywordFilter keywordFilter)
        {
            if (_keywordFilters == null)
            {
                _keywordFilters = new List<KeywordFilter>();
            }

            _keywordFilters.Add(keywordFilter);
        }

        public void AddHtmlFilter(HtmlFilter htmlFilter)
        {
            if (_htmlFilters == null)
            {
                _htmlFilters = new List<HtmlFilter>();
            }

            _htmlFilters.Add(htmlFilter);
        }

        /// <summary>
        /// Starting point of the fluent chain; every other option keeps its constructor default.
        /// </summary>
        public static ProjectSchema CreateProjectNamed(string name)
        {
            return new ProjectSchema {Name = name};
        }

        public ProjectSchema As(SchemaProjectType projectType)
        {
            ProjectType = projectType;
            return this;
        }

        public ProjectSchema WithLevelLimit(int levelLimit)
        {
            LevelLimit = levelLimit;
            return this;
        }

        public ProjectSchema WithPageLimit(int pageLimit)
        {
            PageLimit = pageLimit;
            return this;
        }

        public ProjectSchema WithDownloadLimit(int downloadLimit)
        {
            DownloadLimit = downloadLimit;
            return this;
        }

        public ProjectSchema UsingKeywordFilter(KeywordFilter keywordFilter)
        {
            AddKeywordFilter(keywordFilter);
            return this;
        }

        public ProjectSchema UsingHtmlFilter(HtmlFilter htmlFilter)
        {
            AddHtmlFilter(htmlFilter);
            return this;
        }

        /// <summary>
        /// Relies on ParserOptions being non-null, which the constructor ensures but the public
        /// setter can undo.
        /// </summary>
        public ProjectSchema ParsingHtml()
        {
            ParserOptions.Html.Parse = true;
            return this;
        }

        /// <summary>
        /// Save nulls TranslatorOptions and then replaces it with defaults for non offline-browser
        /// projects, so this flag does not survive a save for them.
        /// </summary>
        public ProjectSchema TranslatingHtml()
        {
            TranslatorOptions.Html.Translate = true;
            return this;
        }

        public ProjectSchema ToFlatFolderStructure()
        {
            DownloaderOptions.FlatFolderStructure = true;
            return this;
        }

        /// <summary>
        /// Same steps as Save, but the text is written asynchronously.
        /// </summary>
        public async Task SaveAsync(string fileName)
        {
            // Path.GetDirectoryName returns null for a null or root path, and then nothing is
            // written and ProjectFilename stays unchanged.
            var directoryToCreate = Path.GetDirectoryName(fileName);
            if (directoryToCreate == null)
            {
                return;
            }

            if (!Directory.Exists(directoryToCreate))
            {
                Directory.CreateDirectory(directoryToCreate);
            }

            // Non offline-browser projects drop translator settings so they are not written out;
            // afterwards a fresh default TranslatorOptions replaces them, so earlier translator
            // values are lost in memory too.
            if (ProjectType != SchemaProjectType.OfflineBrowser)
            {
                if (TranslatorOptions != null)
                {
                    TranslatorOptions = null;
                }
            }

            TextWriter tw = new StreamWriter(fileName);

            await tw.WriteAsync(this.Dump());

            tw.Close();


            ProjectFilename = fileName;

            if (TranslatorOptions == null)
            {
                TranslatorOptions = new TranslatorOptions();
            }
        }

        public void Save(string fileName)
        {
            var directoryToCreate = Path.GetDirectoryName(fileName);
            if (directoryToCreate == null)
            {
                return;
            }

            if (!Directory.Exists(directoryToCreate))
            {
                Directory.CreateDirectory(directoryToCreate);
            }

            if (ProjectType != SchemaProjectType.OfflineBrowser)
            {
                if (TranslatorOptions != null)
                {
                    TranslatorOptions = null;
                }
            }

            // The text comes from the Dump extension; Load reads it back through FromFormattedJsv,
            // which removes its formatting.
            TextWriter tw = new StreamWriter(fileName);
            tw.Write(this.Dump());
            tw.Close();


            // Set only after the write, so a failed save leaves the previous name.
            ProjectFilename = fileName;

            // Restores a non-null TranslatorOptions, with every flag false, after the write above.
            if (TranslatorOptions == null)
            {
                TranslatorOptions = new TranslatorOptions();
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the file is missing or when reading, parsing or
        /// target-folder setup fails. Both cases are logged, so callers must check for null.
        /// </summary>
        public static ProjectSchema Load(string fullName)
        {
            if (!File.Exists(fullName))
            {
                Log.ErrorMessage("Unable to load project. {0} not found.", fullName);
                return null;
            }

            ProjectSchema loaded;


            try
            {
                loaded = File.ReadAllText(fullName).FromFormattedJsv<ProjectSchema>();

                // The path comes from where the file was read, not from its contents;
                // EnsureTargetFolder then replaces a missing target folder.
                loaded._projectFilename = fullName;
                loaded.EnsureTargetFolder();
            }
            catch (Exception ex)
            {
                Log.ErrorMessage(string.Format("An error occurred while loading project file \"{0}\"", fullName), ex);
                return null;
            }

            return loaded;
        }

        /// <summary>
        /// Asynchronous Load with the same null-on-failure contract; the reader is disposed before
        /// the path is recorded.
        /// </summary>
        public static async Task<ProjectSchema> LoadAsync(string fullName)
        {
            if (!File.Exists(fullName))
            {
                Log.ErrorMessage("Unable to load project. {0} not found.", fullName);
                return null;
            }

            ProjectSchema retval;

            try
            {
                using (var sr = new StreamReader(fullName))
                {
                    retval = (await sr.ReadToEndAsync()).FromFormattedJsv<ProjectSchema>();
                }

                retval._projectFilename = fullName;
                retval.EnsureTargetFolder();
            }
            catch (Exception ex)
            {
                Log.ErrorMessage(string.Format("An error occurred while loading project file \"{0}\"", fullName), ex);
                return null;
            }
            
            return retval;
        }

        /// <summary>
        /// Only checks and substitutes; the folder is not created here. It runs on every load, so
        /// if a project's target folder no longer exists, the next load points to a default
        /// location.
        /// </summary>
        public void EnsureTargetFolder()
        {
            if (TargetFolder == null || !Directory.Exists(TargetFolder))
            {
                Log.InfoMessage(string.Format("The configured target directory \"{0}\" does not exist, so generating a default instead.", TargetFolder));
                SetDefaultProjectNameAndFolder();
            }
        }

        /// <summary>
        /// An empty Name is first replaced by a 32-digit hexadecimal GUID, and the folder is that
        /// name, passed through FileUtils.ToSafePath, under the configured downloads folder.
        /// </summary>
        private void SetDefaultProjectNameAndFolder()
        {
            if (string.IsNullOrEmpty(Name))
            {
                Name = Guid.NewGuid().ToString("N");
            }

            TargetFolder = Path.Combine(WebripperConfiguration.Instance.DownloadsFolder, FileUtils.ToSafePath(Name));
        }

        /// <summary>
        /// When both bounds are null, the existing restriction is kept rather than cleared.
        /// </summary>
        public void SetSizeRestriction(long? minimumSizeInBytes, long? maximumSizeInBytes)
        {
            if (minimumSizeInBytes != null || maximumSizeInBytes != null)
            {
                DownloaderOptions.SizeRestriction = new DownloadSizeRestriction(minimumSizeInBytes, maximumSizeInBytes);
            }
        }

        /// <summary>
        /// Any one non-null bound is enough to replace the restriction; all null leaves it as it
        /// was.
        /// </summary>
        public void SetImageDimensionRestriction(int? minimumWidth, int? minimumHeight, int? maximumWidth, int? maximumHeight)
        {
            if (minimumWidth != null || maximumWidth != null || minimumHeight != null || maximumHeight != null)
            {
                var restriction = new ImageDimensionRestriction
                {
                    MinimumWidth = minimumWidth,
                    MinimumHeight = minimumHeight,
                    MaximumWidth = maximumWidth,
                    MaximumHeight = maximumHeight
                };

                DownloaderOptions.ImageDimensionRestriction = restriction;
            }
        }

        /// <summary>
        /// Matches names with case-sensitive ordinal equality; the result is a lazy query, so it
        /// reflects the list at enumeration time.
        /// </summary>
        public IEnumerable<ProjectParameter> GetParameters(string name)
        {
            if (_parameters == null)
            {
                return Enumerable.Empty<ProjectParameter>();
            }

            return _parameters.Where(parameter => parameter.Name.Equals(name));
        }

        public bool IsDomainRestricted()
        {
            return _domainRestrictions != null && _domainRestrictions.Count > 0;
        }

        /// <summary>
        /// Returns the first failing check in order. Search projects need a provider name and a
        /// parameter named SEARCH_PARAMETERNAME, whatever its value. Other projects need at least
        /// one URL, and Downloader projects also need an extension.
        /// </summary>
        public ValidateStatus Validate()
        {
            if (IsSearch())
            {
                if (string.IsNullOrEmpty(ProviderName))
                {
                    return ValidateStatus.SearchProviderNotSelected;
                }

                // Parameters may be null, in which case the search phrase counts as missing.
                var searchParameter = Parameters?.FirstOrDefault(parameter => parameter.Name == ProjectParameter.SEARCH_PARAMETERNAME);

                if (searchParameter == null)
                {
                    return ValidateStatus.NoSearchPhrase;
                }
            }
            else
            {
                if (Urls == null || Urls.Count == 0)
                {
                    return ValidateStatus.URLNotSpecified;
                }

                if (ProjectType == SchemaProjectType.Downloader)
                {
                    if (!DownloaderOptions.HasExtensions())
                    {
                        return ValidateStatus.ExtensionsNotSpecified;
                    }
                }
            }

            return ValidateStatus.ProjectOK;
        }

        /// <summary>
        /// The first result is cached, so later changes to TargetFolder are not reflected; a null
        /// TargetFolder makes Path.Combine throw ArgumentNullException.
        /// </summary>
        public string GetCacheDirectory()
        {
            return _cacheDirectory ?? (_cacheDirectory = Path.Combine(TargetFolder, "AwesomiumCache"));
        }
    }

    /// <summary>
    /// Outcomes of Validate; ProjectOK means every check passed.
    /// </summary>
    public enum ValidateStatus
    {
        ProjectOK,
        ProjectTypeNotSpecified,
        URLNotSpecified,
        URLInvalid,
        SublevelsNotSpecified,
        MaxPagesNotSpecified,
        ExtensionsNotSpecified,
        SearchProviderNotSelected,
        NoSearchPhrase
    }
}
