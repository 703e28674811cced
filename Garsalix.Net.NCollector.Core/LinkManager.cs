using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using ILog = Garsalix.Utils.Interfaces.ILog;
using Caliburn.Micro;
using NCollectorStudio.Repository;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core
{
    /// <summary>
    /// Hands out links from a session repository in batches of 100 and tracks progress as
    /// CurrentItem out of TotalItems, raising change notifications for the counters and both
    /// percentages.
    /// </summary>
    public sealed class LinkManager : PropertyChangedBase, IProgressingComponent
    {
        /// <summary>
        /// Holds links already loaded from the repository and marked InProgress but not yet handed
        /// out.
        /// </summary>
        private readonly ConcurrentQueue<WebripperLink> _queue;

        /// <summary>
        /// The number of items to download (not the number downloaded so far)
        /// </summary>
        private int _totalItems;


        /// <summary>
        /// The number of items already downloaded
        /// </summary>
        private int _currentItem;

        /// <summary>
        /// Description of the current phase
        /// </summary>
        private string _phaseDescription;

        private readonly SessionLinkRepository _repository;

        private static ILog Log = Garsalix.Utils.Log.For(typeof(LinkManager));

        /// <summary>
        /// Protects NextLink()
        /// </summary>
        private static readonly object _linkLock = new object();

        public SessionLink FirstLink { get; set; }

        public int TotalItems
        {
            get { return _totalItems; }
            private set
            {
                _totalItems = value;
                NotifyOfPropertyChange(() => TotalItems);
                NotifyOfPropertyChange(() => Percent);
                NotifyOfPropertyChange(() => PercentDouble);
            }
        }
        
        public int CurrentItem
        {
            get { return _currentItem; }
        }

        public void IncrementCurrentItem()
        {
            Interlocked.Increment(ref _currentItem);
            NotifyOfPropertyChange(() => CurrentItem);
            NotifyOfPropertyChange(() => Percent);
            NotifyOfPropertyChange(() => PercentDouble);
        }

        public void DecrementCurrentItem()
        {
            Interlocked.Decrement(ref _currentItem);
            NotifyOfPropertyChange(() => CurrentItem);
            NotifyOfPropertyChange(() => Percent);
            NotifyOfPropertyChange(() => PercentDouble);
        }

        public byte Percent
        {
            get
            {
                if (_totalItems == 0)
                {
                    return 0;
                }

                // Integer math truncates, so 7 of 9 gives 77; the product overflows once
                // _currentItem passes about 21 million.
                return (byte)((_currentItem * 100) / _totalItems);
            }
        }

        public double PercentDouble
        {
            get
            {
                // No zero guard here: with _totalItems at 0 this gives NaN, or 0 for 0 downloaded.
                return (_currentItem / (double) _totalItems);
            }
        }

        public string PhaseDescription
        {
            get
            {
                return _phaseDescription;
            }
            set
            {
                _phaseDescription = value;
                NotifyOfPropertyChange(() => PhaseDescription);
            }
        }


        public LinkManager(SessionLinkRepository repository)
        {
            PhaseDescription = "Downloading and scanning";

            _repository = repository;

            TotalItems = _repository.CurrentRunQueueCount;
            // Assigned to the field directly, so a resumed run starts counting from the links
            // already processed, without notifications.
            _currentItem = _repository.CurrentRunProcessedLinkCount;

            _queue = new ConcurrentQueue<WebripperLink>();
        }

        public void AddLinks(List<SessionLink> linksToAdd) 
        {
            _repository.AddLinks(linksToAdd);

            // Counter is updated atomically but the repository add and the notifications are not
            // done under the same lock.
            Interlocked.Add(ref _totalItems, linksToAdd.Count);

            NotifyOfPropertyChange(() => TotalItems);
            NotifyOfPropertyChange(() => Percent);
            NotifyOfPropertyChange(() => PercentDouble);
        }

        public void AddLink(SessionLink sessionLink)
        {
            Log.InfoMessage($"Adding sessionlink \"{sessionLink.RequestUri}\"");
            _repository.AddLink(sessionLink);

            Interlocked.Increment(ref _totalItems);

            NotifyOfPropertyChange(() => TotalItems);
            NotifyOfPropertyChange(() => Percent);
            NotifyOfPropertyChange(() => PercentDouble);
        }

        /// <summary>
        /// Do we have more links to download?
        /// </summary>
        /// <returns></returns>
        public bool HasMoreLinks()
        {
            WebripperLink webripperlink;

            //Any links in the queue to hand out?
            if (_queue.TryPeek(out webripperlink))
            {
                return true;
            }

            lock (_linkLock)
            {
                // Checked again under the lock because another thread may have refilled the queue
                // while this one waited.
                if (_queue.TryPeek(out webripperlink))
                {
                    return true;
                }


                //Get some more links
                var sessionLinks = _repository.LoadBatch(100);

                //An empty return indicates that we have got all the links already
                return (!(sessionLinks == null || sessionLinks.Count == 0));
            }

        }

        /// <summary>
        /// Gets next link
        /// </summary>
        /// <returns>Next link, null if there are no more links</returns>
        public WebripperLink NextLink()
        {
            WebripperLink returnLink;

            //Fast return if we already have links in the queue
            if (_queue.TryDequeue(out returnLink))
            {
                return returnLink;
            }

            lock (_linkLock)
            {
                // Another thread may have refilled the queue while this one waited for the lock.
                if (_queue.TryDequeue(out returnLink))
                {
                    return returnLink;
                }


                var sessionLinks = _repository.LoadBatch(100);

                //An empty return indicates that we have got all the links already
                if (sessionLinks == null || sessionLinks.Count == 0)
                {
                    return null;
                }

                foreach (var sessionLink in sessionLinks)
                {
                    _queue.Enqueue(InitWebripperLink(sessionLink));
                }
             
                // Each link's status change is saved before the commit, so the whole batch is
                // committed once after queuing.
                _repository.CommitWriter();


                // Other threads can drain the batch between the enqueue and this dequeue, because
                // fast-path dequeues take no lock; then the next batch is tried.
                return _queue.TryDequeue(out returnLink) ? returnLink : NextLink();
            }

        }

        private WebripperLink InitWebripperLink(SessionLink sessionLink)
        {
            var webripperLink = new WebripperLink(sessionLink);
            // Marking the link InProgress is saved so a later LoadBatch call can skip it, as long
            // as the repository filters on status.
            sessionLink.Status = SessionLinkStatus.InProgress;
            _repository.SaveLink(sessionLink);

            return webripperLink;
        }
    }
}
