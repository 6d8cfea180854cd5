/*
 * Carries the values SystemInfoCollector reads about a machine: user e-mail, OS, hardware
 * identifiers, memory, drives, disks and Office details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Common.Logger;
using Common.Systems;
using Common.UserInfoCollector;

namespace Common.UserInfoCollector
{
    public class UserSystemInfo
    {
        public string EMail { get; set; }
        public String OSVersion { get; set; }

        public String OSProductID { get; set; }

        public String ComputerUUID { get; set; }

        public String Manufacturer { get; set; }
        public String Model { get; set; }
        public String SerialNumber { get; set; }
        public String SystemType { get; set; }
        public UInt64 PhysicalMemory { get; set; }
        public List<DriveInfo> Drives { get; set; }
        public List<UserDiskInfo> Disks { get; set; }

        public String OfficeVersion { get; set; }
        public String OfficeVersionNumber { get; set; }
        public String OfficeProductID { get; set; }

        /// <summary>
        /// The total size in bytes of the ready fixed drives, filled by CollectInfo.
        /// </summary>
        public long DiskCapacity { get; set; }

        /// <summary>
        /// The lists start empty rather than null, so the collectors can add to them directly.
        /// </summary>
        public UserSystemInfo()
        {
            Drives = new List<DriveInfo>();
            Disks = new List<UserDiskInfo>();
        }
    }
}
