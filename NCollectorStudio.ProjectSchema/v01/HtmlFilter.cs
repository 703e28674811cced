/*
 * One HTML filter: an XPath, the levels it applies to, which links it targets and how it searches;
 * unset enums default to All and XPathElement.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class HtmlFilter : IParseFilter
    {
        private HtmlFilterSearchMode _searchMode;

        public HtmlFilter()
        {
        }

        public HtmlFilter(string xPath, string level, HtmlFilterTarget enabledFor)
        {
            XPath = xPath;
            // Throws ProjectConfigurationException on a malformed level; null or empty yields no
            // ranges, which match every level.
            LevelRange = v01.LevelRange.Parse(level);
            EnabledFor = enabledFor;
        }

        public string XPath { get; set; }

        public LevelRange LevelRange { get; set; }
 
        public HtmlFilterTarget EnabledFor { get; set; }

        public HtmlFilterSearchMode SearchMode
        {
            get { return _searchMode; }
            set { _searchMode = value; }
        }
    }

    public enum HtmlFilterTarget
    {
        All, 
        External, 
        Embedded
    }

    public enum HtmlFilterSearchMode
    {
        XPathElement,
        Generic
    }
}
