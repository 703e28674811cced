/*
 * Keeps counters of crawl outcomes, such as downloaded files and links or pages skipped by
 * keyword, domain, robot, page-count or depth rules, and exposes them through property-change
 * notifications. Each counter has a read-only property and one Increment method that bumps it with
 * Interlocked and then notifies only that property. No method resets or decreases a counter, so
 * values only grow for the life of the object.
 */
using System.Threading;
using Caliburn.Micro;

namespace Garsalix.Net.NCollector.Core
{
    /// <summary>
    /// Deriving from PropertyChangedBase supplies NotifyOfPropertyChange, which each Increment
    /// method uses to announce its changed counter.
    /// </summary>
    public class SpiderStatistics : PropertyChangedBase
    {
        private int _linksNotMatchingKeywordRule;
        /// <summary>
        /// number of links ignored due to keyword rule
        /// </summary>
        public int LinksNotMatchingKeywordRule
        {
            // The getter is a plain read with no lock, so it can briefly lag an increment made on
            // another thread.
            get { return _linksNotMatchingKeywordRule; }
        }


        private int _pageNotScannedMaxPagesReached;
        public int PageNotScannedMaxPagesReached
        {
            get { return _pageNotScannedMaxPagesReached; }
        }


        private int _pageNotScannedMaxLevelsReached;

        public int PageNotScannedMaxLevelsReached
        {
            get { return _pageNotScannedMaxLevelsReached; }
        }


        private int _downloadedFiles;
        public int DownloadedFiles
        {
            get { return _downloadedFiles; }
        }
        

        private int _linksIgnoredDomainRestrictions;

        public int LinksIgnoredDomainRestrictions
        {
            get { return _linksIgnoredDomainRestrictions; }
        }

        private int _linksNotAllowedByRobot;

        public int LinksNotAllowedByRobot
        {
            get { return _linksNotAllowedByRobot; }
        }


        #region PublicMethods

        public void IncrementLinksNotMatchingKeywordRule()
        {
            // Interlocked stops concurrent increments from losing counts, though the notification
            // that follows may report a value that another thread has already raised again.
            Interlocked.Increment(ref _linksNotMatchingKeywordRule);
            
            NotifyOfPropertyChange(()=>LinksNotMatchingKeywordRule);
        }

        public void IncrementPageNotScannedMaxPagesReached()
        {
            Interlocked.Increment(ref _pageNotScannedMaxPagesReached);

            NotifyOfPropertyChange(()=>PageNotScannedMaxPagesReached);
        }

        public void IncrementPageNotScannedMaxLevelsReached()
        {
            Interlocked.Increment(ref _pageNotScannedMaxLevelsReached);

            NotifyOfPropertyChange(()=>PageNotScannedMaxLevelsReached);
        }
        
        public void IncrementLinksNotAllowedByRobot()
        {
            Interlocked.Increment(ref _linksNotAllowedByRobot);

            NotifyOfPropertyChange(()=>LinksNotAllowedByRobot);
        }

        public void IncrementDownloadedFiles()
        {
            Interlocked.Increment(ref _downloadedFiles);

            NotifyOfPropertyChange(()=>DownloadedFiles);
        }

        public void IncrementLinksIgnoredDomainRestrictions()
        {
            Interlocked.Increment(ref _linksIgnoredDomainRestrictions);

            NotifyOfPropertyChange(()=>LinksIgnoredDomainRestrictions);
        }

        #endregion
    }
}
