/*
 * Enums for the project type, the URL mode a keyword filter uses, and a MIME-type source;
 * Description attributes carry display text.
 */
using System.ComponentModel;

namespace NCollectorStudio.ProjectSchema.v01
{
    public enum SchemaProjectType
    {
        [Description("Downloader")] Downloader,
        [Description("Mirror")] Mirror,
        /// <summary>
        /// The only type whose translator settings ProjectSchema saves.
        /// </summary>
        [Description("Offline Browse")] OfflineBrowser,
        [Description("Search")] Search,
        [Description("Simple Search")] SimpleSearch
    };

    public enum UrlMode
    {
        [Description("Downloaded")] Downloaded,
        [Description("Spidered")] Spidered,
        [Description("All")] All
    }

    public enum MimeTypeFrom
    {
        Header,
        Extension
    }
}
