/*
 * Wraps the generated settings store behind one lazily created shared object. Each property get
 * reads the store again, and each set writes back to it. Folder getters fall back to folders under
 * the user's Personal folder and try to create them. Numeric getters replace values of zero or
 * less with defaults. Recent URLs and extensions are kept in the store as JSV text; the two update
 * methods merge new entries in front of stored ones, cap the list at ten and save. Only the theme
 * setter, those update methods and UpdateIfRequired save; other setters change the store in memory
 * until PersistChanges runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using ServiceStack;
using ServiceStack.Text;

namespace Garsalix.Net.NCollector.ConfigurationRepository
{
    public sealed class WebripperConfiguration
    {
        /// <summary>
        /// Shared by all instances; used only to warn when a stored recent list cannot be parsed.
        /// </summary>
        private static ILog Log = Garsalix.Utils.Log.For(typeof(WebripperConfiguration));

        /// <summary>
        /// The three defaults sit side by side under Personal/NCollector. DoNotVerify returns the
        /// path even when the Personal folder does not exist, so building the object does not
        /// depend on it.
        /// </summary>
        private readonly string _defaultDownloadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "NCollector", "Downloads");
        private readonly string _defaultProjectsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "NCollector", "Projects");
        private readonly string _defaultProvidersFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "NCollector", "SearchProviders");
        private readonly string _applicationPath;

        /// <summary>
        /// Created on the first read of Instance and reused afterwards.
        /// </summary>
        private static WebripperConfiguration _instance;
        /// <summary>
        /// Each backing field is overwritten from the store on every get, so it only holds the last
        /// value read or written; the store stays the source of truth.
        /// </summary>
        private string _downloadsFolder;
        private string _projectsFolder;
        private int _concurrentThreads;
        private int _downloadTimeOut;
        private bool _reportOnExceptions;
        private Themes _selectedTheme;
        private string _providersFolder;
        private string _proxyHost;
        private int _proxyPort;
        private string _proxyUser;
        private string _proxyPassword;

        /// <summary>
        /// Private so that Instance is the only way to obtain an object.
        /// </summary>
        private WebripperConfiguration()
        {
            // The program's own folder, also when started as "dotnet ncconsole.dll". It ends with a
            // separator so that callers can concatenate a file name directly.
            _applicationPath = AppContext.BaseDirectory;
        }

        public string ApplicationPath
        {
            get
            {
                return _applicationPath;
            }
        }

        /// <summary>
        /// Kept in the store as a short and cast to Themes on read. The setter saves at once,
        /// unlike the folder, number and proxy setters.
        /// </summary>
        public Themes SelectedUiTheme
        {
            get
			{ 
                _selectedTheme = (Themes)WebripperSettings.Default.SelectedTheme;
                return _selectedTheme;
            }
            set
            {
                _selectedTheme = value;
                WebripperSettings.Default.SelectedTheme = (short)_selectedTheme;
                PersistChanges();
            }
        }

        /// <summary>
        /// An empty stored value means the default path. A missing folder is created on read, so
        /// this getter can touch the file system. The fallback path is returned but never written
        /// to the store.
        /// </summary>
        public string DownloadsFolder
        {
            get
            {
                _downloadsFolder = WebripperSettings.Default.DownloadsFolder;
                if(string.IsNullOrEmpty(_downloadsFolder))
                {
                    _downloadsFolder = _defaultDownloadsFolder;
                }

                if (!Directory.Exists(_downloadsFolder))
                {
                    try
                    { 
                        Directory.CreateDirectory(_downloadsFolder);
                    }
                    catch
                    {
                        // After a failed create, the default folder is used, and created when
                        // missing.
                        _downloadsFolder = _defaultDownloadsFolder;
                        // This create is not caught, so a second failure reaches the caller of the
                        // getter.
                        Directory.CreateDirectory(_downloadsFolder);
                    }
                }

                return _downloadsFolder;
            }
            // Stores the path without checking, creating or saving it; the next get does the
            // checking.
            set
            {
                _downloadsFolder = value;
                WebripperSettings.Default.DownloadsFolder = _downloadsFolder;
            }
        }

        /// <summary>
        /// Same as DownloadsFolder, except that after a failed create the default path is returned
        /// without creating it, so the returned folder may not exist.
        /// </summary>
        public string ProjectsFolder
        {
            get
            {
                _projectsFolder = WebripperSettings.Default.ProjectsFolder;
                if(string.IsNullOrEmpty(_projectsFolder))
                {
                    _projectsFolder = _defaultProjectsFolder;
                }

                if (!Directory.Exists(_projectsFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(_projectsFolder);
                    }
                    catch
                    {
                        _projectsFolder = _defaultProjectsFolder;
                    }
                }

                return _projectsFolder;
            }
            set
            {
                _projectsFolder = value;
                WebripperSettings.Default.ProjectsFolder = _projectsFolder;
            }
        }

        /// <summary>
        /// Same handling as ProjectsFolder: after a failed create the default is returned
        /// uncreated.
        /// </summary>
        public string ProvidersFolder
        {
            get
            {
                _providersFolder = WebripperSettings.Default.ProvidersFolder;
                if(string.IsNullOrEmpty(_providersFolder))
                {
                    _providersFolder = _defaultProvidersFolder;
                }

                if (!Directory.Exists(_providersFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(_providersFolder);
                    }
                    catch
                    {
                        _providersFolder = _defaultProvidersFolder;
                    }
                }

                return _providersFolder;
            }
            set
            {
                _providersFolder = value;
                WebripperSettings.Default.ProvidersFolder = _providersFolder;
            }
        }

        public int ConcurrentThreads
        {
            get
            {
                _concurrentThreads = WebripperSettings.Default.ConcurrentThreads;
                if(_concurrentThreads <= 0)
                {
                    // Goes through the setter, so 20 lands in both the field and the store
                    // (unsaved). For example, a stored -3 is replaced and the getter returns 20.
                    ConcurrentThreads = 20;
                }
                return _concurrentThreads;    
            }
            set
            {
                _concurrentThreads = value;
                WebripperSettings.Default.ConcurrentThreads = _concurrentThreads;
            }
        }

        public int DownloadTimeOut
        {
            get
            {
                _downloadTimeOut = WebripperSettings.Default.DownloadTimeOut;
                if(_downloadTimeOut <= 0)
                {
                    // Same replacement as ConcurrentThreads: a stored 0 becomes 60 in the field
                    // and the store, and 60 is returned.
                    DownloadTimeOut = 60;
                }
                return _downloadTimeOut;
            }
            set
            {
                _downloadTimeOut = value;
                WebripperSettings.Default.DownloadTimeOut = _downloadTimeOut;
            }
        }

        /// <summary>
        /// Parses the JSV text on every read. Empty text and a parse failure both give an empty
        /// sequence. The unparseable text stays in the store until UpdateRecentUrls overwrites it.
        /// </summary>
        public IEnumerable<RecentUrl> RecentUrls
        {
            get
            {
                List<RecentUrl> recentUrls = null;
                if (!string.IsNullOrEmpty(WebripperSettings.Default.RecentUrls))
                {
                    try
                    {
                        recentUrls = WebripperSettings.Default.RecentUrls.FromJsv<List<RecentUrl>>();
                    }
                    catch (Exception ex)
                    {
                        Log.WarningMessage("The collection of recent urls is in an invalid format which probably indicates an updated version of the application. Ignoring.", ex);
                    }
                }

                // Never null, so callers can enumerate the result directly.
                return recentUrls ?? Enumerable.Empty<RecentUrl>();
            }
        }

        /// <summary>
        /// Same handling as RecentUrls, applied to the RecentExtensions text.
        /// </summary>
        public IEnumerable<RecentExtension> RecentExtensions
        {
            get
            {
                List<RecentExtension> recentExtensions = null;
                if (!string.IsNullOrEmpty(WebripperSettings.Default.RecentExtensions))
                {
                    try
                    {
                        recentExtensions = WebripperSettings.Default.RecentExtensions.FromJsv<List<RecentExtension>>();
                    }
                    catch (Exception ex)
                    {
                        Log.WarningMessage("The collection of recent extensions is in an invalid format which probably indicates an updated version of the application. Ignoring.", ex);
                    }
                }

                return recentExtensions ?? Enumerable.Empty<RecentExtension>();
            }
        }

        /// <summary>
        /// Splitting on ';' keeps empty entries, so a trailing semicolon adds an empty string. The
        /// default ".jpg;.jpeg;.tif;.tiff" gives four entries. Each read returns a new array.
        /// </summary>
        public string[] PhotoExtensions
        {
            get
            {
                return WebripperSettings.Default.PhotoExtensions.Split(';');
            }
        }

        public string[] ImageExtensions
        {
            get
            {
                return WebripperSettings.Default.ImageExtensions.Split(';');
            }
        }

        public string[] VideoExtensions
        {
            get
            {
                return WebripperSettings.Default.VideoExtensions.Split(';');
            }
        }

        public string[] DocumentExtensions
        {
            get
            {
                return WebripperSettings.Default.DocumentExtensions.Split(';');
            }
        }

        public string[] AudioExtensions
        {
            get
            {
                return WebripperSettings.Default.AudioExtensions.Split(';');
            }
        }

        public static WebripperConfiguration Instance
        {
            get { return _instance ?? (_instance = new WebripperConfiguration()); }
        }

        /// <summary>
        /// UpdateRequired defaults to True, so the first call on a fresh settings file runs
        /// Upgrade, which copies values kept for a previous application version. The flag is then
        /// cleared and saved, so later calls do nothing.
        /// </summary>
        public static void UpdateIfRequired()
        {
            if(WebripperSettings.Default.UpdateRequired)
            {
                WebripperSettings.Default.Upgrade();
                WebripperSettings.Default.UpdateRequired = false;
                WebripperSettings.Default.Save();
            }
        }

        public bool ReportOnExceptions
        {
            get
            {
                _reportOnExceptions = WebripperSettings.Default.ReportOnExceptions;
                return _reportOnExceptions;
            }
            set
            {
                _reportOnExceptions = value;
                WebripperSettings.Default.ReportOnExceptions = _reportOnExceptions;
            }
        }

        /// <summary>
        /// The proxy setters write without saving. Proxy reads these values back through the
        /// getters.
        /// </summary>
        public string ProxyHost
        {
            get
            {
                _proxyHost = WebripperSettings.Default.ProxyHost;
                return _proxyHost;
            }
            set
            {
                _proxyHost = value;
                WebripperSettings.Default.ProxyHost = _proxyHost;
            }
        }

        public int ProxyPort
        {
            get
            {
                _proxyPort = WebripperSettings.Default.ProxyPort;
                return _proxyPort;
            }
            set
            {
                _proxyPort = value;
                WebripperSettings.Default.ProxyPort = _proxyPort;
            }
        }

        public string ProxyUser
        {
            get
            {
                _proxyUser = WebripperSettings.Default.ProxyUser;
                return _proxyUser;
            }
            set
            {
                _proxyUser = value;
                WebripperSettings.Default.ProxyUser = _proxyUser;
            }
        }

        public string ProxyPassword
        {
            get
            {
                _proxyPassword = WebripperSettings.Default.ProxyPassword;
                return _proxyPassword;
            }
            set
            {
                _proxyPassword = value;
                WebripperSettings.Default.ProxyPassword = _proxyPassword;
            }
        }

        /// <summary>
        /// Replaced on every Proxy read that has a host. The initial empty WebProxy is never
        /// returned, because an empty host returns null first.
        /// </summary>
        private WebProxy _proxy = new WebProxy();

        /// <summary>
        /// Builds a new WebProxy from the stored host and port on each read. Null means no proxy:
        /// either no host is set, or construction threw and the exception was swallowed.
        /// Credentials are attached even when the user name is empty.
        /// </summary>
        public WebProxy Proxy
        {
            get
            {
                try
                {
                    if(string.IsNullOrEmpty(ProxyHost))
                    {
                        return null;
                    }

                    _proxy = new WebProxy(ProxyHost, ProxyPort)
                        {
                            Credentials = new NetworkCredential(ProxyUser, ProxyPassword)
                        };
                }
                catch (Exception)
                {
                    _proxy = null;
                }

                return _proxy;
            }
        }

        /// <summary>
        /// Builds a list of at most ten entries. The given URLs come first, in order, each stamped
        /// with the current time. Stored entries follow, newest first. Example: three new URLs and
        /// twelve stored ones, one of which repeats a new URL, give the three new ones plus the
        /// seven newest other stored ones. The result replaces the stored text and is saved.
        /// </summary>
        public void UpdateRecentUrls(IEnumerable<String> newUrls)
        {
            var i = 0;
            var newRecentUrls = new List<RecentUrl>();
            foreach (var newUrl in newUrls)
            {
                // Inputs beyond the tenth are ignored. Duplicates among the given URLs are not
                // removed, so they can use up places.
                if (i == 10)
                {
                    break;
                }
                newRecentUrls.Add(new RecentUrl(newUrl,DateTime.Now)); 
                i++;
            }

            // i counts every entry added so far, new and stored, so the two loops share the cap of
            // ten.
            foreach (var recentUrl in RecentUrls.OrderByDescending(stored => stored.LastUsage))
            {
                if (i == 10)
                {
                    break;
                }
                // The search covers the whole list built so far, so duplicates among stored
                // entries are dropped too. A new entry wins over a stored one and keeps its fresh
                // timestamp.
                if (newRecentUrls.Find(added => added.Url.Equals(recentUrl.Url, StringComparison.OrdinalIgnoreCase)) != null) continue;

                newRecentUrls.Add(recentUrl);
                i++;
            }

            WebripperSettings.Default.RecentUrls = newRecentUrls.ToJsv();
            PersistChanges();
        }

        /// <summary>
        /// Same merge as UpdateRecentUrls, but extensions are matched with a case-sensitive ordinal
        /// comparison. New values are lower-cased by RecentExtension, so ".JPG" passed here matches
        /// a stored ".jpg". A null in newExtensions throws ArgumentNullException from the
        /// RecentExtension constructor.
        /// </summary>
        public void UpdateRecentExtensions(IEnumerable<String> newExtensions)
        {
            var i = 0;
            var newRecentExtensions = new List<RecentExtension>();
            foreach (var newExtension in newExtensions)
            {
                if (i == 10)
                {
                    break;
                }
                newRecentExtensions.Add(new RecentExtension(newExtension, DateTime.Now));
                i++;
            }

            foreach (var recentExtension in RecentExtensions.OrderByDescending(stored => stored.LastUsage))
            {
                if (i == 10)
                {
                    break;
                }
                if (newRecentExtensions.Find(added => added.Extension.Equals(recentExtension.Extension, StringComparison.Ordinal)) != null) continue;

                newRecentExtensions.Add(recentExtension);
                i++;
            }

            WebripperSettings.Default.RecentExtensions = newRecentExtensions.ToJsv();
            PersistChanges();
        }

        /// <summary>
        /// Saves the whole store, including values changed earlier by setters that do not save. It
        /// always returns true; a failure in Save surfaces as an exception.
        /// </summary>
        public bool PersistChanges()
        {
            WebripperSettings.Default.Save();
            return true;
        }

        public bool LoggerEnabled
        {
            get
            {
                _loggerEnabled = WebripperSettings.Default.LoggerEnabled;
                return _loggerEnabled;
            }
            set
            {
                _loggerEnabled = value;
                WebripperSettings.Default.LoggerEnabled = _loggerEnabled;
            }
        }

        /// <summary>
        /// Backing field for LoggerEnabled, refreshed from the store on every get like the others.
        /// </summary>
        private bool _loggerEnabled;
    }

    /// <summary>
    /// Plain data kept in the RecentUrls JSV text. LastUsage decides which stored entries survive
    /// the cap of ten.
    /// </summary>
    public class RecentUrl
    {
        public RecentUrl()
        {
        }

        public RecentUrl(string url, DateTime lastUsage)
        {
            Url = url;
            LastUsage = lastUsage;
        }

        public DateTime LastUsage { get; set; }

        public String Url { get; set; }
    }

    public class RecentExtension
    {
        public RecentExtension()
        {
        }

        public RecentExtension(string extension,DateTime lastUsage)
        {
            // Checked before the Extension setter runs, so a null argument gives
            // ArgumentNullException instead of the NullReferenceException that ToLower would
            // throw.
            if (extension == null) throw new ArgumentNullException("extension");
            Extension = extension;
            LastUsage = lastUsage;
        }

        private string _extension;
        public String Extension
        {
            get
            {
                return _extension;
            }
            set
            {
                // Lower-cased with the invariant culture, so ".JPG" becomes ".jpg" whatever the
                // current culture is.
                _extension = value.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public DateTime LastUsage { get; set; }

        /// <summary>
        /// Left out of XML serialization, since it only mirrors Extension.
        /// </summary>
        [XmlIgnore]
        public string Display
        {
            get
            {
                return Extension;
            }
        }
    }
}
