using System;
using System.IO;
using Garsalix.NAppUpdate;
using NAppUpdate.Framework;
using NAppUpdate.Framework.Common;
using NAppUpdate.Framework.Sources;
using NAppUpdate.Framework.Tasks;
using Xunit;

namespace Download.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own source and temp
    /// folders.
    /// </summary>
    public class UpdateTaskTests
    {
        private readonly string _source = Directory.CreateTempSubdirectory().FullName;
        private readonly string _temp = Directory.CreateTempSubdirectory().FullName;

        public UpdateTaskTests()
        {
            // UpdateManager.Instance is shared by the whole process, so each test points its temp
            // folder at its own directory before preparing a task.
            UpdateManager.Instance.Config.TempFolder = _temp;
        }

        /// <summary>
        /// The remote file is named remoteName while LocalPath stays "setup.msi". A null updateTo
        /// means the remote name is taken from LocalPath.
        /// </summary>
        private SilentInstallerUpdateTask Prepare(string remoteName, string updateTo)
        {
            File.WriteAllText(Path.Combine(_source, remoteName), "msi");
            var task = new SilentInstallerUpdateTask { LocalPath = "setup.msi", UpdateTo = updateTo };
            task.Prepare(new LocalFolderSource(_source));
            return task;
        }

        [Theory]
        [InlineData("setup.msi", null)]
        [InlineData("remote.msi", "remote.msi")]
        public void PrepareCopiesTheInstallerIntoTheTempFolder(string remoteName, string updateTo)
        {
            Prepare(remoteName, updateTo);
            // Whatever the remote name, the copy in the temp folder is named after LocalPath.
            Assert.Equal("msi", File.ReadAllText(Path.Combine(_temp, "setup.msi")));
        }

        [Fact]
        public void PrepareFailsWhenTheSourceHasNoInstaller()
        {
            var task = new SilentInstallerUpdateTask { LocalPath = "setup.msi" };
            Assert.Throws<UpdateProcessFailedException>(() => task.Prepare(new LocalFolderSource(_source)));
        }

        [Fact]
        public void PrepareWithAnEmptyLocalPathIsANoop()
        {
            // With an empty LocalPath the source is never touched, so null is accepted and nothing
            // is written to the temp folder.
            new SilentInstallerUpdateTask { LocalPath = "" }.Prepare(null);
            Assert.Empty(Directory.GetFileSystemEntries(_temp));
        }

        [Fact]
        public void ExecuteAsksForARestartThenRunsMsiexecQuietly()
        {
            // Walk up from the test output folder until one contains stubs/msiexec. TrimEnd('/')
            // makes GetDirectoryName return the parent instead of only dropping a trailing slash.
            var stubs = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs", "msiexec")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }
            var log = Path.Combine(_source, "msiexec.log");
            // PATH changes last for the whole process. The ':' separator and '/' paths assume a
            // Unix host.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "msiexec") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The stub writes the arguments it receives to the file named by MSIEXEC_LOG.
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
            var task = Prepare("setup.msi", null);

            // Without privileges the task only asks for a restart and must not start msiexec, so
            // no log exists yet.
            Assert.Equal(TaskExecutionStatus.RequiresPrivilegedAppRestart, task.Execute(false));
            Assert.False(File.Exists(log));
            Assert.Equal(TaskExecutionStatus.Successful, task.Execute(true));
            Assert.Equal($"/package {_temp}/setup.msi /quiet /norestart\n", File.ReadAllText(log));
        }

        [Fact]
        public void ExecuteFailsWhenMsiexecExitsWithAnError()
        {
            var msiexec = Path.Combine(_source, "msiexec.exe");
            File.WriteAllText(msiexec, "#!/bin/sh\nexit 1603\n");
            File.SetUnixFileMode(msiexec, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Prepended so this script shadows any stub directory an earlier test put on PATH. Any
            // non-zero exit code must map to Failed.
            Environment.SetEnvironmentVariable("PATH", _source + ":" + Environment.GetEnvironmentVariable("PATH"));

            Assert.Equal(TaskExecutionStatus.Failed, Prepare("setup.msi", null).Execute(true));
        }
    }
}
