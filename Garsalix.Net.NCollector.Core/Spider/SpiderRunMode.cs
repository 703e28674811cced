/*
 * Three ways to run the spider: restart, continue or start.
 */
namespace Garsalix.Net.NCollector.Core.Spider
{
    public enum SpiderRunMode
    {
        Restart, Continue, Start
    }
}
