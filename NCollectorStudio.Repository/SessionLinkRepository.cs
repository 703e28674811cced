using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Garsalix.Utils;
using Garsalix.Utils.Interfaces;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using NCollectorStudio.Repository.Core;
using ServiceStack;
using ServiceStack.Text;

namespace NCollectorStudio.Repository
{
	/// <summary>
	/// Lucene-backed store of crawl links keyed by request URI, plus in-memory sets for duplicate
	/// URIs and taken local paths; dispose it to release the writer and its index lock.
	/// </summary>
	public class SessionLinkRepository : IDisposable
	{
		static ILog Log = Garsalix.Utils.Log.For(typeof(SessionLinkRepository));

		/// <summary>
		/// Static, so the searcher refresh is serialised across every instance in the process, not
		/// just this one.
		/// </summary>
		private static readonly object _searcherLock = new object();
		/// <summary>
		/// Static lock that keeps auto-commits and explicit commits from running at the same time,
		/// across all instances.
		/// </summary>
		private static readonly object _commitLock = new object();

		private readonly ProjectRepositoryMode _mode;
		private readonly string _indexDirectory;
		private readonly FSDirectory _luceneDirectory;
		private readonly Term _idTermTemplate;
		private readonly Analyzer _analyzer;
		private readonly IndexWriter _writer;
		private IndexSearcher _searcher;
		private readonly IndexSearcher _previousRunSearcher;

		public int CurrentRunQueueCount
		{
			get { return _currentRunQueueCount; }
		}

		public int CurrentRunProcessedLinkCount
		{
			get { return _currentRunProcessedLinkCount; }
		}

		/// <summary>
		/// Only counted while resuming in Continue mode; in every other mode both counts stay zero.
		/// </summary>
		readonly int _currentRunQueueCount;
		readonly int _currentRunProcessedLinkCount;
		bool _moreIsQueued;
		bool _previousLoadEmpty;
		int _uncommittedChangesCount;
		// Kept in memory for fast duplicate link checks
		private readonly ConcurrentDictionary<string, bool> _currentRunLinkCollection = new ConcurrentDictionary<string, bool>();
		// Kept in memory for fast already exists check on localrelativepath
		private readonly ConcurrentDictionary<string, bool> _localRelativePathCache = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

		#region Lucene Fields

		// Name of the Lucene fields
		private const string LUCENE_FIELD_ID = "id";
		private const string LUCENE_FIELD_STATUS = "status";
		private const string LUCENE_FIELD_SEARCH = "search";
		private const string LUCENE_FIELD_LEVEL = "level";
		private const string LUCENE_FIELD_SERIALIZED = "serialized";

		#endregion

