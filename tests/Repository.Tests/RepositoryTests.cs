/*
 * Checks SessionLinkRepository's queries, batching and opening modes, plus
 * ProjectStateRepository's save and load, all in a fresh temporary directory that Dispose removes.
 * Open creates a repository in a given mode and adds any links passed in. Several tests open,
 * dispose and reopen the same directory to act out successive runs. This shows what ReCreate,
 * Start, Continue and ReadOnly each keep from the earlier run. Result order is not asserted for
 * most queries, so those results are sorted before comparing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NCollectorStudio.Repository;
using NCollectorStudio.Repository.Core;
using Xunit;

namespace Repository.Tests
{
    public class RepositoryTests : IDisposable
    {
        private const string News = "http://site.test/docs/news";
        private const string Sport = "http://site.test/docs/sport";
        private const string Other = "http://other.test/a";
        /// <summary>
        /// xUnit creates a new class instance for each test, so the GUID gives every test its own
        /// directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "repo-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A test may never create the directory, so deleting it (recursively) only happens
            // when it exists.
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Links default to Medium priority and no local path, so a test only sets what it checks.
        /// </summary>
        private static SessionLink Link(string uri, int level, SessionLinkStatus status, SessionLinkPriority priority = SessionLinkPriority.Medium, string path = null)
        {
            return new SessionLink(uri, level) { Status = status, Priority = priority, LocalRelativePath = path };
        }

        private static string[] Uris(System.Collections.Generic.IList<SessionLink> links)
        {
            // A null result is passed through as null, so a missing list is not turned into an
            // empty array.
            return links == null ? null : links.Select(l => l.RequestUri).ToArray();
        }

        private SessionLinkRepository Open(ProjectRepositoryMode mode, params SessionLink[] links)
        {
            var repository = new SessionLinkRepository(_dir, mode);
            repository.AddLinks(links);
            return repository;
        }

        [Fact]
        public void SavedLinksComeBackByStatusSearchTextAndLevel()
        {
            using (var repository = Open(ProjectRepositoryMode.ReCreate,
                Link(News, 1, SessionLinkStatus.Queued, path: "docs/news.html"), Link(Sport, 2, SessionLinkStatus.Queued), Link(Other, 2, SessionLinkStatus.Failed)))
            {
                // Saving a link again replaces it
                repository.SaveLink(Link(News, 1, SessionLinkStatus.Success, path: "docs/news.html"));

                // After the replacing save, only News has Success status, and it keeps its local
                // path.
                Assert.Equal(new[] { News }, Uris(repository.LoadWithStatus(SessionLinkStatus.Success)));
                Assert.Equal("docs/news.html", repository.LoadWithStatus(SessionLinkStatus.Success)[0].LocalRelativePath);
                Assert.Equal(3, repository.LoadAll().Count);
                // The search text "site" matches both site.test addresses but not other.test.
                // Sorting puts the results in a known order before comparing.
                Assert.Equal(new[] { News, Sport }, Uris(repository.LoadAll("site")).OrderBy(u => u));
                Assert.Equal(new[] { Sport }, Uris(repository.LoadWithStatus(SessionLinkStatus.Queued, "sport")));
                // News is now Success, so a Queued search for "news" finds nothing; status and
                // text are combined.
                Assert.Empty(repository.LoadWithStatus(SessionLinkStatus.Queued, "news"));
                Assert.Equal(new[] { Other, Sport }, Uris(repository.LoadForLevel(2)).OrderBy(u => u));
                // Relative-path lookup ignores case: "DOCS/news.html" matches the stored
                // "docs/news.html".
                Assert.True(repository.ContainsLinkWithRelativePath("DOCS/news.html"));
                Assert.False(repository.ContainsLinkWithRelativePath("docs/sport.html"));

                // The handled flag is separate from status: Sport stays Queued but reports handled
                // once set.
                Assert.False(repository.IsHandled(Sport));
                repository.SetHandled(Sport);
                Assert.True(repository.IsHandled(Sport));
            }
        }

        [Theory]
        [InlineData("\"news")]
        [InlineData("news AND (")]
        public void UnparsableQueryFallsBackToPlainWords(string query)
        {
            using (var repository = Open(ProjectRepositoryMode.ReCreate, Link(News, 1, SessionLinkStatus.Queued), Link(Sport, 1, SessionLinkStatus.Queued)))
            {
                // The unbalanced quote and the dangling "AND (" still match News alone, as the
                // plain word "news" would.
                Assert.Equal(new[] { News }, Uris(repository.LoadAll(query)));
                Assert.Equal(new[] { News }, Uris(repository.LoadWithStatus(SessionLinkStatus.Queued, query)));
            }
        }

        [Fact]
        public void LoadBatchGivesHighPriorityFirstThenNullUntilMoreIsQueued()
        {
            using (var repository = Open(ProjectRepositoryMode.ReCreate,
                Link(Other, 1, SessionLinkStatus.Queued, SessionLinkPriority.Low), Link(News, 1, SessionLinkStatus.Queued),
                Link(Sport, 1, SessionLinkStatus.Queued, SessionLinkPriority.High), Link("http://site.test/done", 1, SessionLinkStatus.Success)))
            {
                // High priority comes first, so a batch of one gives Sport.
                Assert.Equal(new[] { Sport }, Uris(repository.LoadBatch(1)));
                // The same links come back on a second call, so LoadBatch does not take them out
                // of the queue. The order is High, Medium, Low, and the Success link is left out.
                Assert.Equal(new[] { Sport, News, Other }, Uris(repository.LoadBatch(10)));

                foreach (var uri in new[] { Sport, News, Other })
                    repository.SaveLink(Link(uri, 1, SessionLinkStatus.Success));
                // With nothing queued, the first call gives an empty list and the next gives null.
                Assert.Empty(repository.LoadBatch(10));
                Assert.Null(repository.LoadBatch(10));

                repository.SaveLink(Link("http://site.test/new", 1, SessionLinkStatus.Queued));
                // A newly queued link makes LoadBatch return links again after it gave null.
                Assert.Equal(new[] { "http://site.test/new" }, Uris(repository.LoadBatch(10)));
            }
        }

        [Fact]
        public void ReCreateEmptiesAndStartKeepsTheIndexWithASnapshotOfThePreviousRun()
        {
            // The second ReCreate wipes Other, so only News survives into the Start run.
            Open(ProjectRepositoryMode.ReCreate, Link(Other, 1, SessionLinkStatus.Success)).Dispose();
            Open(ProjectRepositoryMode.ReCreate, Link(News, 1, SessionLinkStatus.Success, path: "news.html")).Dispose();

            using (var repository = Open(ProjectRepositoryMode.Start, Link(Sport, 1, SessionLinkStatus.Queued)))
            {
                Assert.Equal(new[] { News, Sport }, Uris(repository.LoadAll()).OrderBy(u => u));
                Assert.True(repository.ContainsLinkWithRelativePath("news.html"));
                // LoadFromPreviousRun reads a snapshot of the earlier run. Sport was added in this
                // run, so it has no entry there.
                Assert.Equal(SessionLinkStatus.Success, repository.LoadFromPreviousRun(News).Status);
                Assert.Null(repository.LoadFromPreviousRun(Sport));
            }
            using (var repository = Open(ProjectRepositoryMode.Start))
            {
                // The next Start run sees Sport with the Queued status it had when the last run
                // ended.
                Assert.Equal(SessionLinkStatus.Queued, repository.LoadFromPreviousRun(Sport).Status);
            }
        }

        [Fact]
        public void ContinueRequeuesUnfinishedLinksAndCountsTheRun()
        {
            var statuses = (SessionLinkStatus[])Enum.GetValues(typeof(SessionLinkStatus));
            // One link per status value, each address ending in the status name.
            Open(ProjectRepositoryMode.ReCreate, statuses.Select(s => Link("http://site.test/" + s, 1, s)).ToArray()).Dispose();

            using (var repository = Open(ProjectRepositoryMode.Continue))
            {
                Assert.Equal(new[] { "Failed", "InProgress", "Queued" },
                    Uris(repository.LoadWithStatus(SessionLinkStatus.Queued)).Select(u => u.Substring(17)).OrderBy(u => u));
                // All but the aborted link are queued; Success, Scanned and Preview were processed
                Assert.Equal(statuses.Length - 1, repository.CurrentRunQueueCount);
                Assert.Equal(3, repository.CurrentRunProcessedLinkCount);
                // The aborted link is not queued again; it is marked handled.
                Assert.True(repository.IsHandled("http://site.test/Aborted"));
            }
        }

        [Fact]
        public void ReadOnlyReadsWithoutAWriter()
        {
            // ReadOnly on a directory that holds no repository gives an empty list and does not
            // throw.
            using (var repository = Open(ProjectRepositoryMode.ReadOnly))
                Assert.Empty(repository.LoadAll());

            Open(ProjectRepositoryMode.ReCreate, Link(News, 3, SessionLinkStatus.Scanned)).Dispose();
            using (var repository = Open(ProjectRepositoryMode.ReadOnly))
            {
                Assert.Equal(new[] { News }, Uris(repository.LoadWithStatus(SessionLinkStatus.Scanned, "news")));
                // In ReadOnly mode, text search and level queries still work on the stored link.
                Assert.Equal(new[] { News }, Uris(repository.LoadForLevel(3)));
            }
        }

        [Fact]
        public async Task ProjectStateIsSavedAndLoadedAndNullWhenNoneWasSaved()
        {
            var repository = new ProjectStateRepository(_dir);
            // Before anything is saved, both load calls give null.
            Assert.Null(repository.Load());
            Assert.Null(await repository.LoadAsync());

            // The test makes the Database subfolder itself before SaveAsync is called.
            Directory.CreateDirectory(Path.Combine(_dir, "Database"));
            // 1L << 40 is 1,099,511,627,776, beyond the int range, so this checks that the byte
            // total keeps 64 bits.
            await repository.SaveAsync(new ProjectState { Status = ProjectStatus.Aborted, LinksProcessed = 7, TotalBytesDownloaded = 1L << 40 });

            // Both the sync load on the saving instance and the async load on a new instance must
            // give the saved values.
            foreach (var state in new[] { repository.Load(), await new ProjectStateRepository(_dir).LoadAsync() })
            {
                Assert.Equal(ProjectStatus.Aborted, state.Status);
                Assert.Equal(7, state.LinksProcessed);
                Assert.Equal(1L << 40, state.TotalBytesDownloaded);
            }
        }
    }
}
