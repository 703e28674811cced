using System.Text;

namespace Garsalix.Parser.Web.Css.Dom
{
    /// <summary>
    /// One declaration of a section. Value is the text after the colon as written.
    /// </summary>
    public class CssAttribute
    {
        private readonly string _name;

        internal CssAttribute(string name, string value)
        {
            _name = name;
            Value = value;
        }

        public string Value { get; set; }

        internal void Write(StringBuilder sb)
        {
            sb.Append(_name).Append(':').Append(Value);
        }
    }
}
