// Stands in for the AlphaFS 2.1.3 package (Alphaleonis.Win32.Filesystem), which under Mono
// throws or answers wrongly. Only the members the project calls, each doing the same work
// through System.IO. On Windows the build uses the real package.
using System;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class File
    {
        public static bool Exists(string path) { return System.IO.File.Exists(path); }

        public static void Delete(string path) { System.IO.File.Delete(path); }

        public static DateTime GetLastWriteTime(string path) { return System.IO.File.GetLastWriteTime(path); }

        public static DateTime GetCreationTime(string path) { return System.IO.File.GetCreationTime(path); }

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) { return System.IO.File.Open(path, mode, access, share); }

        public static FileStream OpenRead(string path) { return System.IO.File.OpenRead(path); }

        public static string ReadAllText(string path) { return System.IO.File.ReadAllText(path); }
    }

    public static class Directory
    {
        public static string[] GetDirectories(string path) { return System.IO.Directory.GetDirectories(path); }
    }

    public sealed class FileInfo
    {
        private readonly System.IO.FileInfo _info;

        public FileInfo(string fileName) { _info = new System.IO.FileInfo(fileName); }

        public FileAttributes Attributes { get { return _info.Attributes; } }

        public string FullName { get { return _info.FullName; } }

        public long Length { get { return _info.Length; } }

        public DirectoryInfo Directory { get { return new DirectoryInfo(_info.Directory); } }
    }

    /// <summary>
    /// This can only wrap an existing System.IO.DirectoryInfo. The AlphaFS class also has a public
    /// constructor taking a path, which this stub lacks.
    /// </summary>
    public sealed class DirectoryInfo
    {
        private readonly System.IO.DirectoryInfo _info;

        internal DirectoryInfo(System.IO.DirectoryInfo info) { _info = info; }

        public string Name { get { return _info.Name; } }

        public DirectoryInfo Root { get { return new DirectoryInfo(_info.Root); } }
    }
}
