/*
 * Splits a stylesheet into an ordered list of parts that Write joins back together. The whitespace
 * and comments before each statement stay plain strings, @import statements become CssImport
 * objects and rule blocks become CssSection objects, and each of these is also added to Imports or
 * Sections. If no value is changed, the written text equals the input. An at-rule block that holds
 * nested blocks is read again recursively, so its inner rules land in the same lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garsalix.Parser.Web.Css.Dom
{
    /// <summary>
    /// A stylesheet as imports and sections; rules nested in @media and the like are read as
    /// sections too. Writing gives the text back with the changed values.
    /// </summary>
    public class CssDefinition
    {
        private readonly List<object> _parts = new List<object>();

        public CssDefinition(string text)
        {
            Imports = new List<CssImport>();
            Sections = new List<CssSection>();
            Read(text ?? "");
        }

        public List<CssImport> Imports { get; private set; }

        public List<CssSection> Sections { get; private set; }

        public void Write(StringBuilder sb)
        {
            foreach (object part in _parts)
            {
                if (part is CssImport import)
                {
                    import.Write(sb);
                }
                else if (part is CssSection section)
                {
                    section.Write(sb);
                }
                else
                {
                    sb.Append((string)part);
                }
            }
        }

        internal IEnumerable<string> GetLinks()
        {
            // Import addresses come first, then the url() addresses of every section, nested rules
            // included, with duplicates kept.
            return Imports.Select(import => import.Value).Concat(Sections.SelectMany(section => section.GetLinks()));
        }

        private void Read(string text)
        {
            int pos = 0;
            while (pos < text.Length)
            {
                int start = pos;
                // Skips whitespace and comments; an unclosed comment runs to the end of the text.
                while (start < text.Length)
                {
                    if (char.IsWhiteSpace(text[start]))
                    {
                        start++;
                    }
                    else if (string.CompareOrdinal(text, start, "/*", 0, 2) == 0)
                    {
                        int end = text.IndexOf("*/", start + 2, StringComparison.Ordinal);
                        start = end < 0 ? text.Length : end + 2;
                    }
                    else
                    {
                        break;
                    }
                }
                if (string.Compare(text, start, "@import", 0, 7, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Ends at the first semicolon outside strings and brackets, or at the end of
                    // the text when there is none.
                    int end = CssUtil.IndexOfTopLevel(text, start, ';');
                    end = end < 0 ? text.Length : end + 1;
                    var import = new CssImport(text.Substring(start, end - start));
                    _parts.Add(text.Substring(pos, start - pos));
                    _parts.Add(import);
                    Imports.Add(import);
                    pos = end;
                    continue;
                }
                int open = CssUtil.IndexOfTopLevel(text, start, '{');
                // Searching from just after the brace makes nested braces raise the depth, so
                // close is the matching brace; in "@media x{a{b:c}}" it is the last character.
                int close = open < 0 ? -1 : CssUtil.IndexOfTopLevel(text, open + 1, '}');
                if (close < 0)
                {
                    // Without a complete block, the rest of the text is kept as one unparsed
                    // string.
                    break;
                }
                string body = text.Substring(open + 1, close - open - 1);
                // Only at-rules with a nested block, such as @media, recurse; @font-face and the
                // like become one section.
                if (text[start] == '@' && body.Contains('{'))
                {
                    _parts.Add(text.Substring(pos, open + 1 - pos));
                    Read(body);
                    _parts.Add("}");
                }
                else
                {
                    var section = new CssSection(text.Substring(start, open + 1 - start), body, "}");
                    _parts.Add(text.Substring(pos, start - pos));
                    _parts.Add(section);
                    Sections.Add(section);
                }
                pos = close + 1;
            }
            _parts.Add(text.Substring(Math.Min(pos, text.Length)));
        }
    }
}
