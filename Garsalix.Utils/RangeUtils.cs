/*
 * Lazily expands bracketed number or letter ranges in an address into every concrete address.
 * StringRange finds the first range, Expand yields its values, and StringRange recurses on the
 * rest of the text, so later ranges multiply out and the first range varies slowest.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Garsalix.Utils
{
    public static class RangeUtils
    {
        /// <summary>
        /// Groups 1 and 2 hold numeric bounds; groups 3 and 4 hold single-letter bounds.
        /// </summary>
        private static readonly Regex RangePattern = new Regex(@"\[(\d+)-(\d+)\]|\[([a-zA-Z])-([a-zA-Z])\]");

        /// <summary>
        /// Expands every [1-10], [01-10] or [a-z] range of an address into all its addresses.
        /// </summary>
        public static IEnumerable<string> StringRange(string url)
        {
            Match match = RangePattern.Match(url ?? string.Empty);
            if (!match.Success)
            {
                // With no range the input is returned unchanged, and a null url yields a single
                // null.
                yield return url;
                yield break;
            }
            string head = url.Substring(0, match.Index);
            string tail = url.Substring(match.Index + match.Length);
            foreach (string value in Expand(match))
            {
                // The tail is expanded again for each value, so "p[1-2]/[a-b]" gives p1/a, p1/b,
                // p2/a, p2/b.
                foreach (string rest in StringRange(tail))
                {
                    yield return head + value + rest;
                }
            }
        }

        private static IEnumerable<string> Expand(Match match)
        {
            if (match.Groups[1].Success)
            {
                string from = match.Groups[1].Value;
                long start = long.Parse(from), end = long.Parse(match.Groups[2].Value);
                // A leading zero in the start fixes the width: [01-10] gives 01 to 10, while
                // [1-10] is not padded. A start above the end yields nothing.
                int width = from.StartsWith("0") ? from.Length : 0;
                for (long i = start; i <= end; i++)
                {
                    yield return i.ToString().PadLeft(width, '0');
                }
            }
            else
            {
                // Letters are compared by character code, so [a-Z] yields nothing and [A-z] also
                // includes the punctuation between 'Z' and 'a'.
                for (char c = match.Groups[3].Value[0]; c <= match.Groups[4].Value[0]; c++)
                {
                    yield return c.ToString();
                }
            }
        }
    }
}
