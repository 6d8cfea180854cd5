/*
 * Holds the data model for browsing and restoring backups. BackupItemBase carries the fields that
 * are serialized for every item and keeps RemotePath in step with DeviceId and Path. BackupFolder
 * builds a tree through Children, Files and ParentFolder. RestoreSelections holds what the user
 * picked and narrows it by each item's ToDelete flag. FailedBackupItem records one failed item,
 * and its constructor fills every field with a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Common.Backup
{
    public class RestoreSelections
    {
        public List<BackupFolder> SelectedFolders;
        public List<BackupFile> SelectedFiles;
        public HashSet<string> Exceptions;
        public string RestorePath;
        public bool RewriteOriginal;
        public RestoreFilesFilter RestoreFilesFilter;
        public DateTime Date;

        /// <summary>
        /// DeletedOnly and NotDeletedOnly build a new list. Every other filter, RestoreBoth and
        /// Nothing included, returns the same list instance that was passed in.
        /// </summary>
        public List<BackupFile> ApplyFilesFilter(List<BackupFile> files)
        {
            switch (this.RestoreFilesFilter)
            {
                case RestoreFilesFilter.DeletedOnly:
                    return files.Where(f => f.ToDelete).ToList();
                case RestoreFilesFilter.NotDeletedOnly:
                    return files.Where(f => !f.ToDelete).ToList();
                default:
                    return files;
            }
        }

        /// <summary>
        /// Only NotDeletedOnly removes folders. Every other filter, DeletedOnly included, returns
        /// the input list unchanged.
        /// </summary>
        public List<BackupFolder> ApplyFoldersFilter(List<BackupFolder> folders)
        {
            if (this.RestoreFilesFilter == RestoreFilesFilter.NotDeletedOnly)
            {
                return folders.Where(f => !f.ToDelete).ToList();
            }
            return folders;
        }

        /// <summary>
        /// Works like ApplyFilesFilter but reads SelectedFiles. When SelectedFiles is null, the two
        /// filtering cases throw because Where rejects null, while the default case returns null.
        /// </summary>
        public List<BackupFile> FilteredFiles()
        {
            switch (this.RestoreFilesFilter)
            {
                case RestoreFilesFilter.DeletedOnly:
                    return SelectedFiles.Where(f => f.ToDelete).ToList();
                case RestoreFilesFilter.NotDeletedOnly:
                    return SelectedFiles.Where(f => !f.ToDelete).ToList();
                default:
                    return SelectedFiles;
            }
        }

        /// <summary>
        /// Unlike ApplyFoldersFilter, DeletedOnly here keeps only the folders marked ToDelete.
        /// </summary>
        public List<BackupFolder> FilteredFolders()
        {
            switch (this.RestoreFilesFilter)
            {
                case RestoreFilesFilter.DeletedOnly:
                    return SelectedFolders.Where(f => f.ToDelete).ToList();
                case RestoreFilesFilter.NotDeletedOnly:
                    return SelectedFolders.Where(f => !f.ToDelete).ToList();
                default:
                    return SelectedFolders;
            }
        }
    }

    public class BackupFileVersion
    {
        public int Number { get; set; }

        public long Size { get; set; }

        public DateTime Date { get; set; }
    }

    /// <summary>
    /// Only the base class DataMember properties are serialized, so Files, Children, ItemsFetched
    /// and RootItem come back from a data contract round trip at their defaults.
    /// </summary>
    [DataContract]
    public class BackupFolder : BackupItemBase
    {
        public bool ItemsFetched;
        public bool RootItem;
        public List<BackupFile> Files = new List<BackupFile>();
        public List<BackupFolder> Children = new List<BackupFolder>();

        public BackupFolder()
        {
            Type = BackupItemType.Folder;
        }
    }

    [Serializable, DataContract]
    public abstract class BackupItemBase
    {
        string deviceId;
        string path;
        /// <summary>
        /// ParentFolder is not a DataMember, so a deserialized item has no parent link until one is
        /// set again.
        /// </summary>
        public BackupFolder ParentFolder;

        [DataMember]
        public BackupItemType Type { get; set; }

        [DataMember]
        public bool ToDelete { get; set; }

        [DataMember]
        public string DeviceId
        {
            get
            {
                return deviceId;
            }
            set
            {
                deviceId = value;
                if (!String.IsNullOrEmpty(Path) && !String.IsNullOrEmpty(deviceId))
                {
                    RemotePath = deviceId + ":" + Path;
                }
                else
                {
                    RemotePath = Path;
                }
            }
        }

        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public DeviceType DeviceType { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Path
        {
            get { return path; }
            set
            {
                path = value;
                if (!String.IsNullOrEmpty(DeviceId))
                {
                    RemotePath = DeviceId + ":" + path;
                }
                else
                {
                    RemotePath = path;
                }
            }
        }

        /// <summary>
        /// RemotePath is not serialized. It is rebuilt through the DeviceId and Path setters when
        /// those are deserialized.
        /// </summary>
        public string RemotePath { get; private set; }

        [DataMember]
        public long Size { get; set; }

        public override string ToString()
        {
            return "Path:" + Path + ", Type:" + Type.ToString() + ", Name:" + Name;
        }
    }

    [Serializable]
    public class FailedBackupItem
    {
        public BackupItemType Type { get; set; }
        public string FolderPath { get; set; }
        public string NameOrId { get; set; }
        public int Retries { get; set; }
        public DateTime FirstFailed { get; set; }
        public string Error { get; set; }
        public FailedBackupErrorType ErrorType { get; set; }

        /// <summary>
        /// No string starts out null. ErrorType starts at General, which equals UnKnown.
        /// </summary>
        public FailedBackupItem()
        {
            Type = BackupItemType.File;
            FolderPath = String.Empty;
            NameOrId = String.Empty;
            Retries = 0;
            FirstFailed = DateTime.MinValue;
            Error = String.Empty;
            ErrorType = FailedBackupErrorType.General;
        }
    }
}
