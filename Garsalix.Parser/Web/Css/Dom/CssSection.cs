/*
 * Splits a declaration list at its top-level semicolons. Separators and any text without a colon
 * are kept as strings, so Write gives back the prefix, the list as written and the suffix. Only
 * declarations that have a colon become CssAttribute objects, and those whose value holds url()
 * supply the section's links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garsalix.Parser.Web.Css.Dom
{
    /// <summary>
    /// A list of declarations: a style attribute, or the body of a rule with its selector.
    /// Writing gives the text back with the changed values.
    /// </summary>
    public class CssSection
    {
        private readonly string _prefix;
        private readonly string _suffix;
        private readonly List<object> _parts = new List<object>();
        private readonly List<CssAttribute> _attributes = new List<CssAttribute>();

        public CssSection(string text) : this("", text ?? "", "")
        {
        }

        internal CssSection(string prefix, string body, string suffix)
        {
            _prefix = prefix;
            _suffix = suffix;
            // The loop runs once more after the last semicolon, so the text after it is kept even
            // when empty; "color:red;" gives the attribute color/red, then ";" and "", and writes
            // back unchanged.
            for (int pos = 0; pos <= body.Length;)
            {
                int end = CssUtil.IndexOfTopLevel(body, pos, ';');
                if (end < 0)
                {
                    end = body.Length;
                }
                string declaration = body.Substring(pos, end - pos);
                // The first colon splits name from value, so "background:url(a:b)" gives name
                // "background" and value "url(a:b)"; spaces around either stay in them.
                int colon = declaration.IndexOf(':');
                if (colon < 0)
                {
                    _parts.Add(declaration);
                }
                else
                {
                    var attribute = new CssAttribute(declaration.Substring(0, colon), declaration.Substring(colon + 1));
                    _parts.Add(attribute);
                    _attributes.Add(attribute);
                }
                if (end < body.Length)
                {
                    _parts.Add(";");
                }
                pos = end + 1;
            }
        }

        /// <summary>
        /// The declarations whose value holds a url().
        /// </summary>
        public List<CssAttribute> GetAllLinkAttributes()
        {
            // The test is case-insensitive and skips values that were set to null.
            return _attributes.Where(attribute => attribute.Value != null && attribute.Value.IndexOf("url(", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        public void Write(StringBuilder sb)
        {
            sb.Append(_prefix);
            foreach (object part in _parts)
            {
                if (part is CssAttribute attribute)
                {
                    attribute.Write(sb);
                }
                else
                {
                    sb.Append((string)part);
                }
            }
            sb.Append(_suffix);
        }

        internal IEnumerable<string> GetLinks()
        {
            return GetAllLinkAttributes().SelectMany(attribute => CssUtil.StripCssUrl(attribute.Value));
        }
    }
}
