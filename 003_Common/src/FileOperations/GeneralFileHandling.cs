using System.IO;

namespace Common.FileOperations
{
    public static class GeneralFileHandling
    {
        /// <summary>
        /// True for an existing folder; false for a file or a path that no longer exists.
        /// </summary>
        public static bool IsDirectory(string path)
        {
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }
    }
}
