/*
 * Implements ILog by turning each call into one timestamped line tagged with its level and the
 * name of the type that asked for the logger. Every line goes to the console's error stream, and
 * while spider logging is started it also goes to a file. The file writer is static and shared by
 * all Log instances. Start and Stop swap the writer under the same lock that Write holds, so a
 * line is never written to a disposed writer.
 */
using System;
using System.IO;
using Garsalix.Utils.Interfaces;

namespace Garsalix.Utils
{
    /// <summary>
    /// Writes log lines to the console's error stream and, while a spider logs, to a file named
    /// after its project in the logs folder beside the program.
    /// </summary>
    public class Log : ILog
    {
        /// <summary>
        /// A single lock serves both the console and the file, so lines from different threads
        /// don't interleave.
        /// </summary>
        private static readonly object Sync = new object();
        private static StreamWriter _spiderLog;
        private readonly string _source;

        private Log(string source)
        {
            _source = source;
        }

        public static ILog For(Type type)
        {
            return new Log(type.Name);
        }

        public static void StartSpiderLogging(string name)
        {
            lock (Sync)
            {
                // Any earlier file is closed first. Taking the same lock again inside Stop is
                // allowed because Monitor locks are reentrant.
                StopSpiderLogging();
                string path = Path.Combine(AppContext.BaseDirectory, "logs", name + ".log");
                FileUtils.EnsureFileDirectoryCreated(path);
                // The file is opened in append mode, so each run for the same name adds to it.
                // AutoFlush puts every line on disk as soon as it is written.
                _spiderLog = new StreamWriter(path, true) { AutoFlush = true };
            }
        }

        public static void StopSpiderLogging()
        {
            lock (Sync)
            {
                _spiderLog?.Dispose();
                _spiderLog = null;
            }
        }

        public void InfoMessage(string format, params object[] args) { Write("INFO", format, null, args); }
        public void InfoMessage(string message, Exception exception, params object[] args) { Write("INFO", message, exception, args); }
        public void WarningMessage(string format, params object[] args) { Write("WARN", format, null, args); }
        public void WarningMessage(string message, Exception exception, params object[] args) { Write("WARN", message, exception, args); }
        public void ErrorMessage(string format, params object[] args) { Write("ERROR", format, null, args); }
        public void ErrorMessage(string message, Exception exception, params object[] args) { Write("ERROR", message, exception, args); }

        private void Write(string level, string format, Exception exception, object[] args)
        {
            // With no arguments, the text skips string.Format, so braces in a plain message are
            // written as they are.
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            // Example: "14:03:07 WARN Spider: text - IOException: message". Only the exception's
            // type and message are added, not its stack trace.
            string line = string.Format("{0:HH:mm:ss} {1} {2}: {3}{4}", DateTime.Now, level, _source, text,
                exception == null ? "" : " - " + exception.GetType().Name + ": " + exception.Message);
            lock (Sync)
            {
                Console.Error.WriteLine(line);
                _spiderLog?.WriteLine(line);
            }
        }
    }
}
