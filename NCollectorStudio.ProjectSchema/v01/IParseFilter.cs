namespace NCollectorStudio.ProjectSchema.v01
{
    /// <summary>
    /// A filter that limits which parts of a parsed page give links.
    /// </summary>
    public interface IParseFilter
    {
    }
}
