/*
 * A regex string with the levels it covers; the two-argument constructor parses the level text and
 * throws on malformed input.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class LinkTransformer
    {
        public LinkTransformer()
        {
        }

        public LinkTransformer(string regex, string level)
        {
            Regex = regex;
            LevelRange = v01.LevelRange.Parse(level);
            
        }
        public string Regex { get; set; }

        public LevelRange LevelRange { get; set; }
    }
}
