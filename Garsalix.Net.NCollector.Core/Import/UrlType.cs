/*
 * Which URLs a filter covers: downloaded, spidered, or all of them.
 */
namespace Garsalix.Net.NCollector.Core.Import
{
    public enum UrlType
    {
        Downloaded,
        Spidered,
        All
    }
}
