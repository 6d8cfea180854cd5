/*
 * Records detected file-system changes as pipe-separated lines in journal files, and later merges
 * those journals and the SQLite error records into a ChangesToBackup list. Callers report changes
 * through the Add, Delete and Rename methods. These buffer lines in shared static StringBuilders
 * and append them to the detect file under locks. InitBackupList and LoadBackupList run
 * GenerateList, which moves pending journals into a temporary file and parses each with
 * ReadDataFromCsv. InitBackupList also runs ScanFolders to expand folder entries into files, and
 * both then call SaveDetectedBackup to rewrite the backup file. Cancel is checked between steps
 * and ends the work early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Backup;
using Common.Logger;
using Common.Systems;
using Common.Util;

namespace Common.FileOperations
{
    /// <summary>
    /// The buffers, the lockers and the USB list are static, so every instance appends to the same
    /// in-memory lines and the same journal files. Only the configuration, Cancel,
    /// IsSavedToBackupingFile and ChangesToBackup belong to one instance.
    /// </summary>
    public class DetectedFiles
    {
        /// <summary>
        /// List of changes which we want to backup
        /// </summary>
        public ChangesToBackup ChangesToBackup;
        /// <summary>
        /// count of tries to do some file operation
        /// </summary>
        private const int MaxTryWorkWithFile = 10;

        /// <summary>
        /// This boolean confirms if the database is already ready for take the information
        /// </summary>
        public bool IsSavedToBackupingFile { get; set; }

        /// <summary>
        /// List of external devices
        /// </summary>
        private static List<DiskInfo> _usbList = DiskManager.GetCurrentExternalHD();

        /// <summary>
        /// This object confirms if the sqlite database is needing to create an entry
        /// </summary>
        private static readonly object DetectedLocker = new object();

        /// <summary>
        /// This object confirms if the sqlite database is needing to create an entry
        /// </summary>
        private static readonly object BackupLocker = new object();

        /// <summary>
        /// This object confirms if the variable is ongoing of scanning
        /// </summary>
        private static readonly object StringLocker = new object();

        /// <summary>
        /// This object confirms if is part of the logic to add information in a string
        /// </summary>
        private static readonly StringBuilder DetectedString = new StringBuilder();

        /// <summary>
        /// Holds lines bound for the slow journal file. WriteToDetectedSlowFile empties it, and so
        /// does WriteToDetectedFile whenever it is not empty.
        /// </summary>
        private static readonly StringBuilder DetectedSlowString = new StringBuilder();

        /// <summary>
        /// Return true if there are records with ErrorCount > 0
        /// </summary>
        public static bool HaveErrorsInBackupForUser
        {
            get
            {
                try
                {
                    // Any non-zero count, with the user flag true and no settings passed, is
                    // reported as having errors.
                    return SQLiteHelper.CountErrorsInBackup(true, null, null) != 0;
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry(
                        string.Format("Exception in DetectedFiles.HaveErrorsInBackupForUser: {0}", e.ToString()),
                        LogDetailLevel.Trivial);
                }
                // Reached only after a logged exception, so a failed database query reads as "no
                // errors".
                return false;
            }
        }
        private readonly UserConfiguration _userConfiguration;
        public DetectedFiles(UserConfiguration config = null)
        {
            // A null argument falls back to the global current configuration. It is captured once,
            // so later changes to the global do not reach this instance.
            if (config == null) config = Configuration.CurrentUserConfiguration;
            _userConfiguration = config;
        }

        /// <summary>
        /// This boolean confirms if the procedure must be cancel because don't is performing that it should to do
        /// </summary>
        public bool Cancel
        {
            get;
            set;
        }
        
        /// <summary>
        ///     It updates USB name every adding file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="updateUSBList"></param>
        /// <returns></returns>
        private static string UpdateUSBFileName(string fileName, bool updateUSBList = false)
        {
            // The list is only refreshed on request; otherwise the static list loaded when the
            // class was first used is reused.
            if (updateUSBList) _usbList = DiskManager.GetCurrentExternalHD();
            var result = fileName;
            // Each disk is checked in turn against the text as already rewritten. An exact serial
            // match becomes the disk name plus a backslash. A serial prefix is replaced by the
            // disk name with colons removed. Example: serial "S1", DiskName "E:" turns "S1:\docs"
            // into "E" + ":\docs" = "E:\docs", and turns "S1" alone into "E:\".
            foreach (var disk in _usbList)
                if (disk.SerialNumber == result)
                    result = string.Format("{0}\\", disk.DiskName);
                else if (result.StartsWith(disk.SerialNumber))
                    result = disk.DiskName.Replace(":", "") + result.Substring(disk.SerialNumber.Length);
            return result;
        }

        /// <summary>
        /// This function gets the infomation for one directory 
        /// </summary>
        /// <param name="dirs">List of directory</param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        private List<FileInfo> ScanDirectory(Stack<string> dirs, string searchPattern)
        {
            // Works as a depth-first walk over the caller's stack, popping one folder per pass.
            // Folders left on the stack stay there for the next call, so repeated calls continue
            // the same scan in batches.
            var files = new List<FileInfo>();
            while (true)
            {
                // An empty stack or a cancel returns whatever was gathered so far, possibly an
                // empty list.
                if (dirs.Count == 0 || Cancel)
                    return files;
                var curDir = dirs.Pop();

                LogWriter.LogEntry(string.Format("ScanDirectory for {0} folders in stack:{1} ", curDir, dirs.Count), LogDetailLevel.Trivial);
                try { 
                    // Subfolders are pushed before the folder's own files are checked, so a folder
                    // rejected by CheckDirectory still has its qualifying subfolders scanned. A
                    // listing failure is logged, and the folder's files are still read.
                    foreach (var dirName in Directory.GetDirectories(curDir))
                        if (_userConfiguration.BackupFilter.IsContainsFoldersToBackup(dirName))
                            dirs.Push(dirName);
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format("Exception in DetectedFiles.ScanDirectory: {0}",ex.ToString()), LogDetailLevel.Trivial);
                }

                if (_userConfiguration.BackupFilter.CheckDirectory(curDir))
                    try
                    {
                        var dirInfo = new DirectoryInfo(curDir);
                        files.AddRange(dirInfo.GetFiles(searchPattern).Where(_userConfiguration.BackupFilter.CheckFile).ToList());
                        // Batch cap. For example, three folders of 40 files each give 120 > 100,
                        // and the list returns after the third. One folder is always read whole,
                        // so a batch can far exceed 100.
                        if (files.Count > 100) return files;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.LogEntry(string.Format("Exception in DetectedFiles.ScanDirectory_: {0}", ex.ToString()), LogDetailLevel.Trivial);
                    }
            }
        }

        /// <summary>
        ///     Save detected list from memory to be sure that we have all the list
        /// </summary>
        private void WriteToDetectedFile()
        {
            // DetectedLocker is also taken by GenerateList while it copies and deletes the journal
            // files, so an append cannot land between that copy and the delete. A buffer is
            // cleared only after its append succeeds; on an exception its text stays in memory and
            // goes out with the next write.
            lock (DetectedLocker)
            {
                try
                {
                    // Runs even when the buffer is empty, which creates an empty detect file if
                    // none exists.
                    File.AppendAllText(_userConfiguration.FileHandler.BackupDetectCsvFileName, DetectedString.ToString());
                    DetectedString.Clear();
                    if (DetectedSlowString.Length > 0)
                    {
                        File.AppendAllText(_userConfiguration.FileHandler.BackupDetectSlowCsvFileName, DetectedSlowString.ToString());
                        DetectedSlowString.Clear();
                    }
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry(string.Format("Exception in DetectedFiles.WriteToDetectedFile: {0}", e.ToString()), LogDetailLevel.Trivial);
                }
            }
        }

        /// <summary>
        /// Same as the slow half of WriteToDetectedFile, but it leaves the main buffer untouched.
        /// </summary>
        private void WriteToDetectedSlowFile()
        {
            lock (DetectedLocker)
            {
                try
                {
                    File.AppendAllText(_userConfiguration.FileHandler.BackupDetectSlowCsvFileName, DetectedSlowString.ToString());
                    DetectedSlowString.Clear();
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry(string.Format("Exception in DetectedFiles.WriteToDetectedSlowFile: {0}", e.ToString()), LogDetailLevel.Trivial);
                }
            }
        }

        /// <summary>
        ///     Writing data to detect.csv
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="type"></param>
        /// <param name="writeToFile"></param>
        private void AddFileToCSV(string fileName, string type, bool writeToFile = true)
        {
            // Each entry is one line, "path|type". With writeToFile false the line only waits in
            // the buffer until a later write or FlushDetected, which lets a caller send several
            // lines in one append.
            lock (StringLocker)
            {
                DetectedString.AppendFormat("{0}|{1}\n", fileName, type);
                if (writeToFile) WriteToDetectedFile();
            }
        }

        private void AddFileToSlowCSV(string fileName, string type, bool writeToFile = true)
        {
            lock (StringLocker)
            {
                DetectedSlowString.AppendFormat("{0}|{1}\n", fileName, type);
                if (writeToFile) WriteToDetectedSlowFile();
            }
        }

        /// <summary>
        /// Write into detect.csv all detected items
        /// </summary>
        public void FlushDetected()
        {
            // Takes StringLocker first so no Add or Delete call is half-way through appending
            // while the buffers are written and cleared.
            lock (StringLocker)
            {
                WriteToDetectedFile();
            }
        }

        /// <summary>
        ///     Remember has deleted folder
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="writeToFile"></param>
        public void DeleteFolder(string folderName, bool writeToFile = true)
        {
            LogWriter.LogEntry("Delete folder " + folderName, LogDetailLevel.Trivial);
            lock (StringLocker)
            {
                // The folder name is rewritten from a disk serial to a drive name. The USB list is
                // refreshed first only when writeToFile is true, so RenameFolder refreshes it
                // itself before calling with false.
                DetectedString.AppendFormat("*|{0}|Delete\n", UpdateUSBFileName(folderName, writeToFile));
                if (writeToFile) WriteToDetectedFile();
            }
        }

        /// <summary>
        ///     Remember has renamed folder
        /// </summary>
        /// <param name="oldFolderName"></param>
        /// <param name="newFolderName"></param>
        /// <param name="writeToFile"></param>
        public void RenameFolder(string oldFolderName, string newFolderName, bool writeToFile = true)
        {
            LogWriter.LogEntry("Renaming folder from " + oldFolderName + " to " + newFolderName, LogDetailLevel.Trivial);
            // The Delete line for the old name stays buffered and goes out in the same append as
            // the Backup line for the new name. The new name is written as given, without serial
            // rewriting.
            _usbList = DiskManager.GetCurrentExternalHD();
            DeleteFolder(oldFolderName, false);
            AddFolder(newFolderName, writeToFile);
        }

        /// <summary>
        ///     Remember has detected new(updated) folder
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="writeToFile"></param>
        public void AddFolder(string folderName, bool writeToFile = true)
        {
            LogWriter.LogEntry("Adding folder " + folderName + " to Backup", LogDetailLevel.Trivial);
            lock (StringLocker)
            {
                DetectedString.AppendFormat("*|{0}|Backup\n", folderName);
                if (writeToFile) WriteToDetectedFile();
            }
        }

        /// <summary>
        /// Add list of folder to backup
        /// </summary>
        /// <param name="folders"></param>
        public void AddFolders(List<string> folders)
        {
            // A null or empty list writes nothing and touches no file.
            if (folders == null || folders.Count == 0) return;
            lock (StringLocker)
            {
                // Each folder gets its own "*|folder|Backup" line, and the whole buffer is written
                // once.
                foreach (var folder in folders) DetectedString.AppendFormat("*|{0}|Backup\n", folder);
                WriteToDetectedFile();
            }
        }

        /// <summary>
        /// Add list of folder to delete
        /// </summary>
        /// <param name="folders"></param>
        public void DeleteFolders(List<string> folders)
        {
            // A null or empty list returns without writing. Otherwise each folder becomes a
            // "*|folder|Delete" line and the buffer, including lines buffered earlier, is written
            // once.
            if (folders == null || folders.Count == 0) return;
            lock (StringLocker)
            {
                foreach (var folder in folders) DetectedString.AppendFormat("*|{0}|Delete\n", folder);
                WriteToDetectedFile();
            }
        }

        /// <summary>
        ///     Remember has deleted file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="writeToFile"></param>
        public void DeleteFile(string fileName, bool writeToFile = true)
        {
            // File entries use no marker prefix, unlike folder "*", size "&" and extension "%"
            // entries.
            AddFileToCSV(fileName, "Delete", writeToFile);
        }

        /// <summary>
        ///     Remember has renamed file
        /// </summary>
        /// <param name="oldFileName"></param>
        /// <param name="fileName"></param>
        /// <param name="writeToFile"></param>
        public void RenameFile(string oldFileName, string fileName, bool writeToFile = true)
        {
            // The Delete line is written with false, so it and the Backup line reach the file
            // together and in this order.
            AddFileToCSV(oldFileName, "Delete", false);
            AddFileToCSV(fileName, "Backup", writeToFile);
        }

        /// <summary>
        ///     Remember has detected new(updated) file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="writeToFile"></param>
        public void AddFile(string fileName, bool writeToFile = true)
        {
            AddFileToCSV(fileName, "Backup", writeToFile);
        }

        /// <summary>
        /// Goes to the slow journal, which GenerateList merges only once the slow backup interval
        /// has passed.
        /// </summary>
        public void AddSlowBackupFile(string fileName, bool writeToFile = true)
        {
            AddFileToSlowCSV(fileName, "Backup", writeToFile);
        }

        /// <summary>
        /// Add files to backup/delete by size
        /// </summary>
        /// <param name="fromSize"></param>
        /// <param name="toSize"></param>
        public void AddFilesBySize(long fromSize, long toSize)
        {
            lock (StringLocker)
            {
                // Written as "&|from|to". When read back, ReadDataFromCsv turns -1 in either field
                // into long.MaxValue.
                DetectedString.AppendFormat("&|{0}|{1}\n", fromSize, toSize);
                WriteToDetectedFile();
            }
        }

        /// <summary>
        /// Add list of extentions to backup
        /// </summary>
        /// <param name="extensions"></param>
        public void AddFilesByExtension(List<string> extensions)
        {
            if (extensions == null || extensions.Count == 0) return;
            lock (StringLocker)
            {
                // Extensions are joined by commas, so ["pdf","doc"] becomes "%|pdf,doc|Backup". A
                // null or empty list writes nothing.
                DetectedString.AppendFormat("%|{0}|Backup\n", string.Join(",", extensions));
                WriteToDetectedFile();
            }
        }

        /// <summary>
        /// Add list of extentions to delete
        /// </summary>
        /// <param name="extensions"></param>
        public void DeleteFilesByExtension(List<string> extensions)
        {
            if (extensions == null || extensions.Count == 0) return;
            lock (StringLocker)
            {
                DetectedString.AppendFormat("%|{0}|Delete\n", string.Join(",", extensions));
                WriteToDetectedFile();
            }
        }

        /// <summary>
        ///     Prepare for full backup (remove all detected and .list files)
        /// </summary>
        /// <param name="oldDriveList"></param>
        /// <param name="settings"></param>
        public void FullBackup(List<string> oldDriveList, UserSettings settings = null)
        {
            // ClearAll deletes every journal file first, including changes not yet processed, so
            // the full-backup entries replace all pending work.
            ClearAll();
            if (settings == null) settings = _userConfiguration.PersonalSettings;
            LogWriter.LogEntry("Full backup is need", LogDetailLevel.Trivial);
            var localDrives = DiskManager.GetDrives();
            // The scan roots are fixed drives, plus external drive letters chosen by
            // ExtensionsHelper, external disk ids, and network UNC paths.
            var internalDrives = localDrives.Where(d => d.DiskType == DriveType.Fixed).Select(d => d.DiskName).ToList();

            var extHelper = new ExtensionsHelper(_userConfiguration);
            extHelper.LoadCommonExtensionsSettings();   
            internalDrives.AddRange(extHelper.GetExternalHDLetterForScan(localDrives));
            // An id such as "S1" becomes "S1:\", which ScanFolders later maps to a drive name
            // through the USB list.
            internalDrives.AddRange(extHelper.GetExternalHDIdsWithoutDate().Select(c => c + ":\\").ToList());
            internalDrives.AddRange(extHelper.NetworkDrivesList.Select(t => t.UNCPath).ToList());
            LogWriter.LogEntry("Full backup is need. Drives: " + internalDrives.Count.ToString(), LogDetailLevel.Trivial);
            foreach (var internalDrive in internalDrives)
            {
                LogWriter.LogEntry("Full backup. Drive: " + internalDrive, LogDetailLevel.General);
                // Only buffered here; the later DeleteFolders or the final WriteToDetectedFile
                // writes these lines.
                AddFolder(internalDrive, false);
            }
            // Drives in the old list but missing from the new one are marked for deletion, by
            // exact string match. Example: old ["C:\","D:\"] and new ["C:\"] give "*|D:\|Delete".
            // With nothing to delete, DeleteFolders writes nothing, and the final write sends the
            // Backup lines.
            var deleteFolders = oldDriveList.Where(d => !internalDrives.Contains(d)).ToList();
            LogWriter.LogEntry("Full backup. Delete drive: " + string.Join(", ", deleteFolders), LogDetailLevel.General);
             DeleteFolders(deleteFolders);
            // The full-backup flag is cleared and saved before the last buffered lines are
            // written.
            settings.IsFullBackupNeed = false;
            settings.SaveCommonInfo();
            WriteToDetectedFile();
        }

        /// <summary>
        /// This function checks if big backups are ongoing. It can be either normal backups
        /// or backups of previously failed changes (temporary)
        /// </summary>
        /// <returns></returns>
        public bool BigBackupsOngoing()
        {
            try
            {
                // More than 5000 bytes in either the backup list or its temp copy counts as a
                // large backup in progress. Any exception is logged and reported as false.
                var fi = new FileInfo(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName);
                if (fi.Exists && fi.Length > 5000) return true;

                fi = new FileInfo(_userConfiguration.FileHandler.BackupDetectCsvBackupTempName);
                if (fi.Exists && fi.Length > 5000) return true;
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception in DetectedFiles.BigBackupOngoing:" + ex.Message, LogDetailLevel.Important);
            }

            return false;
        }

        /// <summary>
        /// Clear all detected data
        /// </summary>
        private void ClearAll()
        {
            // Removes all five journal files whether or not they exist. In-memory buffers are left
            // as they are.
            Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName);
            Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupDetectCsvBackupTempName);
            Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupDetectCsvFileName);
            Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupDetectSlowCsvFileName);
            Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupDetectTmpCsvFileName);
        }

        /// <summary>
        ///     List of files in PDF format
        /// </summary>
        /// <returns></returns>
        private long GenerateList(bool continious)
        {
            // Sources are merged in this order: SQLite errors and the existing backup file
            // (skipped in continuous mode), then the detect file and, when due, the slow file,
            // both moved into the tmp file, which is then parsed. The result counts entries added.
            // A cancel returns 0, though items already added stay in ChangesToBackup.
            LogWriter.LogEntry("GetBackupList Reading of .list files", LogDetailLevel.Trivial);
            long result = 0;
            if (Cancel) return 0;

            if (!continious)
                foreach (var errorItem in SQLiteHelper.GetErrorList(false, _userConfiguration.PersonalSettings, _userConfiguration.PersonalAccountSettings))
                {
                    // Errors that no longer pass the filter are removed from the database so they
                    // are not offered again.
                    if (_userConfiguration.BackupFilter.CheckFile(errorItem.Path))
                    {
                        var fi = new FileInfo(errorItem.Path);

                        // Checked again on FullName, the normalized form of the path, so the item
                        // must pass in both forms.
                        if (_userConfiguration.BackupFilter.CheckFile(fi.FullName))
                        {
                            result++;
                            // A file that no longer exists is still queued, with length 0.
                            errorItem.Length = fi.Exists ? fi.Length : 0;
                            ChangesToBackup.AddFileToBackup(errorItem);
                        }
                    }
                    else
                    {
                        SQLiteHelper.RemoveBackupError(errorItem.Path, _userConfiguration.PersonalAccountSettings.DeviceId);
                    }
                }

            if (Cancel) return 0;

            var fileInfo = new FileInfo(_userConfiguration.FileHandler.BackupDetectCsvBackupTempName);
            // A leftover temp copy, made when SaveDetectedBackup moves the backup file aside, is
            // appended back onto the backup file so its entries are not lost. It is then deleted.
            if (!continious && fileInfo.Exists && fileInfo.Length > 0)
                try
                {
                    lock (DetectedLocker)
                    {
                        File.AppendAllText(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName,
                            File.ReadAllText(_userConfiguration.FileHandler.BackupDetectCsvBackupTempName));
                        fileInfo.Delete();
                    }
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry("Error: Could not rename Constants.DetectCsvTemp " + e, LogDetailLevel.Important);
                }

            fileInfo = new FileInfo(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName);
            // Errors from SQLite and backup-file entries both go into the same list, and their
            // counts add up in result.
            if (!continious && fileInfo.Exists && fileInfo.Length > 0)
                result += ReadDataFromCsv(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName, ref ChangesToBackup, true);

            if (Cancel) return 0;

            fileInfo = new FileInfo(_userConfiguration.FileHandler.BackupDetectCsvFileName);
            // The detect file is appended to tmp and deleted while DetectedLocker is held, so a
            // concurrent WriteToDetectedFile cannot add lines between the read and the delete. The
            // tmp file keeps growing until SaveDetectedBackup(true) deletes it.
            if (fileInfo.Exists && fileInfo.Length > 0)
                try
                {
                    lock (DetectedLocker)
                    {
                        File.AppendAllText(_userConfiguration.FileHandler.BackupDetectTmpCsvFileName,
                            File.ReadAllText(_userConfiguration.FileHandler.BackupDetectCsvFileName));
                        Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupDetectCsvFileName);
                    }
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry("Error: Could not rename Constants.DetectCsv " + e, LogDetailLevel.Important);
                }

            // MinValue means the slow journal has never been merged. Otherwise, with the last
            // merge at 08:00 and a 6-hour interval, it is merged only after 14:00.
            if (_userConfiguration.PersonalSettings.LastSlowBackupTime == DateTime.MinValue || DateTime.Now > _userConfiguration.PersonalSettings.LastSlowBackupTime.AddHours(_userConfiguration.PersonalSettings.SlowBackupIntervalHours))
                {
                fileInfo = new FileInfo(_userConfiguration.FileHandler.BackupDetectSlowCsvFileName);
                if (fileInfo.Exists && fileInfo.Length > 0)
                    try
                    {
                        lock (DetectedLocker)
                        {
                            File.AppendAllText(_userConfiguration.FileHandler.BackupDetectTmpCsvFileName,
                                File.ReadAllText(_userConfiguration.FileHandler.BackupDetectSlowCsvFileName));
                            Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupDetectSlowCsvFileName);
                            }
                            // The time is set in memory only after a successful move of a
                            // non-empty slow file. It is not saved here.
                            _userConfiguration.PersonalSettings.LastSlowBackupTime = DateTime.Now;
                        
                    }
                    catch (Exception e)
                    {
                        LogWriter.LogEntry("Error: Could not rename Constants.DetectSlowCsv " + e, LogDetailLevel.Important);
                    }
            }


            // The tmp file is parsed in continuous mode too, so new detections are always picked
            // up.
            fileInfo = new FileInfo(_userConfiguration.FileHandler.BackupDetectTmpCsvFileName);
            if (fileInfo.Exists && fileInfo.Length > 0)
                result += ReadDataFromCsv(_userConfiguration.FileHandler.BackupDetectTmpCsvFileName, ref ChangesToBackup, true);


            // Sorted once, after all sources are merged.
            ChangesToBackup.Sort();

            return result;
        }

        /// <summary>
        ///     Save backup list to backup.csv and delete from detect.csv
        /// </summary>
        public void SaveDetectedBackup(bool removeTempDir = false)
        {
            // The backup file is rewritten in a fixed order: folder deletes, the size rule,
            // extension deletes, files, folder backups, extension backups. The old file is first
            // moved to the temp name, so if writing fails the previous list survives there and
            // GenerateList merges it back. IOExceptions are retried up to MaxTryWorkWithFile
            // times, one second apart.
            LogWriter.LogEntry("Saving list to " + _userConfiguration.FileHandler.BackupDetectCsvBackupFileName, LogDetailLevel.Trivial);
            // The file list is taken once and reused by every retry.
            var list = ChangesToBackup.GetList();

            for (var i = 0; i < MaxTryWorkWithFile; i++)
            {
                try
                {
                    if (File.Exists(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName))
                        _userConfiguration.FileHandler.Move(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName,
                            _userConfiguration.FileHandler.BackupDetectCsvBackupTempName);
                    lock (BackupLocker)
                    {
                        using (
                           FileStream stream =
                                new FileStream(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName, FileMode.Create, FileAccess.Write,
                                    FileShare.ReadWrite))
                        using (var streamWriter = new StreamWriter(stream))
                        {
                            for (int j = 0; j < ChangesToBackup.FoldersToDelete.Count; j++)
                            {
                                streamWriter.WriteLine("*|{0}|Delete", ChangesToBackup.FoldersToDelete[j]);
                            }
                            // A cancel returns with the file partly written.
                            // IsSavedToBackupingFile stays false, and the temp copy is kept for
                            // the next GenerateList.
                            if (Cancel) return;
                            // A SizeFrom of 0 means no size rule, so no "&" line is written.
                            if (ChangesToBackup.SizeFrom != 0)
                                streamWriter.WriteLine("&|{0}|{1}", ChangesToBackup.SizeFrom, ChangesToBackup.SizeTo);
                            if (ChangesToBackup.ExtensionsToDelete.Count > 0)
                                streamWriter.WriteLine("%|{0}|Delete", string.Join(",", ChangesToBackup.ExtensionsToDelete));
                            if (Cancel) return;
                            for (int j = 0; j < list.Count; j++)
                            {
                                var file = list[j];
                                if (Cancel) return;
                                // Each file line takes the form produced by
                                // ChangedFile.ToShortString.
                                streamWriter.WriteLine(file.ToShortString());
                            }
                            for (int j = 0; j < ChangesToBackup.FoldersToBackup.Count; j++)
                            {
                                streamWriter.WriteLine("*|{0}|Backup", ChangesToBackup.FoldersToBackup[j]);
                            }
                            if (ChangesToBackup.ExtensionsToBackup.Count > 0)
                                streamWriter.WriteLine("%|{0}|Backup", string.Join(",", ChangesToBackup.ExtensionsToBackup));

                        }
                    }
                    // Tells ScanFolders that the current list has reached disk, so it does not
                    // save again while it waits.
                    IsSavedToBackupingFile = true;

                    // The tmp file is deleted only on request, because its entries are now in the
                    // rewritten backup file.
                    if(removeTempDir) Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupDetectTmpCsvFileName);
                    // The moved-aside copy is dropped only after a complete write.
                    Functions.DeleteFileIfExists(_userConfiguration.FileHandler.BackupDetectCsvBackupTempName);
                }
                catch (IOException e)
                {
                    LogWriter.LogEntry(string.Format("Exception in DetectedFiles.SaveDetectedBackup: {0}", e.ToString()), LogDetailLevel.Trivial);
                    Thread.Sleep(1000);
                    continue;
                }
                // Reached only after success. After ten IOExceptions the method gives up with only
                // log entries, and exceptions of other types pass to the caller.
                break;
            }
        }

        /// <summary>
        /// Adding files for all folders updated backup completelly
        /// </summary>
        private void ScanFolders()
        {
            // Expands each folder marked for backup into its files. Folders are sorted so a parent
            // comes before its children, and a folder under the last accepted one is skipped
            // because scanning the parent already covers it. Example:
            // ["C:\Data","C:\Data\Sub","D:\"] scans "C:\Data" and "D:\" only. "C:\DataX" is kept,
            // because the compared path ends in a backslash.
            if (Cancel) return;
            long processedDirs = 0;
            var folders = ChangesToBackup.FoldersToBackup;
            if (folders.Count > 0)
            {
                var list = folders.OrderBy(s => s).ToList();
                // Starts as a single backslash, so before any folder is accepted a non-UNC path
                // beginning with a backslash is skipped. UNC paths are never skipped by this
                // prefix test.
                var path = "\\";
                long dirsCount = list.Count;
                long prevSize = 0;

                _userConfiguration.ProgressSituation.BackupPrepare(ChangesToBackup.FilesToBackupCount,
                    ChangesToBackup.FilesToBackupLength);

                var totalList = new Stack<string>();
                foreach (var dir in list)
                {
                    if (Cancel) return;
                    try
                    {
                        var currentDir = dir;

                        // Any disk serial followed by a colon, as written by FullBackup, is
                        // replaced with that disk's DiskName.
                        foreach (var disk in _usbList)
                            currentDir = currentDir.Replace(disk.SerialNumber + ":", disk.DiskName);

                        processedDirs++;
                        _userConfiguration.ProgressSituation.BackupPrepare(ChangesToBackup.FilesToBackupCount,
                            ChangesToBackup.FilesToBackupLength);

                        if (!currentDir.StartsWith("\\\\", StringComparison.InvariantCultureIgnoreCase) &&
                            currentDir.StartsWith(path, StringComparison.InvariantCultureIgnoreCase))
                            continue;
                        try
                        {
                            // Folders that do not exist or hold nothing the filter wants are
                            // skipped. An exception here is logged as an external drive that is
                            // not inserted.
                            if (!new DirectoryInfo(currentDir).Exists ||
                                !_userConfiguration.BackupFilter.IsContainsFoldersToBackup(currentDir)) continue;
                        }
                        catch (Exception e)
                        {
                            LogWriter.LogEntry("Error: External drive:" + currentDir + " not inserted " + e,
                                    LogDetailLevel.Important);
                            continue;
                        }

                        processedDirs--;
                        totalList.Push(currentDir);
                        path = currentDir;
                        if (!path.EndsWith("\\")) path += "\\";
                    }
                    catch (Exception e)
                    {
                        LogWriter.LogEntry("Exception in DetectedFiles.ScanFolders: " + e.ToString(), LogDetailLevel.Important);
                    }
                }
                
                // The stack is drained in batches of about 100 files, with one ScanDirectory call
                // per pass.
                while (totalList.Count != 0)
                {
                    if (Cancel) return;
                    try
                    {
                        // Prevent Changes from Leaking too early into a session. Pause until the session is written.
                        while (ChangesToBackup.FilesToBackupCount > 70000)
                        {
                            if (Cancel) return;
                            // Above 70000 queued files, the folders still on the stack become
                            // FoldersToBackup and the list is saved once, with
                            // IsSavedToBackupingFile guarding against repeat saves. The loop then
                            // checks every two minutes until the count is 70000 or less or Cancel
                            // is set; the loop itself never lowers the count.
                            if (!IsSavedToBackupingFile)
                            {
                                ChangesToBackup.FoldersToBackup.Clear();
                                ChangesToBackup.FoldersToBackup.AddRange(totalList.ToList());
                                SaveDetectedBackup(true);
                            }
                            Thread.Sleep(120000);
                        }
                        if (Cancel) return;
                        // Reset before each batch, so the next time the limit is passed the newer
                        // state is saved again.
                        this.IsSavedToBackupingFile = false;
                        List<FileInfo> filesList = ScanDirectory(totalList, "*");
                        processedDirs++;


                        // The stack's growth since the last batch plus one is added. Example:
                        // prevSize 0 and 5 folders left gives +6; then 3 left gives 3 - 5 + 1 =
                        // -1.
                        dirsCount += totalList.Count - prevSize + 1;
                        prevSize = totalList.Count;

                        if (Cancel)
                            return;

                        // We changed the logic, there there is no need to predict anything because the amount of files changed is not so big
                        _userConfiguration.ProgressSituation.BackupPrepare(ChangesToBackup.FilesToBackupCount,
                            ChangesToBackup.FilesToBackupLength);

                        if (filesList == null || filesList.Count == 0) 
                            continue;

                        // Progress is reported, and Cancel checked, after every 101 files rather
                        // than after each one.
                        int j = 0;
                        foreach (var fileChange in filesList.Select(fileN=> new ChangedFile()
                                                                            {
                                                                            Path = fileN.FullName,
                                                                            Length = fileN.Length
                                                                            })) 
                        {
                            j++;
                            ChangesToBackup.AddFileToBackup(fileChange);
                            if (j > 100)
                            {
                                j = 0;
                                _userConfiguration.ProgressSituation.BackupPrepare(ChangesToBackup.FilesToBackupCount,
                                    ChangesToBackup.FilesToBackupLength);
                                if (Cancel) return;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWriter.LogEntry(string.Format("Exception in DeltaHandler.CreateBlocksListForPdf: {0}", e.ToString()), LogDetailLevel.Trivial);
                    }
                    // A 100 ms pause between batches spreads the disk load out.
                    Thread.Sleep(100);
                }
                // Cleared only after every folder is expanded. An early return on cancel leaves
                // the folders in place, so SaveDetectedBackup writes them again.
                ChangesToBackup.FoldersToBackup.Clear();
            }
             
        }

        /// <summary>
        ///     Create list of files in PDF format from .csv
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public long ReadDataFromCsv(string fileName, ref ChangesToBackup list, bool sendSituation = false)
        {
            // Parses one line at a time and returns the number of accepted entries. Only identical
            // consecutive lines are skipped. A bad line is logged and skipped, while a failure to
            // open or read the file returns 0.
            try
            {
                var previousItem = string.Empty;
                LogWriter.LogEntry(string.Format("GetBackupList Start Reading of {0} file", fileName), LogDetailLevel.Trivial);
                if (!File.Exists(fileName)) return 0;
                var sr = File.OpenText(fileName);
                LogWriter.LogEntry(string.Format("GetBackupList Reading of {0} file", fileName), LogDetailLevel.Trivial);
                long count = 0;
                var localDisk = DiskManager.GetCurrentExternalHD();
                while (!sr.EndOfStream)
                {
                    var input = sr.ReadLine();
                    try
                    {
                        if (Cancel)
                            return 0;

                        // Lines without a separator, including blank ones, are ignored before the
                        // duplicate check.
                        if (!input.Contains("|")) continue;

                        // Example: "a|Backup" twice in a row is read once, but "a|Backup",
                        // "b|Backup", "a|Backup" are all passed on.
                        if (string.IsNullOrWhiteSpace(input) || input.Equals(previousItem)) continue;
                        previousItem = input;
                        var value = input.Trim();
                        if (!value.Contains("|"))
                            continue;
                        var values = value.Split('|');
                        // A marker line with only two fields, such as "*|x", throws on values[2].
                        // The per-line catch logs it and skips it.
                        if (values.Length < 2) continue;

                        if (value.StartsWith("*|"))
                        {
                            // The type field is trimmed before comparison. A folder line of any
                            // other type is not added but is still counted.
                            if ("Delete".Equals(values[2].Trim()))
                                list.AddFolderToDelete(values[1]);
                            else if ("Backup".Equals(values[2].Trim()))
                                list.AddFolderToBackup(values[1]);
                            count++;
                            continue;
                        }

                        if (value.StartsWith("&|"))
                        {
                            // "&|1000|-1" gives SizeFrom 1000 and SizeTo long.MaxValue; -1 stands
                            // for no bound in either field.
                            list.SizeTo = Convert.ToInt64(values[2]);
                            list.SizeFrom = Convert.ToInt64(values[1]);
                            if (list.SizeFrom == -1)
                                list.SizeFrom = long.MaxValue;
                            if (list.SizeTo == -1)
                                list.SizeTo = long.MaxValue;
                            count++;
                            continue;
                        }

                        if (value.StartsWith("%|"))
                        {
                            if ("Delete".Equals(values[2].Trim()))
                                list.AddExtensionsToDelete(values[1]);
                            else if ("Backup".Equals(values[2].Trim()))
                                list.AddExtensionsToBackup(values[1]);
                            count++;
                            continue;
                        }


                        // An unreachable server for a UNC file line stops reading the rest of the
                        // file, and the count so far is returned.
                        if (value.StartsWith(@"\\") && !NetworkDriveStaticClass.TryToConnect(values[0]))
                        {
                            LogWriter.LogEntry("Can't connect to server for backup file" + values[0],
                                LogDetailLevel.Important);
                            break;
                        }


                        // File lines are "path|type|tryCount|error". The type field is not read
                        // here, so every file line, whether marked Backup or Delete, goes to
                        // AddFileToBackup.
                        var fileChange = new ChangedFile { Path = values[0] };
                        if (values.Count() > 2)
                        {
                            // Journal lines such as "path|Backup" have two fields and keep the
                            // default TryCount. A non-numeric third field throws and the line is
                            // skipped.
                            fileChange.TryCount = int.Parse(values[2]);
                            fileChange.Error = values.Count() > 3 ? values[3] : "no description";
                        }


                        var filePath = fileChange.Path;

                        // Only removable disks whose serial starts the path are used. With serial
                        // "S1" and DiskName "E:\", the path "S1:\f.txt" becomes "E:\f.txt"; every
                        // occurrence of the serial is replaced.
                        var curDisk = localDisk.FirstOrDefault(x =>
                        {                            
                            return x.DiskType == DriveType.Removable && filePath.StartsWith(x.SerialNumber);
                        });

                        if (curDisk != null)
                        {
                            filePath = filePath.Replace(curDisk.SerialNumber, curDisk.DiskName.Replace(@":\", ""));
                            fileChange.Path = filePath;
                        }

                        var fi = new FileInfo(filePath);

                        // Files rejected by the filter are neither counted nor added.
                        if (!_userConfiguration.BackupFilter.CheckFile(fi.FullName)) continue;

                        count++;
                        // A missing file is still added, with length 0.
                        fileChange.Length = fi.Exists ? fi.Length : 0;
                        list.AddFileToBackup(fileChange);
                        if (sendSituation) _userConfiguration.ProgressSituation.BackupPrepare(list.FilesToBackupCount, list.FilesToBackupLength);
                    }
                    catch (Exception e)
                    {
                        LogWriter.LogEntry(string.Format("Error: Could not analise line '{0}'. Exception is:" + e, input),
                            LogDetailLevel.Important);
                    }
                }
                sr.Close();
                return count;
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Could not read " + fileName + "Error is:" + e, LogDetailLevel.Important);
            }
            return 0;
        }



        /// <summary>
        /// Runs the whole pipeline: load, expand folders, save. The result reflects only the
        /// entries GenerateList counted, not the files found by scanning. A cancel returns false
        /// before anything is saved.
        /// </summary>
        public bool InitBackupList(bool continious)
        {
            LogWriter.LogEntry("GetBackupList Start ", LogDetailLevel.Trivial);
            // The filter must be initialised before any CheckFile or CheckDirectory call below.
            _userConfiguration.BackupFilter.Init();
            if (ChangesToBackup == null)
                ChangesToBackup = new ChangesToBackup();
            // StartSession is called every time, whether the list is new or reused from an earlier
            // call.
            ChangesToBackup.StartSession();

            var backupListCount = GenerateList(continious);

            if (Cancel) return false;
            ScanFolders();
            if (Cancel) return false;
            SaveDetectedBackup(true);
            _userConfiguration.ProgressSituation.BackupPrepareFinished();
            
            return backupListCount > 0;
        }

         /// <summary>
         /// Loads and saves the list without scanning. If a size rule or extension backups are
         /// present, they are replaced by folder entries for every scan root. The saved list then
         /// carries drives to scan rather than rules. Example: SizeFrom 1000 and SizeTo
         /// long.MaxValue pass the test. Extension deletes are kept, and external disk ids are not
         /// added here.
         /// </summary>
         public bool LoadBackupList(bool continious)
         {
            LogWriter.LogEntry("GetBackupList Start ", LogDetailLevel.Trivial);

            _userConfiguration.BackupFilter.Init();

            if (ChangesToBackup == null)
                ChangesToBackup = new ChangesToBackup();
            ChangesToBackup.StartSession();
            var backupListCount = GenerateList(continious);
            if (Cancel) return false;
            
            if (ChangesToBackup.SizeTo > ChangesToBackup.SizeFrom || ChangesToBackup.ExtensionsToBackup.Count > 0)
            {
                ChangesToBackup.FoldersToBackup.Clear();
                var localDrives = DiskManager.GetDrives();
                var internalDrives = localDrives.Where(d => d.DiskType == DriveType.Fixed).Select(d => d.DiskName).ToList();

                var extHelper = new ExtensionsHelper(_userConfiguration);
                extHelper.LoadCommonExtensionsSettings();   
                internalDrives.AddRange(extHelper.GetExternalHDLetterForScan(localDrives));
                internalDrives.AddRange(extHelper.NetworkDrivesList.Select(t => t.UNCPath).ToList());
                LogWriter.LogEntry("Full backup is need. Drives: " + internalDrives.Count.ToString(), LogDetailLevel.Trivial);
                foreach (var internalDrive in internalDrives)
                    ChangesToBackup.AddFolderToBackup(internalDrive);
                ChangesToBackup.ExtensionsToBackup.Clear();
                // Both bounds are reset to 0, so SaveDetectedBackup writes no "&" line.
                ChangesToBackup.SizeFrom = ChangesToBackup.SizeTo = 0;
            }
            SaveDetectedBackup(true);
            _userConfiguration.ProgressSituation.BackupPrepareFinished();            

            return backupListCount > 0;
        }

         public void DeleteRecordsFromBackupCsv(string path, bool multiline = false)
        {
            // The GUID is appended directly to the backup folder path, so each call gets its own
            // temp file.
            var multilineTmpFile = _userConfiguration.FileHandler.BackupFolder + Guid.NewGuid();
            try
            {
                Functions.DeleteFileIfExists(multilineTmpFile);

                if (File.Exists(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName))
                {
                    lock (BackupLocker)
                    {
                        using (var stream = new StreamReader(_userConfiguration.FileHandler.BackupDetectCsvBackupFileName))
                        using (var writer = new StreamWriter(multilineTmpFile))
                        {
                            string line;
                            // Lines are copied unless they start with path, compared
                            // case-insensitively. Without multiline, copying stops at the first
                            // match and the rest is copied verbatim, so only that one line is
                            // dropped. With multiline, every match is dropped.
                            while(!stream.EndOfStream && (line = stream.ReadLine()) != null)
                            {
                                if (!line.StartsWith(path, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    writer.WriteLine(line);
                                }
                                else if (!multiline)
                                {
                                    break;
                                }
                            }

                            writer.Write(stream.ReadToEnd());                            
                        }

                        // The file is replaced while BackupLocker is held, the same lock
                        // SaveDetectedBackup takes while writing.
                        _userConfiguration.FileHandler.Move(multilineTmpFile, _userConfiguration.FileHandler.BackupDetectCsvBackupFileName);
                    }
                    Functions.DeleteFileIfExists(multilineTmpFile);
                }
                
                // The database error is removed even when no backup file exists.
                SQLiteHelper.RemoveBackupError(path, _userConfiguration.PersonalAccountSettings.DeviceId);
            }
             catch (Exception ex)
             {
                 LogWriter.LogEntry(string.Format("Exception in DetectedFiles.DeleteRecordsFromBackupCsv: {0}", ex.ToString()),
                   LogDetailLevel.Trivial);
             }
            // The temp file is removed on every path, including after an exception.
            Functions.DeleteFileIfExists(multilineTmpFile);
        }

        public void AddErrorMessage(ChangedFile file)
        {
            SQLiteHelper.AddBackupError(file, _userConfiguration.PersonalAccountSettings.DeviceId);
        }

        /// <summary>
        /// Unlike the static HaveErrorsInBackupForUser, this passes the user's personal settings to
        /// the count.
        /// </summary>
        public long CountErrorsInBackup => SQLiteHelper.CountErrorsInBackup(true, _userConfiguration.PersonalSettings, null);

        /// <summary>
        /// Checks are made in order: detect file, tmp file, SQLite errors, then the backup file and
        /// its temp copy. While the service status is Backup, the last two are not consulted, so a
        /// list that is already being processed does not count. The slow journal is not checked.
        /// </summary>
        public static bool HaveFilesToBackup(UserConfiguration config = null)
        {
            var _config = config ?? Configuration.CurrentUserConfiguration;
            var fileInfo = new FileInfo(_config.FileHandler.BackupDetectCsvFileName);
            if (fileInfo.Exists && fileInfo.Length > 0) return true;
            fileInfo = new FileInfo(_config.FileHandler.BackupDetectTmpCsvFileName);
            if (fileInfo.Exists && fileInfo.Length > 0) return true;

            if (SQLiteHelper.CountErrorsInBackup(false, _config.PersonalSettings, null) > 0) return true;

            if (_config.ProgressSituation.Status == ProgressSituation.ServiceStatus.Backup)
                return false;

            fileInfo = new FileInfo(_config.FileHandler.BackupDetectCsvBackupFileName);
            if (fileInfo.Exists && fileInfo.Length > 0) return true;
            fileInfo = new FileInfo(_config.FileHandler.BackupDetectCsvBackupTempName);
            if (fileInfo.Exists && fileInfo.Length > 0) return true;

            return false;
        }
    }
}
