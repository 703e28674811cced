/*
 * A keyword rule naming which URLs it applies to, which URL fragment it uses and at which levels;
 * the enums' Description attributes carry display text.
 */
using System.ComponentModel;

namespace NCollectorStudio.ProjectSchema.v01
{
    public class KeywordFilter
    {
        /// <summary>
        /// Unset, these default to the first enum members (Include, Downloaded and Complete), and
        /// the level range defaults to one that matches every level.
        /// </summary>
        private IncludeExclude _includeExclude;
        private UrlMode _filterMode;
        private UrlFragment _urlFragment;
        
        private LevelRange _levelRange;

        public string Keyword { get; set; }

        public IncludeExclude IncludeExclude
        {
            get { return _includeExclude; }
            set { _includeExclude = value; }
        }

        public UrlMode FilterMode
        {
            get { return _filterMode; }
            set { _filterMode = value; }
        }
        
        public UrlFragment UrlFragment
        {
            get { return _urlFragment; }
            set { _urlFragment = value; }
        }

        public LevelRange LevelRange
        {
            get { return _levelRange; }
            set { _levelRange = value; }
        }
    }

    public enum IncludeExclude {Include, Exclude}

    public enum UrlFragment
    {
        [Description("Complete")] Complete,
        [Description("Without Filename")] WithoutFileName,
        [Description("Only Filename")] OnlyFileName
    }
}
