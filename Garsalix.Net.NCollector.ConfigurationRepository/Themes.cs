namespace Garsalix.Net.NCollector.ConfigurationRepository
{
    /// <summary>
    /// The user interface themes; the stored default is 0.
    /// </summary>
    public enum Themes
    {
        Default = 0
    }
}
