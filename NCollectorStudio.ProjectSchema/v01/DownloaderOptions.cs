/*
 * Download settings for a project; the extension list starts null and is created by the first
 * AddExtension call, and the size and image restrictions stay null until ProjectSchema sets them
 * with at least one bound.
 */
using System.Collections.Generic;

namespace NCollectorStudio.ProjectSchema.v01
{
    public class DownloaderOptions
    {
        private List<Extension> _extensions;
        private bool _useInlineBrowserDownloader;
 
        public bool FlatFolderStructure { get; set; }

        public bool UseRobotsTxt { get; set; }

        public DownloadSizeRestriction SizeRestriction { get; set; }
        
        public ImageDimensionRestriction ImageDimensionRestriction { get; set; }

        public bool IgnoreLevelLimitForMatchingExtensions { get; set; }

        public bool UseInlineBrowserDownloader
        {
            get { return _useInlineBrowserDownloader; }
            set { _useInlineBrowserDownloader = value; }
        }

        public List<Extension> Extensions
        {
            get { return _extensions; }
            set { _extensions = value; }
        }

        /// <summary>
        /// This overload passes a null level expression. Contains relies on Extension's equality,
        /// so whether a repeated name is skipped depends on that comparison.
        /// </summary>
        public void AddExtension(string extensionName)
        {
            if (_extensions == null)
            {
                _extensions = new List<Extension>();
            }

            var ext = new Extension(extensionName, null);
            if (!_extensions.Contains(ext))
            {
                _extensions.Add(ext);
            }
        }

        public void AddExtension(string extensionName, string levelExpression)
        {
            if (_extensions == null)
            {
                _extensions = new List<Extension>();
            }

            var ext = new Extension(extensionName, levelExpression);
            if (!_extensions.Contains(ext))
            {
                _extensions.Add(ext);
            }
        }

        /// <summary>
        /// False for both a null and an empty list; ProjectSchema.Validate requires true for
        /// Downloader projects.
        /// </summary>
        public bool HasExtensions()
        {
            return _extensions != null && _extensions.Count > 0;
        }
    }
}
