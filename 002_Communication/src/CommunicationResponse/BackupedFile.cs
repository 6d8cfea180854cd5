/*
 * Holds a file's name and size along with a list of its backup versions; the constructor creates
 * the list empty, and only this class can replace it.
 */
using System;
using System.Collections.Generic;

namespace Communication.CommunicationResponse
{
    public class BackupedFile
    {
        public String Name { get; set; }

        public long Size { get; set; }

        public List<Common.Backup.BackupFileVersion> Versions { get; private set; }

        public BackupedFile()
        {
            Versions = new List<Common.Backup.BackupFileVersion>();
        }

    }
}
