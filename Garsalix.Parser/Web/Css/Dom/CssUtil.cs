/*
 * Finds a character outside nested constructs, used to split stylesheets, and pulls the addresses
 * out of url() values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garsalix.Parser.Web.Css.Dom
{
    public static class CssUtil
    {
        /// <summary>
        /// Group 1 catches an optional quote that must also close the address, and the lazy group 2
        /// stops at the first such close, so url( "a.png" ) and url(a.png) both give a.png.
        /// </summary>
        private static readonly Regex _url = new Regex(@"url\(\s*([""']?)(.*?)\1\s*\)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// The addresses inside the url() parts of a value, without quotes.
        /// </summary>
        public static List<string> StripCssUrl(string value)
        {
            return _url.Matches(value ?? "").Select(match => match.Groups[2].Value).ToList();
        }

        /// <summary>
        /// The index of c outside strings, comments, brackets and braces, or -1.
        /// </summary>
        internal static int IndexOfTopLevel(string text, int start, char c)
        {
            int depth = 0;
            for (int i = start; i < text.Length; i++)
            {
                char current = text[i];
                // The match is tested before c is treated as an opener, so a search for '{' stops
                // on the first top-level brace.
                if (depth == 0 && current == c)
                {
                    return i;
                }
                if (current == '"' || current == '\'')
                {
                    int end = text.IndexOf(current, i + 1);
                    // A string skips to the next equal quote; an unclosed string or comment ends
                    // the search with -1.
                    i = end < 0 ? text.Length : end;
                }
                else if (current == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2);
                    i = end < 0 ? text.Length : end + 1;
                }
                else if (current == '{' || current == '(')
                {
                    depth++;
                }
                else if (current == '}' || current == ')')
                {
                    depth--;
                }
            }
            return -1;
        }
    }
}