		/// <summary>
		/// ReCreate wipes the index, Continue resumes it as it stands, Start keeps it but snapshots
		/// it as the previous run, and ReadOnly opens no writer.
		/// </summary>
		public SessionLinkRepository(string targetDirectory, ProjectRepositoryMode mode)
		{
			_mode = mode;
			string databaseDirectory = Path.Combine(targetDirectory, "Database");
			_indexDirectory = Path.Combine(databaseDirectory, "SessionLinkIndex");
			string indexPreviousRunDirectory = Path.Combine(databaseDirectory, "SessionLinkIndex_PreviousRun");

			// Ensure that the lucene index directory exists
			FileUtils.EnsureDirectoryCreated(_indexDirectory);
			_luceneDirectory = FSDirectory.Open(new DirectoryInfo(_indexDirectory));

			// This check happens before any writer is opened, so in Start mode it reflects what
			// was on disk before this run.
			bool sessionLinkRepositoryExists = DirectoryReader.IndexExists(_luceneDirectory);

			// Open up for previously created link repository
			if (_mode == ProjectRepositoryMode.Continue)
			{
				FSDirectory previousLuceneDirectory = FSDirectory.Open(new DirectoryInfo(indexPreviousRunDirectory));
				if (DirectoryReader.IndexExists(previousLuceneDirectory))
				{
					_previousRunSearcher = new IndexSearcher(DirectoryReader.Open(previousLuceneDirectory));
				}
			}
			else if (_mode == ProjectRepositoryMode.Start & sessionLinkRepositoryExists)
			{
				// Copy previously created link repository to another temporary directory...
				try
				{
					// The old snapshot is removed first so the copy does not merge stale segment
					// files into the new one.
					if (System.IO.Directory.Exists(indexPreviousRunDirectory))
						System.IO.Directory.Delete(indexPreviousRunDirectory, true);

					FileUtils.DirectoryCopy(_indexDirectory, indexPreviousRunDirectory, true);
				}
				catch (Exception ex)
				{
					// A failed copy is only logged; the previous-run searcher then opens whatever
					// is left, or nothing, and LoadFromPreviousRun returns null.
					Log.ErrorMessage("An error occurred while copying previous run to the backup directory - timestamping functionality will not work.", ex);
				}

				FSDirectory previousLuceneDirectory = FSDirectory.Open(new DirectoryInfo(indexPreviousRunDirectory));
				if (DirectoryReader.IndexExists(previousLuceneDirectory))
				{
					_previousRunSearcher = new IndexSearcher(DirectoryReader.Open(previousLuceneDirectory));
				}
			}

			_idTermTemplate = new Term(LUCENE_FIELD_ID);

			// mode can be one of the following enum values from ProjectRepositoryMode
			switch (mode)
			{
				// Completely recreate the link repository
				case ProjectRepositoryMode.ReCreate:
					_analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
					// OpenMode CREATE discards any existing documents in the index.
					_writer = new IndexWriter(_luceneDirectory, new IndexWriterConfig(LuceneVersion.LUCENE_48, _analyzer) { OpenMode = OpenMode.CREATE });
					break;
				// Use previously created link repository to continue from where execution was last stopped
				case ProjectRepositoryMode.Continue:
					_analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
					if (IndexWriter.IsLocked(_luceneDirectory))
					{
						Log.WarningMessage(string.Format("Locked lucene index found at \"{0}\". Attempting unlock.", _indexDirectory));
						// A leftover lock from a crashed run would make the writer constructor
						// fail, so it is cleared first.
						IndexWriter.Unlock(_luceneDirectory);
					}
					_writer = new IndexWriter(_luceneDirectory, new IndexWriterConfig(LuceneVersion.LUCENE_48, _analyzer) { OpenMode = OpenMode.CREATE_OR_APPEND });

					var query = new MatchAllDocsQuery();
					var searcher = GetSearcher();
					// Reads every document through the writer's near-real-time reader; SaveLink
					// calls inside the loop do not change this hit list.
					var hits = searcher.Search(query, int.MaxValue);

					foreach (var scoreDoc in hits.ScoreDocs)
					{
						var sessionLink = FromDocument(searcher.Doc(scoreDoc.Doc));

						// Reset the status of any that were in flight.
						if (sessionLink.Status == SessionLinkStatus.InProgress || sessionLink.Status == SessionLinkStatus.Failed)
						{
							sessionLink.Status = SessionLinkStatus.Queued;
							SaveLink(sessionLink);
						}

						if (sessionLink.Status == SessionLinkStatus.Success || sessionLink.Status == SessionLinkStatus.Preview)
						{
							if (!string.IsNullOrEmpty(sessionLink.LocalRelativePath))
							{
								_localRelativePathCache.TryAdd(sessionLink.LocalRelativePath, true);
							}
						}

						// These are items we are resuming at the point they had reached previously.
						if (sessionLink.Status == SessionLinkStatus.Preview || sessionLink.Status == SessionLinkStatus.Success ||
							sessionLink.Status == SessionLinkStatus.Scanned)
						{
							_currentRunProcessedLinkCount++;
						}

						// If not aborted - then add to queue count - which is a grand total of links that were queued from this run or the previous, or picked up later in the run
						if (sessionLink.Status != SessionLinkStatus.Aborted)
						{
							_currentRunQueueCount++;
						}

						if (!string.IsNullOrEmpty(sessionLink.RequestUri))
						{
							_currentRunLinkCollection.TryAdd(sessionLink.RequestUri, true);
						}
					}

					break;
				// Start clean
				case ProjectRepositoryMode.Start:
					_analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
					if (IndexWriter.IsLocked(_luceneDirectory))
					{
						Log.WarningMessage(string.Format("Locked lucene index found at \"{0}\". Attempting unlock.", _indexDirectory));
						IndexWriter.Unlock(_luceneDirectory);
					}
					_writer = new IndexWriter(_luceneDirectory, new IndexWriterConfig(LuceneVersion.LUCENE_48, _analyzer) { OpenMode = OpenMode.CREATE_OR_APPEND });
					if (sessionLinkRepositoryExists)
					{
						// Only Success and Preview links mark a local path as taken, matching the
						// rule used when resuming.
						foreach (SessionLink link in LoadWithStatus(SessionLinkStatus.Success, null, int.MaxValue))
						{
							if (!string.IsNullOrEmpty(link.LocalRelativePath))
							{
								_localRelativePathCache.TryAdd(link.LocalRelativePath, true);
							}
						}
						foreach (SessionLink link in LoadWithStatus(SessionLinkStatus.Preview, null, int.MaxValue))
						{
							if (!string.IsNullOrEmpty(link.LocalRelativePath))
							{
								_localRelativePathCache.TryAdd(link.LocalRelativePath, true);
							}
						}

					}
					break;
				case ProjectRepositoryMode.ReadOnly:
					break;
				default:
					throw new ArgumentOutOfRangeException("mode");
			}
		}

