namespace Garsalix.Net.NCollector.Core.Search
{
    /// <summary>
    /// Defines the limitation of searching through the levels when http attributes are analyzed.
    /// </summary>
    public class SearchProviderLevelExpression
    {
        /// <summary>
        /// Gets or sets the keyword expression which is used to evaluate the file url.
        /// </summary>
        public string KeywordExpression { get; set; }

        /// <summary>
        /// Gets or sets the level number which defines the maximum search level
        /// the webripper tool will descend when the keyword expression was not detectable in the file url.
        /// </summary>
        public int Level { get; set; }
    }
}
