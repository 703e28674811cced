// Replacement for the NAppUpdate updater library (not available): the base of update tasks,
// prepared from a source and then executed warm (in the running app) and cold (after it exits).
using System;
using NAppUpdate.Framework.Common;
using NAppUpdate.Framework.Sources;

namespace NAppUpdate.Framework.Tasks
{
    public enum TaskExecutionStatus
    {
        Successful,
        Failed,
        RequiresPrivilegedAppRestart
    }

    /// <summary>
    /// Names a task type in an update feed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class UpdateTaskAliasAttribute : Attribute
    {
        public UpdateTaskAliasAttribute(string alias)
        {
            Alias = alias;
        }

        public string Alias { get; }
    }

    [Serializable]
    public abstract class UpdateTaskBase
    {
        public abstract void Prepare(IUpdateSource source);

        public abstract TaskExecutionStatus Execute(bool coldRun);

        public abstract bool Rollback();

        protected void OnProgress(UpdateProgressInfo progress)
        {
            UpdateManager.Instance.Logger.Log(Logger.SeverityLevel.Debug, "{0}: {1} ({2}%)", GetType().Name, progress.Message, progress.Percentage);
        }
    }
}