		#region Private

		/// <summary>
		/// Lazily builds the searcher; outside ReadOnly it is rebuilt whenever the writer's reader
		/// differs, so uncommitted SaveLink changes are seen. Returns null in ReadOnly mode when no
		/// index exists.
		/// </summary>
		private IndexSearcher GetSearcher()
		{
			lock (_searcherLock)
			{
				if (_searcher == null)
				{
					if (_mode == ProjectRepositoryMode.ReadOnly)
					{
						// A directory reader is always read-only, and no writer exists in this
						// mode.
						_searcher = DirectoryReader.IndexExists(_luceneDirectory) ? new IndexSearcher(DirectoryReader.Open(_luceneDirectory)) : null;
					}
					else
					{
						_searcher = new IndexSearcher(DirectoryReader.Open(_writer, true));
					}
				}
				else if (_mode != ProjectRepositoryMode.ReadOnly)
				{
					var reader = DirectoryReader.OpenIfChanged((DirectoryReader)_searcher.IndexReader, _writer, true);
					if (reader != null)
					{
						Log.InfoMessage("The reader used by the searcher is different from the writer, so recreating the searcher");
						_searcher.IndexReader.Dispose();
						_searcher = new IndexSearcher(reader);
					}
				}
			}
			return _searcher;
		}

		/// <summary>
		/// Add link
		/// </summary>
		/// <param name="sessionLink"></param>
		public void AddLink(SessionLink sessionLink)
		{
			SaveLink(sessionLink);
		}

		private string SearchableUri(string uri)
		{
			if (string.IsNullOrEmpty(uri))
			{
				return string.Empty;
			}

			// Make searchable: the full uri followed by the uri without scheme, split on slashes
			var builder = new StringBuilder();
			builder.Append(uri);
			builder.Append(" ");
			builder.Append(uri.Replace("https://", "").Replace("ftp://", "").Replace("http://", "").Replace("/", " "));
			return builder.ToString();
		}

