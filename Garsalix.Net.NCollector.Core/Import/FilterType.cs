/*
 * Two options, Include and Exclude, used as a keyword filter's Type.
 */
namespace Garsalix.Net.NCollector.Core.Import
{
    public enum FilterType
    {
        Include,
        Exclude
    }
}
