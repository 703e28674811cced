namespace Garsalix.Net.NCollector.Core.Import
{
    /// <summary>
    /// A simpler ParseFilter to make xml serializer easier to configure. if filters are defined in project file.
    /// </summary>
    public class ParseFilter
    {
        /// <summary>
        /// The XPath of a legacy HTML filter.
        /// </summary>
        public string XPath
        {
            get;
            set;
        }

        /// <summary>
        /// Zero-based. The converter adds one.
        /// </summary>
        public int Level
        {
            get;
            set;
        }
    }
}
