using System;
using System.IO;
using System.Threading.Tasks;
using Nito.AsyncEx;
using NCollectorStudio.Repository.Core;
using ServiceStack;
using ServiceStack.Text;

namespace NCollectorStudio.Repository
{
	/// <summary>
	/// Repository to save down the state of the project
	/// Useful where previous instance was ran with "Stop" and execution can be continued.
	/// </summary>
	public class ProjectStateRepository
	{
		/// <summary>
		/// Static, so concurrent saves from any instance never interleave writes to the same stats
		/// file.
		/// </summary>
		private static readonly AsyncLock _saveMutex = new AsyncLock();

		private readonly string _databaseDirectory;
		private const string PROJECT_FILE_NAME = "project-stats.jsv";

		public ProjectStateRepository(string targetDirectory)
		{
			if (targetDirectory == null) throw new ArgumentNullException("targetDirectory");
			_databaseDirectory = Path.Combine(targetDirectory, "Database");
		}

		/// <summary>
		/// Returns null when no stats file has been saved yet.
		/// </summary>
		public ProjectState Load()
		{
			string projectFile = Path.Combine(_databaseDirectory, PROJECT_FILE_NAME);
			if (File.Exists(projectFile))
			{
				// Load data snapshot of the stats to enable opening and continuing
				return File.ReadAllText(projectFile).FromJsv<ProjectState>();
			}
			return null;
		}

		public async Task<ProjectState> LoadAsync()
		{
			if (File.Exists(Path.Combine(_databaseDirectory, PROJECT_FILE_NAME)))
				using (TextReader reader = new StreamReader(Path.Combine(_databaseDirectory, PROJECT_FILE_NAME), false))
				{
					string data = await reader.ReadToEndAsync();
					return data.FromJsv<ProjectState>();
				}
			return null;
		}

		public async Task SaveAsync(ProjectState state)
		{
			using (await _saveMutex.LockAsync())
			{
				// Serialised before the file is opened; opening with append set to false truncates
				// the file, so it is briefly empty until the write completes.
				string data = state.ToJsv();
				using (TextWriter writer = new StreamWriter(Path.Combine(_databaseDirectory, PROJECT_FILE_NAME), false))
				{
					await writer.WriteAsync(data);
				}
			}
		}
	}
}
