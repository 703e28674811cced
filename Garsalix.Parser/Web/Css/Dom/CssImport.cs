using System.Text;
using System.Text.RegularExpressions;

namespace Garsalix.Parser.Web.Css.Dom
{
    /// <summary>
    /// An @import statement. Value is the imported address; the rest of the statement is kept.
    /// </summary>
    public class CssImport
    {
        private static readonly Regex _import = new Regex(@"^(@import\s*(?:url\(\s*)?[""']?)([^""')\s;]*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly string _prefix;
        private readonly string _suffix;

        internal CssImport(string statement)
        {
            Match match = _import.Match(statement);
            _prefix = match.Groups[1].Value;
            Value = match.Groups[2].Value;
            _suffix = match.Groups[3].Value;
        }

        public string Value { get; set; }

        internal void Write(StringBuilder sb)
        {
            sb.Append(_prefix).Append(Value).Append(_suffix);
        }
    }
}
