/*
 * Abstract base for a serialized harvest project. It holds start addresses, crawl depth and page
 * limits, a scope restriction, parsing and filter options, cookie settings and site credentials.
 * The static Load method turns an XML string back into a project. It uses one shared XmlSerializer
 * built for the base type plus a set of derived types, so it returns whichever concrete subclass
 * the XML names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml.Serialization;

namespace Garsalix.Net.NCollector.Core.Import
{
    /// <summary>
    /// Each XmlInclude lets the serializer read and write that derived project type through a
    /// WebripperProject reference, using its xsi:type.
    /// </summary>
    [XmlInclude(typeof(WebripperProject))]
    [XmlInclude(typeof(MirrorProject))]
    [XmlInclude(typeof(OfflineBrowseProject))]
    [XmlInclude(typeof(SearchProject))]
    [XmlInclude(typeof(FileRipProject))]
    [Serializable]
    public abstract class WebripperProject
    {
        #region Fields

        private static readonly Type[] _extraTypes =
        {
            typeof (FileRipProject),
            typeof (MirrorProject),
            typeof (OfflineBrowseProject)
        };

        /// <summary>
        /// Built once when the type initializes from the extra types above, and reused by every
        /// Load call.
        /// </summary>
        private static XmlSerializer _projectSerializer = new XmlSerializer(typeof (WebripperProject), _extraTypes);

        #endregion Fields

        #region Public Properties

        public List<ParseFilter> ParseFilters { get; set; }

        public bool ParseJavascript { get; set; }

        public bool ParseCss { get; set; }

        public List<string> StartAddresses { get; set; }

        public string ProjectFolder { get; set; }

        public string ProjectName { get; set; }

        public int Levels { get; set; }

        public int MaxPages { get; set; }

        public ProjectRestrictions ProjectRestriction { get; set; }

        public bool UseRobotsTxt { get; set; }

        public string UserAgent { get; set; }

        public bool UseCookieAuthentication { get; set; }

        public string CookieString { get; set; }

        public bool TreatEmbeddedLinksAsUnrestricted { get; set; }

        public bool UseInlineBrowserDownloader { get; set; }

        public List<KeywordFilter> KeywordFilters { get; set; }

        public bool RemoveFrames { get; set; }

        public bool RemoveJavascript { get; set; }

        public NetworkCredential SiteCredential { get; set; }

        #endregion

        /// <summary>
        /// Loads a project from a string that holds a serialized project
        /// </summary>
        /// <param name="source"></param>
        public static WebripperProject Load(string source)
        {
            WebripperProject project;

            using (var reader = new StringReader(source))
            {
                // The as cast yields null rather than throwing if the result is not a
                // WebripperProject, while malformed XML makes Deserialize throw
                // InvalidOperationException.
                project = _projectSerializer.Deserialize(reader) as WebripperProject;
                reader.Close();
            }
            return project;
        }
    }
}
