using Garsalix.Parser.Web.Rss;

namespace Garsalix.Parser
{
    /// <summary>
    /// Finds the links of a feed: item links are external, enclosures and images embedded.
    /// </summary>
    public class RssContentParser : ContentParser
    {
        public override bool IsRequiredByParent
        {
            get { return false; }
        }

        public override bool IsDocumentType
        {
            // A feed is read like a page.
            get { return true; }
        }

        public override bool LinksRelativeToSource
        {
            // Like the rss translator, links resolve against the feed's own address.
            get { return false; }
        }

        protected override bool ParseText(string text, string uri)
        {
            var document = new RssDocument(text);
            foreach (var link in document.GetLinks())
            {
                AddLink(link.Value, link.Key);
            }
            return document.SuccessfullyParsed;
        }
    }
}
