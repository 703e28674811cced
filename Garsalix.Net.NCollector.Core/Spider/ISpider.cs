/*
 * Read-only view of a spider: its current project schema, counts of cached files and failed
 * downloads, and a favourite icon.
 */
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core.Spider
{
    public interface ISpider
    {
        #region Public Properties

        ProjectSchema CurrentConfiguration { get; }

        int FilesAlreadyInCache { get; }

        int FailedLinkDownloads { get; }

        string FavouriteIcon { get; }

        #endregion
    }
}
