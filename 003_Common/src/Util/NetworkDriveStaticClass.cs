using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Common.Logger;

namespace Common.Util
{
    /// <summary>
    /// Mapped network drives and the rewriting of their paths to UNC paths. Outside Windows a
    /// network mount has no other name, so its UNC path is its own mount path.
    /// </summary>
    public static class NetworkDriveStaticClass
    {
        private static readonly bool IsWindows = Path.DirectorySeparatorChar == '\\';

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// The ready network drives whose share is known.
        /// </summary>
        public static List<NetworkDrive> GetNetworkDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Network && d.IsReady)
                .Select(d => new NetworkDrive(d.Name, GetUNCPath(d.Name)))
                .Where(d => !string.IsNullOrEmpty(d.UNCPath)).ToList();
        }

        /// <summary>
        /// The share a drive ("Z:" or "Z:\") maps, without a trailing backslash; empty when the
        /// drive is not a network drive.
        /// </summary>
        public static string GetUNCPath(string driveLetter)
        {
            try
            {
                if (IsWindows)
                {
                    var length = 260;
                    var remoteName = new StringBuilder(length);
                    return WNetGetConnection(driveLetter.TrimEnd('\\'), remoteName, ref length) == 0
                        ? remoteName.ToString().TrimEnd('\\') : string.Empty;
                }
                var mount = driveLetter.Length > 1 ? driveLetter.TrimEnd('/') : driveLetter;
                return DriveInfo.GetDrives().Any(d => d.DriveType == DriveType.Network && d.Name.TrimEnd('/') == mount)
                    ? mount : string.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in NetworkDriveStaticClass.GetUNCPath: " + ex.Message, LogDetailLevel.Trivial);
                return string.Empty;
            }
        }

        /// <summary>
        /// A path on one of the drives gets the drive's UNC path in place of its root, e.g.
        /// "Z:\Docs" becomes "\\server\share\Docs"; any other path is returned as it is.
        /// </summary>
        public static string UpdateNetworkFileName(string path, List<NetworkDrive> drives)
        {
            if (string.IsNullOrEmpty(path) || drives == null)
                return path;
            foreach (var drive in drives)
            {
                var root = drive.DiskName.TrimEnd('\\', '/');
                if (root.Length > 0 && path.StartsWith(root, IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) &&
                    (path.Length == root.Length || path[root.Length] == '\\' || path[root.Length] == '/'))
                    return drive.UNCPath.TrimEnd('\\', '/') + path.Substring(root.Length);
            }
            return path;
        }

        /// <summary>
        /// Whether the share of a UNC path ("\\server\share\...") can be reached now.
        /// </summary>
        public static bool TryToConnect(string uncPath)
        {
            try
            {
                var parts = uncPath.TrimStart('\\').Split('\\');
                return parts.Length >= 2 && Directory.Exists(@"\\" + parts[0] + @"\" + parts[1]);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in NetworkDriveStaticClass.TryToConnect: " + ex.Message, LogDetailLevel.Trivial);
                return false;
            }
        }
    }
}
