/*
 * Holds one flag, false by default, saying whether CSS is parsed.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class CssParserOptions
    {
        public bool Parse { get; set; }
    }
}