		private Document ToDocument(SessionLink sessionLink)
		{
			// Add Uri as a primary key, stored and not analyzed
			var id = new Field(LUCENE_FIELD_ID, sessionLink.RequestUri, Field.Store.YES, Field.Index.NOT_ANALYZED);

			// Add Status as a searchable and unstored field
			var status = new Field(LUCENE_FIELD_STATUS, sessionLink.Status.ToString(), Field.Store.NO,
									Field.Index.NOT_ANALYZED);

			// Add For searchable
			var search = new Field(LUCENE_FIELD_SEARCH, SearchableUri(sessionLink.RequestUri), Field.Store.NO, Field.Index.ANALYZED);

			// Add serialized as jsv single line, stored but not indexed
			var serialized = new Field(LUCENE_FIELD_SERIALIZED, sessionLink.ToJsv(), Field.Store.YES, Field.Index.NO);

			// Add level as numeric field, searchable but unstored
			var level = new Int32Field(LUCENE_FIELD_LEVEL, sessionLink.Level, Field.Store.NO);

			var document = new Document();
			document.Add(id);
			document.Add(status);
			document.Add(level);
			document.Add(search);
			document.Add(serialized);

			// Set boost based upon priority
			if (sessionLink.Priority == SessionLinkPriority.High)
			{
				// A boost only changes relevance scores, so higher-priority queued links tend to
				// come first in a LoadBatch result; Lucene 4 has no document boost, so the status
				// field, which every status query matches, carries it. Norms keep a boost only in
				// steps of a quarter near 1, so 1.2 would be stored as 1 and High must be 1.25.
				status.Boost = 1.25f;
			}

			if (sessionLink.Priority == SessionLinkPriority.Low)
			{
				status.Boost = 0.8f;
			}

			return document;
		}

		private SessionLink FromDocument(Document document)
		{
			// Only the JSV blob is read back; the indexed fields exist just for searching.
			return document.GetField(LUCENE_FIELD_SERIALIZED).GetStringValue().FromJsv<SessionLink>();
		}

		/// <summary>
		/// Add links
		/// </summary>
		/// <param name="linksToAdd"></param>
		public void AddLinks(IEnumerable<SessionLink> linksToAdd)
		{
			foreach (SessionLink sessionLink in linksToAdd)
			{
				SaveLink(sessionLink);
			}
		}

		/// <summary>
		/// Add / Update link
		/// </summary>
		/// <param name="sessionLink"></param>
		public void SaveLink(SessionLink sessionLink)
		{
			// Update document
			var term = new Term(LUCENE_FIELD_ID, sessionLink.RequestUri);
			// UpdateDocument deletes any document with the same id term and then adds this one, so
			// a URI is stored at most once.
			_writer.UpdateDocument(term, ToDocument(sessionLink));
			// Update local relative path cache
			if (!string.IsNullOrEmpty(sessionLink.LocalRelativePath))
			{
				// Paths are only ever added to the cache, never removed, even when a link's status
				// changes.
				_localRelativePathCache.TryAdd(sessionLink.LocalRelativePath, true);
			}
			// Has more queued?
			if (sessionLink.Status == SessionLinkStatus.Queued)
			{
				_moreIsQueued = true;
			}
			// Pseudo auto-commit
			Interlocked.Increment(ref _uncommittedChangesCount);
			// Roughly every 200 saves the writer commits; the count is read again under the lock
			// so that two threads crossing the threshold together commit only once.
			if (_uncommittedChangesCount > 200)
			{
				// Prevent concurrent auto commits
				lock (_commitLock)
				{
					if (_uncommittedChangesCount > 200)
					{
						_uncommittedChangesCount = 0;
						Log.InfoMessage("Committing current state of the index");
						_writer.Commit();
					}
				}
			}
		}

		/// <summary>
		/// Commit link repository writer
		/// Note: consider SaveLink() to be asynchronous when synchronous a must
		/// </summary>
		public void CommitWriter()
		{
			// Prevent concurrent auto commits
			lock (_commitLock)
			{
				_uncommittedChangesCount = 0;
				Log.InfoMessage("Committing current state of the index");
				_writer.Commit();
			}
		}

