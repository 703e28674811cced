/*
 * Parses an HTML page with HtmlAgilityPack and walks every element once in document order. It
 * turns attributes, inline scripts, style blocks and style attributes into embedded or external
 * links. Optional XPath parse filters, registered before parsing, restrict which nodes may
 * contribute links of each kind; they are resolved to node sets at the start of each parse and
 * checked for every link found. The parsed document and any charset declared in a meta tag stay
 * available after parsing, for the favicon lookup and the Encoding property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Garsalix.Parser.Web.Css.Dom;
using Garsalix.Parser.Web.Javascript;
using Garsalix.Parser.Web;
using HtmlAgilityPack;

namespace Garsalix.Parser
{
    /// <summary>
    /// Finds the links of a HTML page. Embedded are images, scripts, stylesheets, frames, objects
    /// and the urls of inline styles; external are anchors, areas and alternate links such as
    /// feeds.
    /// </summary>
    public class HtmlContentParser : ContentParser, IHtmlContentParser
    {
        /// <summary>
        /// Which kind of link a parse filter restricts: both kinds, only embedded, or only
        /// external.
        /// </summary>
        private enum FilterTarget { All, Embedded, External }

        /// <summary>
        /// Each filter is its target, an XPath and a generic flag; filters persist across parses.
        /// </summary>
        private readonly List<Tuple<FilterTarget, string, bool>> _filters = new List<Tuple<FilterTarget, string, bool>>();
        /// <summary>
        /// The filters resolved to node sets for the current document.
        /// </summary>
        private List<Tuple<FilterTarget, HashSet<HtmlNode>, bool>> _selectedNodes;
        /// <summary>
        /// Null until the first parse, so GetFavIconUrl returns null before then.
        /// </summary>
        private HtmlDocument _document;

        public bool ParseEmbeddedCss { get; set; } = true;

        public bool ParseEmbeddedJavascript { get; set; } = true;

        public bool IgnoreFrameLinks { get; set; }

        public bool IgnoreJavascriptLinks { get; set; }

        /// <summary>
        /// The charset declared by the page, or null when none is declared or its name is unknown.
        /// </summary>
        public Encoding Encoding { get; private set; }

        public override bool IsRequiredByParent
        {
            get { return false; }
        }

        public override bool IsDocumentType
        {
            get { return true; }
        }

        public override bool LinksRelativeToSource
        {
            // Like the HTML translator, links resolve against the page's own address.
            get { return false; }
        }

        /// <summary>
        /// Filters may be added in any order; the result of the checks in AddNodeLink does not
        /// depend on it.
        /// </summary>
        public void AddAllParseFilter(string xpath, bool generic)
        {
            _filters.Add(Tuple.Create(FilterTarget.All, xpath, generic));
        }

        public void AddEmbeddedParseFilter(string xpath, bool generic)
        {
            _filters.Add(Tuple.Create(FilterTarget.Embedded, xpath, generic));
        }

        public void AddExternalParseFilter(string xpath, bool generic)
        {
            _filters.Add(Tuple.Create(FilterTarget.External, xpath, generic));
        }

        public string GetFavIconUrl()
        {
            // The rel value is split on spaces, so "shortcut icon" counts; the first such link in
            // document order wins.
            HtmlNode icon = _document?.DocumentNode.Descendants("link")
                .FirstOrDefault(link => link.GetAttributeValue("rel", "").ToLowerInvariant().Split(' ').Contains("icon"));
            return icon == null ? null : HtmlEntity.DeEntitize(icon.GetAttributeValue("href", null));
        }

        protected override bool ParseText(string text, string uri)
        {
            _document = new HtmlDocument();
            _document.LoadHtml(text);
            Encoding = ReadDeclaredEncoding();
            // SelectNodes yields null when nothing matches, and the empty set then rejects every
            // link the filter governs.
            _selectedNodes = _filters.Select(filter => Tuple.Create(filter.Item1,
                new HashSet<HtmlNode>(_document.DocumentNode.SelectNodes(filter.Item2) ?? Enumerable.Empty<HtmlNode>()), filter.Item3)).ToList();

            // Descendants covers the whole tree, so each nested element is visited once; text and
            // comment nodes are skipped.
            foreach (HtmlNode node in _document.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element))
            {
                switch (node.Name)
                {
                    case "a":
                    case "area":
                        AddAttributeLink(node, false, "href");
                        break;
                    case "link":
                        // Padding with spaces makes the tests match whole words. "alternate
                        // stylesheet" contains both words, and the stylesheet test comes first, so
                        // that link is embedded.
                        string rel = " " + node.GetAttributeValue("rel", "").ToLowerInvariant() + " ";
                        if (rel.Contains(" stylesheet "))
                        {
                            AddAttributeLink(node, true, "href");
                        }
                        else if (rel.Contains(" alternate "))
                        {
                            AddAttributeLink(node, false, "href");
                        }
                        break;
                    case "frame":
                    case "iframe":
                        if (!IgnoreFrameLinks)
                        {
                            // Frame sources are embedded and marked as frame links.
                            AddAttributeLink(node, true, "src", true);
                        }
                        break;
                    case "script":
                        // IgnoreJavascriptLinks suppresses only the src attribute. The inline code
                        // is scanned whenever ParseEmbeddedJavascript is set, and each reference
                        // found is embedded or external according to
                        // ParserUtils.IsEmbeddedAddress.
                        if (!IgnoreJavascriptLinks)
                        {
                            AddAttributeLink(node, true, "src");
                        }
                        if (ParseEmbeddedJavascript)
                        {
                            foreach (string reference in new JavaScriptSection(node.InnerText, uri).GetReferences())
                            {
                                AddNodeLink(node, ParserUtils.IsEmbeddedAddress(reference), reference, null, false);
                            }
                        }
                        break;
                    case "style":
                        if (ParseEmbeddedCss)
                        {
                            foreach (string url in new CssDefinition(node.InnerText).GetLinks())
                            {
                                AddNodeLink(node, true, url, null, false);
                            }
                        }
                        break;
                    case "object":
                        // For object, only the data attribute is read.
                        AddAttributeLink(node, true, "data");
                        break;
                    default:
                        // Every other element is checked for src, lowsrc and background, which
                        // covers images, inputs and body backgrounds.
                        AddAttributeLink(node, true, "src");
                        AddAttributeLink(node, true, "lowsrc");
                        AddAttributeLink(node, true, "background");
                        break;
                }

                // The style attribute is read on every element, those handled above included;
                // entities are decoded before the CSS is parsed.
                if (ParseEmbeddedCss && node.Attributes["style"] != null)
                {
                    foreach (CssAttribute attribute in new CssSection(HtmlEntity.DeEntitize(node.Attributes["style"].Value)).GetAllLinkAttributes())
                    {
                        foreach (string url in CssUtil.StripCssUrl(attribute.Value))
                        {
                            AddNodeLink(node, true, url, null, false);
                        }
                    }
                }
            }
            return true;
        }

        private void AddAttributeLink(HtmlNode node, bool embedded, string attribute, bool isFrameLink = false)
        {
            if (node.Attributes[attribute] != null)
            {
                // The type attribute is passed as a MIME hint only when it contains a slash:
                // type="text/css" is kept, while type="button" gives null.
                string type = node.GetAttributeValue("type", "");
                AddNodeLink(node, embedded, HtmlEntity.DeEntitize(node.Attributes[attribute].Value), type.Contains('/') ? type : null, isFrameLink);
            }
        }

        private void AddNodeLink(HtmlNode node, bool embedded, string url, string mimeType, bool isFrameLink)
        {
            // With parse filters for this kind of link, the node must be selected by one of them,
            // or lie inside a selected node when the filter is generic.
            bool filtered = false;
            // Filters for the other kind of link are ignored, and when none apply the link is
            // always added. Example: with only a generic embedded filter on "//div[@id='main']",
            // an img inside that div is kept, one outside it is dropped, and every anchor passes.
            foreach (var filter in _selectedNodes)
            {
                if (filter.Item1 == FilterTarget.All || filter.Item1 == (embedded ? FilterTarget.Embedded : FilterTarget.External))
                {
                    filtered = true;
                    if (filter.Item3 ? node.AncestorsAndSelf().Any(filter.Item2.Contains) : filter.Item2.Contains(node))
                    {
                        filtered = false;
                        break;
                    }
                }
            }
            if (!filtered)
            {
                AddLink(embedded, url, mimeType, isFrameLink);
            }
        }

        private Encoding ReadDeclaredEncoding()
        {
            // The first meta that declares a charset decides, either through a charset attribute
            // or through the content of an http-equiv content-type, as in "text/html;
            // charset=ISO-8859-1".
            foreach (HtmlNode meta in _document.DocumentNode.Descendants("meta"))
            {
                string charset = meta.GetAttributeValue("charset", null);
                if (charset == null && meta.GetAttributeValue("http-equiv", "").Equals("content-type", StringComparison.OrdinalIgnoreCase))
                {
                    Match match = Regex.Match(meta.GetAttributeValue("content", ""), @"charset\s*=\s*([\w\-.:]+)", RegexOptions.IgnoreCase);
                    charset = match.Success ? match.Groups[1].Value : null;
                }
                if (charset != null)
                {
                    try
                    {
                        return Encoding.GetEncoding(charset.Trim());
                    }
                    catch (ArgumentException)
                    {
                        // An unknown name makes GetEncoding throw ArgumentException; the result is
                        // then null, and later meta tags are not consulted.
                        return null;
                    }
                }
            }
            return null;
        }
    }
}
