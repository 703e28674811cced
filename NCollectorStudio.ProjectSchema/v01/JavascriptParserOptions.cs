/*
 * Holds one flag, false by default, saying whether JavaScript is parsed.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class JavascriptParserOptions
    {
        public bool Parse { get; set; }
    }
}
