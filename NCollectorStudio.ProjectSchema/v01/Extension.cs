namespace NCollectorStudio.ProjectSchema.v01
{
    /// <summary>
    /// A file extension to download, limited to the levels of its expression.
    /// </summary>
    public class Extension
    {
        public Extension()
        {
        }

        /// <summary>
        /// Throws ProjectConfigurationException on bad level text; null or empty means all levels.
        /// </summary>
        public Extension(string name, string levelExpression)
        {
            Name = name;
            Level = LevelRange.Parse(levelExpression);
        }

        public string Name { get; set; }

        public LevelRange Level { get; set; }
    }
}
