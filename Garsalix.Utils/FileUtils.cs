/*
 * File-system helpers: creating folders on demand, copying a folder tree, making a name usable as
 * a file name, and relative paths. EnsureFileDirectoryCreated and DirectoryCopy both go through
 * EnsureDirectoryCreated, which leaves an existing folder alone.
 */
using System;
using System.IO;
using System.Linq;

namespace Garsalix.Utils
{
    public static class FileUtils
    {
        public static void EnsureDirectoryCreated(string directory)
        {
            // Null or empty is skipped, which covers GetDirectoryName returning null for a root
            // path.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public static void EnsureFileDirectoryCreated(string fileName)
        {
            EnsureDirectoryCreated(Path.GetDirectoryName(Path.GetFullPath(fileName)));
        }

        public static void DirectoryCopy(string sourceDirectory, string destinationDirectory, bool recursive)
        {
            EnsureDirectoryCreated(destinationDirectory);
            foreach (string file in Directory.GetFiles(sourceDirectory))
            {
                // Files already in the destination are overwritten. Files found only in the
                // destination stay.
                File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), true);
            }
            if (recursive)
            {
                foreach (string directory in Directory.GetDirectories(sourceDirectory))
                {
                    // The recursive call always passes true, so the whole subtree is copied.
                    DirectoryCopy(directory, Path.Combine(destinationDirectory, Path.GetFileName(directory)), true);
                }
            }
        }

        /// <summary>
        /// Replaces the characters that no file name may hold on any system.
        /// </summary>
        public static string ToSafePath(string name)
        {
            // The fixed set is added to the platform's own set so the result is the same on every
            // system. Duplicates in the array are harmless.
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            // Null becomes an empty string. For example, "a:b?.txt" becomes "a_b_.txt".
            return new string((name ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        public static string GetRelativePath(string fullPath, string baseFolder)
        {
            // The arguments are passed in swapped order, because Path.GetRelativePath takes the
            // base folder first.
            return Path.GetRelativePath(baseFolder, fullPath);
        }
    }
}
