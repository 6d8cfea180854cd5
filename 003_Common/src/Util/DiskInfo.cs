using System.IO;

namespace Common.Util
{
    /// <summary>
    /// One logical drive of this machine. DiskName is its root as DriveInfo names it ("E:\", "/"),
    /// always ending with the directory separator; SerialNumber is the volume serial that stands
    /// in for the drive letter in stored paths of removable drives ("&lt;serial&gt;:\Docs").
    /// </summary>
    public class DiskInfo
    {
        public string DiskName { get; set; }
        public string SerialNumber { get; set; }
        public DriveType DiskType { get; set; }
        public string VolumeLabel { get; set; }

        public DiskInfo()
        {
        }

        public DiskInfo(DriveType diskType, string diskName, string serialNumber)
        {
            DiskType = diskType;
            DiskName = diskName;
            SerialNumber = serialNumber;
        }
    }
}
