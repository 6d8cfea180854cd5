/*
 * Gathers hardware, operating system and Office details into a UserSystemInfo, mostly through WMI
 * queries. CollectInfo fills the e-mail, the fixed drives and the total capacity itself, then runs
 * the disk, OS, computer, model and Office collectors in turn. CollectIdentificationInfo runs only
 * the computer and model collectors. Each collector catches and logs its own exceptions at Trivial
 * level, so a failing query leaves its fields unset while the others still run.
 */
using System;
using System.IO;
using System.Management;
using Common.Logger;
using Common.Systems;
using Common.UserInfoCollector;

namespace Common.UserInfoCollector
{
    public static class SystemInfoCollector
    {
        /// <summary>
        /// settings supplies only the e-mail address.
        /// </summary>
        public static UserSystemInfo CollectInfo(UserSettings settings)
        {
            LogWriter.LogEntry("UserSystemInfo_CollectInfo", LogDetailLevel.Trivial);
            UserSystemInfo systemInfo = new UserSystemInfo();

            systemInfo.EMail = settings.UserEmail;

            string[] drives = Environment.GetLogicalDrives();
            systemInfo.DiskCapacity = 0;
            // Only fixed drives that are ready count, and DiskCapacity is the sum of their
            // TotalSize in bytes. For example, two ready fixed drives of 500 GB and 250 GB give
            // 750 GB; removable, network and unready drives are skipped.
            foreach (string drive in drives)
            {
                DriveInfo nDriveInfo = new DriveInfo(drive);
                if (nDriveInfo.DriveType == DriveType.Fixed && nDriveInfo.IsReady)
                {
                    systemInfo.Drives.Add(nDriveInfo);
                    systemInfo.DiskCapacity += nDriveInfo.TotalSize;
                }
            }

            CollectDiskInfo(systemInfo);
            CollectOSInfo(systemInfo);
            CollectComputerInfo(systemInfo);
            CollectModelInfo(systemInfo);
            CollectOfficeInfo(systemInfo);


            return systemInfo;
        }

        /// <summary>
        /// Returns a UserSystemInfo with only the manufacturer, model, system type, memory, UUID
        /// and board serial filled.
        /// </summary>
        public static UserSystemInfo CollectIdentificationInfo()
        {
            LogWriter.LogEntry("UserSystemInfo_CollectIdentificationInfo", LogDetailLevel.Trivial);
            UserSystemInfo systemInfo = new UserSystemInfo();
            CollectComputerInfo(systemInfo);
            CollectModelInfo(systemInfo);
            
            return systemInfo;
        }

        /// <summary>
        /// Reads the first Win32_ComputerSystem row for the maker, model, system type and memory in
        /// bytes. It then reads the first Win32_ComputerSystemProduct row for the UUID. Both
        /// queries share one try, so a failure in the first also skips the UUID query.
        /// </summary>
        private static void CollectComputerInfo(UserSystemInfo systemInfo)
        {
            try
            {
                ManagementObjectSearcher computerSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                foreach (ManagementObject obj in computerSearcher.Get())
                {
                    systemInfo.Manufacturer = (String)obj.GetPropertyValue("Manufacturer");
                    systemInfo.Model = (String)obj.GetPropertyValue("Model");
                    systemInfo.SystemType = (String)obj.GetPropertyValue("SystemType");
                    // TotalPhysicalMemory comes back as an unsigned 64-bit value, so the unboxing
                    // cast must be to UInt64.
                    systemInfo.PhysicalMemory = (UInt64)obj.GetPropertyValue("TotalPhysicalMemory");
                    break; //Only first
                }
                ManagementObjectSearcher managementSearcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                foreach (ManagementObject obj in managementSearcher.Get())
                {
                    systemInfo.ComputerUUID = (string)obj["UUID"];
                    LogWriter.LogEntry(string.Format("SystemInfoCollector.CollectComputerInfo: {0}", systemInfo.ComputerUUID), LogDetailLevel.Trivial);
                    break; //Only first
                }

            }
            catch (Exception err)
            {
                LogWriter.LogEntry(string.Format("Exception in SystemInfoCollector.CollectComputerInfo: {0}", err.ToString()), LogDetailLevel.Trivial);
            }
        }

