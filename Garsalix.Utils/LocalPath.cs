using System.IO;

namespace Garsalix.Utils
{
    public static class LocalPath
    {
        /// <summary>
        /// The path from the folder of one saved file to another file.
        /// </summary>
        public static string GetRelativePath(string fromFile, string toFile)
        {
            return Path.GetRelativePath(Path.GetDirectoryName(Path.GetFullPath(fromFile)), Path.GetFullPath(toFile));
        }
    }
}
