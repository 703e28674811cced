/*
 * The complete URL, the URL without its file name, or only the file name.
 */
namespace Garsalix.Net.NCollector.Core.Import
{
    public enum UrlFragment
    {
        Complete = 0,
        WithoutFileName = 1,
        OnlyFileName = 2
    }
}
