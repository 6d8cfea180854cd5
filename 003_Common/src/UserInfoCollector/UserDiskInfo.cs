/*
 * Describes one physical disk: size in bytes, caption as the model, serial number and partition
 * count.
 */
using System;

namespace Common.UserInfoCollector
{

    public class UserDiskInfo
    {
        public UInt64 Size { get; set; }

        public String Model { get; set; }
        public String SerialNumber { get; set; }
        public UInt32 PartitionCount { get; set; }

    }
}
