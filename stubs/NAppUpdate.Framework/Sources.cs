// Replacement for the NAppUpdate updater library (not available): where update tasks get their
// files from, and a source reading a local folder.
using System;
using System.IO;
using NAppUpdate.Framework.Common;

namespace NAppUpdate.Framework.Sources
{
    public interface IUpdateSource
    {
        /// <summary>
        /// Puts the file at filePath (relative to basePath) into tempLocation, which the source
        /// may change; false when it has no such file.
        /// </summary>
        bool GetData(string filePath, string basePath, Action<UpdateProgressInfo> onProgress, ref string tempLocation);
    }

    public class LocalFolderSource : IUpdateSource
    {
        private readonly string _folder;

        public LocalFolderSource(string folder)
        {
            _folder = folder;
        }

        public bool GetData(string filePath, string basePath, Action<UpdateProgressInfo> onProgress, ref string tempLocation)
        {
            var file = Path.Combine(_folder, basePath, filePath);
            if (!File.Exists(file))
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(tempLocation));
            File.Copy(file, tempLocation, true);
            onProgress?.Invoke(new UpdateProgressInfo { Message = "Copied " + filePath, Percentage = 100 });
            return true;
        }
    }
}
