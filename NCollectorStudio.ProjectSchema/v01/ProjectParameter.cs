/*
 * A name and value pair stored in a project's parameter list.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class ProjectParameter
    {
        /// <summary>
        /// Name that ProjectSchema.Validate requires among a search project's parameters.
        /// </summary>
        public const string SEARCH_PARAMETERNAME = "[SEARCHQUERY]";

        public ProjectParameter()
        {
        }

        public ProjectParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
