// Replacement for the NAppUpdate updater library (not available): the update manager's settings
// and logger that update tasks read.
using System;
using System.Collections.Generic;

namespace NAppUpdate.Framework
{
    public class UpdateManager
    {
        public static UpdateManager Instance { get; } = new UpdateManager();

        public UpdateConfiguration Config { get; } = new UpdateConfiguration();

        public Logger Logger { get; } = new Logger();
    }

    public class UpdateConfiguration
    {
        /// <summary>
        /// Folder the tasks download their files to before applying them.
        /// </summary>
        public string TempFolder { get; set; }

        /// <summary>
        /// Files that must be restarted after a cold update.
        /// </summary>
        public List<string> DependenciesForColdUpdate { get; set; }
    }

    /// <summary>
    /// Writes the update process's lines to the console's error stream.
    /// </summary>
    public class Logger
    {
        public enum SeverityLevel
        {
            Debug,
            Info
        }

        public void Log(SeverityLevel level, string message, params object[] args)
        {
            Console.Error.WriteLine("{0:HH:mm:ss} {1} {2}", DateTime.Now, level, args.Length == 0 ? message : string.Format(message, args));
        }

        public void Log(string message, params object[] args)
        {
            Log(SeverityLevel.Info, message, args);
        }
    }
}
