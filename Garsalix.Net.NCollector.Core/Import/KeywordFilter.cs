/*
 * Settings for one keyword filter: the keyword, include or exclude, which URL set and which URL
 * part it covers, and its level scope.
 */
namespace Garsalix.Net.NCollector.Core.Import
{
    public class KeywordFilter
    {
        public string Keyword { get; set; }
        public FilterType Type { get; set; }
        public UrlType UrlFilterType { get; set; }
        public UrlFragment UrlFragmentType { get; set; }

        public int? Level
        {
            get { return _level; }
            set { _level = value; }
        }

        public bool AllLevels
        {
            get { return _allLevels; }
            set { _allLevels = value; }
        }

        /// <summary>
        /// A new filter starts with AllLevels true and no Level set.
        /// </summary>
        private bool _allLevels = true;
        private int? _level;
    }
}
