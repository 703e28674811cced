using Garsalix.Parser.Web.Css.Dom;

namespace Garsalix.Parser
{
    /// <summary>
    /// Finds the imports and url() addresses of a stylesheet; all of them are embedded.
    /// </summary>
    public class CssContentParser : ContentParser
    {
        public override bool IsRequiredByParent
        {
            // A stylesheet serves the page that links it, so its links count at the page's level.
            get { return true; }
        }

        public override bool IsDocumentType
        {
            get { return false; }
        }

        public override bool LinksRelativeToSource
        {
            // Like the css translator, urls resolve against the stylesheet's own address.
            get { return false; }
        }

        protected override bool ParseText(string text, string uri)
        {
            foreach (string url in new CssDefinition(text).GetLinks())
            {
                AddLink(true, url);
            }
            return true;
        }
    }
}
