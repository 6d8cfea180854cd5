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
    /// The drives of this machine as DriveInfo reports them, and the mapping between a removable
    /// drive's root and its serial number in stored paths: "E:\Docs" is stored as
    /// "&lt;serial&gt;:\Docs", so the same stick is found again under another letter.
    /// </summary>
    public static class DiskManager
    {
        private static readonly bool IsWindows = Path.DirectorySeparatorChar == '\\';

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// Every ready drive with its type, serial number and label.
        /// </summary>
        public static List<DiskInfo> GetDrives()
        {
            var result = new List<DiskInfo>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady)
                        continue;
                    var name = drive.Name.EndsWith(Path.DirectorySeparatorChar.ToString()) ? drive.Name : drive.Name + Path.DirectorySeparatorChar;
                    result.Add(new DiskInfo(drive.DriveType, name, GetSerialNumberFromDriveLetter(name)) { VolumeLabel = drive.VolumeLabel });
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry("Exception in DiskManager.GetDrives for " + drive.Name + ": " + ex.Message, LogDetailLevel.Trivial);
                }
            }
            return result;
        }

        /// <summary>
        /// The removable drives that have a serial number.
        /// </summary>
        public static List<DiskInfo> GetCurrentExternalHD()
        {
            return GetDrives().Where(d => d.DiskType == DriveType.Removable && !string.IsNullOrEmpty(d.SerialNumber)).ToList();
        }

        /// <summary>
        /// The volume serial number of a drive ("E:", "E:\" or a mount point) as 8 hex digits on
        /// Windows, the file system UUID elsewhere; empty when it cannot be read.
        /// </summary>
        public static string GetSerialNumberFromDriveLetter(string driveLetter)
        {
            try
            {
                if (IsWindows)
                {
                    uint serial, maxLength, flags;
                    return GetVolumeInformation(driveLetter.TrimEnd('\\') + "\\", null, 0, out serial, out maxLength, out flags, null, 0)
                        ? serial.ToString("X8") : string.Empty;
                }
                return GetUnixVolumeId(driveLetter);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in DiskManager.GetSerialNumberFromDriveLetter: " + ex.Message, LogDetailLevel.Trivial);
                return string.Empty;
            }
        }

        /// <summary>
        /// A path on a removable drive gets the drive's serial number in place of its root; any
        /// other path is returned as it is.
        /// </summary>
        public static string GetUsbFileNameWithId(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            foreach (var disk in GetCurrentExternalHD())
            {
                if (path.StartsWith(disk.DiskName, IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    return disk.SerialNumber + @":\" + path.Substring(disk.DiskName.Length);
            }
            return path;
        }

        /// <summary>
        /// The reverse of GetUsbFileNameWithId: a serial-number path of an attached drive gets the
        /// drive's root back; any other path is returned as it is.
        /// </summary>
        public static string GetUsbFileNameWithLetter(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            foreach (var disk in GetCurrentExternalHD())
            {
                var prefix = disk.SerialNumber + @":\";
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return disk.DiskName + path.Substring(prefix.Length);
                if (path.Equals(disk.SerialNumber + ":", StringComparison.OrdinalIgnoreCase))
                    return disk.DiskName;
            }
            return path;
        }

        /// <summary>
        /// The UUID of the device mounted at the mount point (from /proc/mounts and
        /// /dev/disk/by-uuid), without dashes.
        /// </summary>
        private static string GetUnixVolumeId(string mountPoint)
        {
            mountPoint = mountPoint.Length > 1 ? mountPoint.TrimEnd('/') : mountPoint;
            if (!File.Exists("/proc/mounts") || !Directory.Exists("/dev/disk/by-uuid"))
                return string.Empty;
            var device = File.ReadAllLines("/proc/mounts").Select(l => l.Split(' '))
                .Where(f => f.Length > 1 && f[1].Replace("\\040", " ") == mountPoint)
                .Select(f => f[0]).LastOrDefault();
            if (device == null)
                return string.Empty;
            foreach (var link in Directory.GetFiles("/dev/disk/by-uuid"))
            {
                var buffer = new byte[1024];
                var length = readlink(link, buffer, buffer.Length);
                if (length > 0 && Path.GetFullPath(Path.Combine("/dev/disk/by-uuid", Encoding.UTF8.GetString(buffer, 0, length))) == device)
                    return Path.GetFileName(link).Replace("-", "").ToUpperInvariant();
            }
            return string.Empty;
        }
    }
}
