/*
 * Copies every folder and file under sourcePath into targetPath, keeping each item's path relative
 * to sourcePath and overwriting files that already exist in the target.
 */
using System.IO;

namespace DesktopApp.Common.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// Copies the folder tree, overwriting files that exist in the target.
        /// </summary>
        public static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            // Creates the target root so that an empty source still yields a folder; the loop then
            // creates every subfolder, including empty ones, before any file is copied into it.
            Directory.CreateDirectory(targetPath);
            foreach (var directory in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(targetPath, directory.Substring(sourcePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            }

            foreach (var file in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                // The relative part is cut from the full path and its leading separator is
                // trimmed, because Path.Combine would return a rooted second part unchanged. With
                // source C:\a, the file C:\a\b\c.txt becomes b\c.txt under the target.
                File.Copy(file, Path.Combine(targetPath, file.Substring(sourcePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), true);
            }
        }
    }
}
