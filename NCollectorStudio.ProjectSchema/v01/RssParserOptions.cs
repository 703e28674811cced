/*
 * Holds one flag, false by default, saying whether RSS is parsed.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class RssParserOptions
    {
        public bool Parse { get; set; }
    }
}
