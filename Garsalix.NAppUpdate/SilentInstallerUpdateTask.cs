/*
 * Downloads an MSI installer during the update's prepare phase and runs it silently with msiexec
 * during the cold run. Prepare picks the remote name (UpdateTo, else LocalPath), lists this
 * assembly as a cold-update dependency, fetches the file into the temp folder and keeps its path
 * in _installerDownloadPath for Execute. Execute first asks for a privileged restart, then
 * installs and maps msiexec's exit code to a task status. An empty LocalPath makes both steps a
 * no-op.
 */
using System;
using System.Diagnostics;
using System.IO;
using NAppUpdate.Framework;
using NAppUpdate.Framework.Common;
using NAppUpdate.Framework.Sources;
using NAppUpdate.Framework.Tasks;

namespace Garsalix.NAppUpdate
{
    [Serializable]
    [UpdateTaskAlias("silentInstallerUpdate")]
    public class SilentInstallerUpdateTask : UpdateTaskBase
    {
        /// <summary>
        /// Written by Prepare and read by Execute, so Prepare must run first on the same instance.
        /// </summary>
        private string _installerDownloadPath;

        [NauField("localPath", "The local path of the msi to execute", true)]
        public string LocalPath { get; set; }
        [NauField("updateTo", "File name on the remote location; same name as local path will be used if left blank", false)]
        public string UpdateTo { get; set; }

        public override void Prepare(IUpdateSource source)
        {
            if (string.IsNullOrEmpty(LocalPath))
            {
                UpdateManager.Instance.Logger.Log(Logger.SeverityLevel.Debug,
                    "SilentInstallerUpdateTask: LocalPath is empty, task is a noop");
                return;
            }
            
            // our file should be restarted after an update
            var fileInfo = new FileInfo(GetType().Assembly.Location);
            // Replaces any earlier list, leaving only this assembly's file name.
            UpdateManager.Instance.Config.DependenciesForColdUpdate = new System.Collections.Generic.List<string> { fileInfo.Name };

            string remoteName;
            // For example, with UpdateTo blank and LocalPath "setup.msi", the remote name is
            // "setup.msi".
            if (!string.IsNullOrEmpty(UpdateTo))
                remoteName = UpdateTo;
            else
                remoteName = LocalPath;

            // prepare the file to execute; download to temp first
            _installerDownloadPath = null;
            var localTempFile = Path.Combine(UpdateManager.Instance.Config.TempFolder, LocalPath);
            // GetData takes the path by ref, so the stored path is whatever the source leaves in
            // localTempFile.
            if (!source.GetData(remoteName, string.Empty, OnProgress, ref localTempFile))
                throw new UpdateProcessFailedException("SilentInstallerUpdateTask: Failed to get file from source");

            _installerDownloadPath = localTempFile;

            if (_installerDownloadPath == null)
                throw new UpdateProcessFailedException("SilentInstallerUpdateTask: Failed to get file from source");

            UpdateManager.Instance.Logger.Log("SilentInstallerUpdateTask: Prepared successfully; installer file: {0}", _installerDownloadPath);
        }

        public override TaskExecutionStatus Execute(bool coldRun)
        {
            // Prepare left nothing to install.
            if (string.IsNullOrEmpty(LocalPath))
                return TaskExecutionStatus.Successful;

            // The first, non-cold pass only requests the restart; msiexec runs in the cold pass.
            if(!coldRun)
                return TaskExecutionStatus.RequiresPrivilegedAppRestart;

            // The path is quoted so folders with spaces stay one argument.
            using (var process = Process.Start("msiexec.exe", "/package \"" + _installerDownloadPath + "\" /quiet /norestart"))
            {
                // The install takes as long as it takes; 0 is success and 3010 success with a
                // restart still to come, which /norestart leaves to the user.
                if (process != null)
                {
                    process.WaitForExit();
                    if (process.ExitCode == 0 || process.ExitCode == 3010)
                        return TaskExecutionStatus.Successful;
                }
            }

            // A null process or any other exit code ends here.
            return TaskExecutionStatus.Failed;
        }

        public override bool Rollback()
        {
            return true;
        }
    }
}
