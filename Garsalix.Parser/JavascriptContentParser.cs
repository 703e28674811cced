using Garsalix.Parser.Web;
using Garsalix.Parser.Web.Javascript;

namespace Garsalix.Parser
{
    /// <summary>
    /// Finds the address strings of a script. Scripts, stylesheets, images and movies are
    /// embedded, other addresses external.
    /// </summary>
    public class JavascriptContentParser : ContentParser
    {
        public override bool IsRequiredByParent
        {
            // A script serves the page that links it, so its links count at the page's level.
            get { return true; }
        }

        public override bool IsDocumentType
        {
            get { return false; }
        }

        public override bool LinksRelativeToSource
        {
            // Like the javascript translator, addresses resolve against the page that ran the
            // script.
            get { return true; }
        }

        protected override bool ParseText(string text, string uri)
        {
            foreach (string reference in new JavaScriptSection(text, uri).GetReferences())
            {
                AddLink(ParserUtils.IsEmbeddedAddress(reference), reference);
            }
            return true;
        }
    }
}