		public IList<SessionLink> LoadBatch(int batchSize)
		{
			// After an empty batch, the index is not searched again until SaveLink queues another
			// link; null, unlike an empty list, signals that nothing is left.
			if (_previousLoadEmpty && !_moreIsQueued)
				return null;

			// Cleared before the search, so a link queued while it runs is not lost.
			_moreIsQueued = false;
			var result = LoadWithStatus(SessionLinkStatus.Queued, null, batchSize);

			_previousLoadEmpty = result.Count == 0;
			return result;

		}

		/// <summary>
		/// Load SessionLink from previous run
		/// </summary>
		/// <param name="requestUri"></param>
		/// <returns></returns>
		public SessionLink LoadFromPreviousRun(string requestUri)
		{
			if (_previousRunSearcher != null)
			{
				var query = new TermQuery(new Term(LUCENE_FIELD_ID, requestUri));
				var topDocs = _previousRunSearcher.Search(query, 1);
				// Ids are not analyzed, so only an exact URI match is found.
				return topDocs.ScoreDocs.Length == 0 ? null : FromDocument(_previousRunSearcher.Doc(topDocs.ScoreDocs[0].Doc));
			}

			return null;
		}

		public bool ContainsLinkWithRelativePath(string localRelativePath)
		{
			return _localRelativePathCache.ContainsKey(localRelativePath);
		}

		/// <summary>
		/// Close link repository
		/// </summary>
		public void Close()
		{
			// Finish any existing Lucene work
			if (_searcher != null)
				_searcher.IndexReader.Dispose();

			if (_previousRunSearcher != null)
				_previousRunSearcher.IndexReader.Dispose();

			_searcher = null;

			if (_writer != null)
				_writer.Dispose();

			if (_analyzer != null)
			{
				_analyzer.Dispose();
			}
		}

		/// <summary>
		/// Load all links from link repository matching the search query
		/// Note: If no search query is passed all links are returned.
		/// </summary>
		/// <param name="searchQuery"></param>
		/// <returns></returns>
		public IList<SessionLink> LoadAll(string searchQuery = null)
		{
			var result = new List<SessionLink>();
			var searcher = GetSearcher();

			if (searcher == null)
				return result;

			Query query;
			if (!string.IsNullOrEmpty(searchQuery))
			{
				var analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
				var queryParser = new QueryParser(LuceneVersion.LUCENE_48, LUCENE_FIELD_SEARCH, analyzer);
				queryParser.AllowLeadingWildcard = true;

				// The term is wrapped in wildcards for a substring match, which is why leading
				// wildcards are allowed.
				searchQuery = "*" + searchQuery + "*";
				query = GetSafeQuery(queryParser, searchQuery);
			}
			else
			{
				query = new MatchAllDocsQuery();
			}

			var hits = searcher.Search(query, int.MaxValue);

			foreach (ScoreDoc scoreDoc in hits.ScoreDocs)
			{
				result.Add(FromDocument(searcher.Doc(scoreDoc.Doc)));
			}

			return result;
		}

		/// <summary>
		/// Returns links with specified status - mostly used for the queue - but
		/// can be used to get scanned, completed etc.
		/// </summary>
		/// <param name="sessionLinkStatus"></param>
		/// <param name="searchQuery"></param>
		/// <param name="batchSize"></param>
		/// <returns></returns>
		public IList<SessionLink> LoadWithStatus(SessionLinkStatus sessionLinkStatus, string searchQuery = null, int batchSize = int.MaxValue)
		{
			var result = new List<SessionLink>();
			var searcher = GetSearcher();

			if (searcher == null)
				return result;

			var query = new BooleanQuery();

			// Match SessionLinkStatus
			query.Add(
				new TermQuery(new Term(LUCENE_FIELD_STATUS, sessionLinkStatus.ToString())), Occur.MUST);

			// Search for links
			if (!string.IsNullOrEmpty(searchQuery))
			{
				var analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
				var queryParser = new QueryParser(LuceneVersion.LUCENE_48, LUCENE_FIELD_SEARCH, analyzer);
				queryParser.AllowLeadingWildcard = true;

				searchQuery = "*" + searchQuery + "*";
				query.Add(GetSafeQuery(queryParser, searchQuery), Occur.MUST);
			}

			// Hits are ordered by score, so the boost set from priority affects which links fill a
			// limited batch.
			var hits = searcher.Search(query, batchSize);

			foreach (ScoreDoc scoreDoc in hits.ScoreDocs)
			{
				result.Add(FromDocument(searcher.Doc(scoreDoc.Doc)));
			}

			return result;
		}

