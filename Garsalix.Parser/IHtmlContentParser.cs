using System.Text;

namespace Garsalix.Parser
{
    public interface IHtmlContentParser : IContentParser
    {
        bool ParseEmbeddedCss { get; set; }

        bool ParseEmbeddedJavascript { get; set; }

        bool IgnoreFrameLinks { get; set; }

        bool IgnoreJavascriptLinks { get; set; }

        /// <summary>
        /// The encoding the page declares in a meta element, or null.
        /// </summary>
        Encoding Encoding { get; }

        /// <summary>
        /// Keeps only the links of the nodes the XPath selects; with generic also the links of
        /// their whole subtrees.
        /// </summary>
        void AddAllParseFilter(string xpath, bool generic);

        void AddEmbeddedParseFilter(string xpath, bool generic);

        void AddExternalParseFilter(string xpath, bool generic);

        string GetFavIconUrl();
    }
}