        /// <summary>
        /// Reads the board serial number from the first Win32_BaseBoard row.
        /// </summary>
        private static void CollectModelInfo(UserSystemInfo systemInfo)
        {
            try
            {
                ManagementObjectSearcher motherBoardSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");
                foreach (ManagementObject obj in motherBoardSearcher.Get())
                {
                    systemInfo.SerialNumber = (String)obj.GetPropertyValue("SerialNumber");
                    LogWriter.LogEntry(string.Format("CollectModelInfo: {0}", systemInfo.SerialNumber), LogDetailLevel.Trivial);
                    break; //Only first
                }
            }
            catch (Exception err)
            {
                LogWriter.LogEntry(string.Format("Exception in SystemInfoCollector.CollectModelInfo: {0}", err.ToString()), LogDetailLevel.Trivial);
            }
        }

        /// <summary>
        /// OSVersion combines the WMI caption with the service pack, full version and build number
        /// from Environment.OSVersion, for example "caption, service pack (version 6.2.9200.0;
        /// build 9200)".
        /// </summary>
        private static void CollectOSInfo(UserSystemInfo systemInfo)
        {
            try
            {
                ManagementObjectSearcher osSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject obj in osSearcher.Get())
                {

                    systemInfo.OSVersion = string.Format("{0} {1} (version {2}; build {3})"
                        , (String)obj.GetPropertyValue("Caption")
                        , Environment.OSVersion.ServicePack
                        , Environment.OSVersion.Version.ToString(), Environment.OSVersion.Version.Build);
                    // The OS SerialNumber property is stored as the product ID.
                    systemInfo.OSProductID = (String)obj.GetPropertyValue("SerialNumber");
                    break; //Only first
                }

            }
            catch (Exception err)
            {
                LogWriter.LogEntry(string.Format("Exception in SystemInfoCollector.CollectOSInfo: {0}", err.ToString()), LogDetailLevel.Trivial);
            }
        }

        /// <summary>
        /// Adds one UserDiskInfo for every Win32_DiskDrive row, unlike the other collectors, which
        /// keep only the first row. If a cast fails for a disk, the loop ends and the disks already
        /// added stay.
        /// </summary>
        private static void CollectDiskInfo(UserSystemInfo systemInfo)
        {
            try
            {
                ManagementObjectSearcher driveSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject obj in driveSearcher.Get())
                {
                    UserDiskInfo info = new UserDiskInfo
                    {
                        Size = (ulong) obj.GetPropertyValue("Size")
                        , Model = (string) obj.GetPropertyValue("Caption")
                        , PartitionCount = (UInt32) obj.GetPropertyValue("Partitions")
                        , SerialNumber = (string) obj.GetPropertyValue("SerialNumber")
                    };
                    LogWriter.LogEntry(string.Format("CollectDiskInfo: {0}", obj.GetPropertyValue("SerialNumber")), LogDetailLevel.Trivial);
                    systemInfo.Disks.Add(info);
                }
            }
            catch (Exception err)
            {
                LogWriter.LogEntry(string.Format("Exception in SystemInfoCollector.CollectDiskInfo: {0}", err.ToString()), LogDetailLevel.Trivial);
            }
        }
        /// <summary>
        /// Takes the first Win32_SoftwareFeature whose caption starts with Microsoft Office for the
        /// name and version. It then searches Win32_Product for an entry with the same name,
        /// compared case-insensitively, to get its product ID. The inner search has its own try, so
        /// if it fails the name and version are kept.
        /// </summary>
        private static void CollectOfficeInfo(UserSystemInfo systemInfo)
        {
            try
            {
                ManagementObjectSearcher driveSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_SoftwareFeature Where caption like 'Microsoft Office%'");
                foreach (ManagementObject obj in driveSearcher.Get())
                {
                    systemInfo.OfficeVersion = (string)obj.GetPropertyValue("ProductName");
                    systemInfo.OfficeVersionNumber = (string)obj.GetPropertyValue("Version");
                    try
                    {
                        ManagementObjectSearcher prodSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Product Where caption like 'Microsoft Office%'");
                        foreach (ManagementObject obj2 in prodSearcher.Get())
                        {
                            if (((string)obj2.GetPropertyValue("Name")).Equals(systemInfo.OfficeVersion, StringComparison.InvariantCultureIgnoreCase))
                            {
                                systemInfo.OfficeProductID = (string)obj2.GetPropertyValue("ProductID");
                                break;
                            }

                        }
                    }
                    catch (Exception err)
                    {
                        LogWriter.LogEntry(string.Format("Exception in SystemInfoCollector.CollectOfficeInfo: {0}", err.ToString()), LogDetailLevel.Trivial);
                    }
                    break; //Only first
                }
            }
            catch (Exception err)
            {
                LogWriter.LogEntry(string.Format("Exception in SystemInfoCollector.CollectOfficeInfo_: {0}", err.ToString()), LogDetailLevel.Trivial);
            }
        }

    }
}