		private Query GetSafeQuery(QueryParser queryParser, string query)
		{
			Query parsedQuery;
			try
			{
				parsedQuery = queryParser.Parse(query);
				return parsedQuery;
			}
			catch (ParseException)
			{
				parsedQuery = null;
			}

			if (parsedQuery == null)
			{
				// On a parse error, every character other than word characters, dots, @ and
				// hyphens becomes a space, and parsing is tried once more; an exception from this
				// second parse is not caught. The spaces left by the wildcards are trimmed so an
				// operator at either end is the first or last word.
				string sanitizedQuery = Regex.Replace(query, @"[^\w\.@-]", " ");
				sanitizedQuery = LowerFirstAndLastWordInString(sanitizedQuery.Trim());
				parsedQuery = queryParser.Parse(sanitizedQuery);
			}

			return parsedQuery;
		}

		/// <summary>
		/// Lowercases AND, OR or NOT when it is the first or last word, so the parser reads it as a
		/// term and not as a dangling operator.
		/// </summary>
		private string LowerFirstAndLastWordInString(string searchArg)
		{
			var booleanOperators = new List<string>() { "AND", "OR", "NOT" };
			string[] words = searchArg.Split(' ');
			if (words.Length == 0)
			{
				return searchArg;
			}
			if (booleanOperators.Contains(words[0]))
			{
				words[0] = words[0].ToLower();
			}
			int lastIndex = words.Length - 1;
			if (booleanOperators.Contains(words[lastIndex]) && words.Length > 1)
			{
				words[lastIndex] = words[lastIndex].ToLower();
			}
			return string.Join(" ", words);
		}

		/// <summary>
		/// Load links with chosen level.
		/// </summary>
		/// <param name="level"></param>
		/// <returns></returns>
		public IList<SessionLink> LoadForLevel(int level)
		{
			var result = new List<SessionLink>();
			var searcher = GetSearcher();
			if (searcher == null)
				return result;

			// Level is indexed as a numeric field, so the equality match has to be a range with
			// both ends inclusive.
			var query = NumericRangeQuery.NewInt32Range(LUCENE_FIELD_LEVEL, level, level, true, true);
			var hits = searcher.Search(query, int.MaxValue);

			foreach (ScoreDoc scoreDoc in hits.ScoreDocs)
			{
				result.Add(FromDocument(searcher.Doc(scoreDoc.Doc)));
			}

			return result;
		}

		protected void Dispose(bool disposing)
		{
			if (disposing)
			{
				Close();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		/// <summary>
		/// Check if uri element has already been handled.
		/// Note: This is an in-memory call making it quite fast
		/// when searching through thousands of items.
		/// </summary>
		/// <param name="absoluteUri"></param>
		/// <returns></returns>
		public bool IsHandled(string absoluteUri)
		{
			// Only reflects URIs seen in this process and those loaded when resuming in Continue
			// mode.
			return _currentRunLinkCollection.ContainsKey(absoluteUri);
		}

		/// <summary>
		/// Sets the item as handled
		/// </summary>
		/// <param name="absoluteUri"></param>
		public void SetHandled(string absoluteUri)
		{
			_currentRunLinkCollection.TryAdd(absoluteUri, true);
		}
	}
}
