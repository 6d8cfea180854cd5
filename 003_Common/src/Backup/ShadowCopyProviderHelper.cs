using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Common.Logger;

namespace Common.Backup
{
    /// <summary>
    /// Volume shadow copies through WMI (Win32_ShadowCopy), one per volume, made on first use.
    /// ReloadDrives retires the current copies so later files are read from new ones; a retired
    /// copy is deleted once no backup thread reads from it. Where WMI is missing (Mono throws
    /// NotImplementedException) no copy is made and the callers read the live file.
    /// </summary>
    public static class ShadowCopyProviderHelper
    {
        private class ShadowCopy
        {
            public string Id;
            public string DeviceObject;
        }

        private static readonly object Locker = new object();
        // Volume root ("C:\") to its copy; null marks a volume whose copy could not be made.
        private static readonly Dictionary<string, ShadowCopy> Drives = new Dictionary<string, ShadowCopy>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<ShadowCopy> OldDrives = new List<ShadowCopy>();
        private static bool _wmiMissing;

        public static bool HaveOldProviders
        {
            get
            {
                lock (Locker)
                {
                    return OldDrives.Count > 0;
                }
            }
        }

        /// <summary>
        /// The path of filePath inside the shadow copy of its volume rootName, made now if there
        /// is none yet; empty when no copy can be had.
        /// </summary>
        public static string GetVSSFilePath(string rootName, string filePath)
        {
            lock (Locker)
            {
                if (!Drives.TryGetValue(rootName, out var shadow))
                {
                    shadow = CreateShadowCopy(rootName);
                    Drives[rootName] = shadow;
                }
                // The device path has no drive letter: "C:\Docs\a.txt" becomes
                // "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1\Docs\a.txt".
                return shadow == null ? string.Empty : shadow.DeviceObject + filePath.Substring(rootName.TrimEnd('\\').Length);
            }
        }

        /// <summary>
        /// Retires the current copies; the next file of each volume gets a new one.
        /// </summary>
        public static void ReloadDrives()
        {
            lock (Locker)
            {
                OldDrives.AddRange(Drives.Values.Where(d => d != null));
                Drives.Clear();
            }
        }

        /// <summary>
        /// Deletes the retired copies whose device path is not in use by a backup thread.
        /// </summary>
        public static void ClearOldDrives(string[] shadowDrivesInUse)
        {
            lock (Locker)
            {
                foreach (var shadow in OldDrives.Where(d => !shadowDrivesInUse.Contains(d.DeviceObject)).ToList())
                {
                    DeleteShadowCopy(shadow);
                    OldDrives.Remove(shadow);
                }
            }
        }

        /// <summary>
        /// Deletes every copy made, current and retired.
        /// </summary>
        public static void ClearDrives()
        {
            lock (Locker)
            {
                foreach (var shadow in OldDrives.Concat(Drives.Values.Where(d => d != null)))
                    DeleteShadowCopy(shadow);
                OldDrives.Clear();
                Drives.Clear();
            }
        }

        private static ShadowCopy CreateShadowCopy(string rootName)
        {
            if (_wmiMissing)
                return null;
            try
            {
                using (var shadowClass = new ManagementClass("Win32_ShadowCopy"))
                using (var inParams = shadowClass.GetMethodParameters("Create"))
                {
                    inParams["Volume"] = rootName;
                    inParams["Context"] = "ClientAccessible";
                    using (var outParams = shadowClass.InvokeMethod("Create", inParams, null))
                    {
                        var result = Convert.ToUInt32(outParams["ReturnValue"]);
                        if (result != 0)
                        {
                            LogWriter.LogEntry("ShadowCopyProviderHelper: Win32_ShadowCopy.Create for " + rootName + " returned " + result, LogDetailLevel.Important);
                            return null;
                        }
                        var id = (string)outParams["ShadowID"];
                        using (var shadow = new ManagementObject("Win32_ShadowCopy.ID='" + id + "'"))
                        {
                            LogWriter.LogEntry("ShadowCopyProviderHelper: shadow copy of " + rootName + " made", LogDetailLevel.Trivial);
                            return new ShadowCopy { Id = id, DeviceObject = (string)shadow["DeviceObject"] };
                        }
                    }
                }
            }
            catch (NotImplementedException)
            {
                _wmiMissing = true;
                LogWriter.LogEntry("ShadowCopyProviderHelper: WMI is not available, no shadow copies are made", LogDetailLevel.Important);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("ShadowCopyProviderHelper: could not make a shadow copy of " + rootName + ": " + ex.Message, LogDetailLevel.Important);
            }
            return null;
        }

        private static void DeleteShadowCopy(ShadowCopy shadow)
        {
            try
            {
                using (var managementObject = new ManagementObject("Win32_ShadowCopy.ID='" + shadow.Id + "'"))
                {
                    managementObject.Delete();
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("ShadowCopyProviderHelper: could not delete shadow copy " + shadow.Id + ": " + ex.Message, LogDetailLevel.Important);
            }
        }
    }
}
