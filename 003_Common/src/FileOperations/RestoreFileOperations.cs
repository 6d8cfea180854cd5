/*
 * Keeps a pipe-delimited list of files to restore on disk: the list can be rewritten, read back
 * into a FileListToRestore, or deleted. Before a rewrite, the old list is moved to a temp name,
 * and readers prefer that temp file while it exists. This means a read during a rewrite, or after
 * one that failed, sees the previous list. A per-instance lock serializes the write, read and
 * clear steps, and errors are logged rather than thrown.
 */
using System;
using System.IO;
using Common.Backup;
using Common.Logger;
using Common.Util;
using Common.Systems;

namespace Common.FileOperations
{
    public class RestoreFileOperations
    {
        /// <summary>
        /// Static, so every instance uses the configuration passed to the most recently constructed
        /// one.
        /// </summary>
        private static UserConfiguration _userConfiguration;
        private readonly string _restoreListFile;
        /// <summary>
        /// Only guards calls made on the same instance.
        /// </summary>
        private readonly Object _stringLocker = new Object();

        public RestoreFileOperations(UserConfiguration config)
        {
            _userConfiguration = config;
            _restoreListFile = _userConfiguration.FileHandler.RestoreListFileName;
        }

        public void AddFilesToRestoreCsv(FileListToRestore files)
        {
            try
            {
                if (File.Exists(_restoreListFile))
                {
                    // This move happens outside the lock. The temp copy keeps the previous list
                    // readable until the new file is complete.
                    _userConfiguration.FileHandler.Move(_restoreListFile, _userConfiguration.FileHandler.RestoreListTempFileName);
                }

                lock (_stringLocker)
                {
                    using (var fs = new FileStream(_restoreListFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(fs))
                    {
                        var list = files.GetList();
                        for (int index = 0; index < list.Count; index++)
                        {
                            var file = list[index];
                            // Each field is followed by a pipe, so splitting a line gives seven
                            // parts, the last one empty. A sample line is
                            // "d1|C:\a\b.txt|3|100|D:\r|True|".
                            writer.WriteLine("{0}|{1}|{2}|{3}|{4}|{5}|", file.DeviceId, file.Path, file.SelectedVersion, file.Size, file.PathToRestore, file.RewriteOriginal);
                        }
                    }
                    // The temp copy is removed only after the writer has closed, so readers switch
                    // back to the new file once it is whole.
                    Functions.DeleteFileIfExists(_userConfiguration.FileHandler.RestoreListTempFileName);

                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error in add file to restore:" + e, LogDetailLevel.General);
            }
        }

        public FileListToRestore GetFilesFromRestoreListFile()
        {
            var filesToRestore = new FileListToRestore();
            try
            {
                lock (_stringLocker)
                {
                    // If a rewrite is in progress or was interrupted, the temp file still holds
                    // the last complete list.
                    var restoreListFile = File.Exists(_userConfiguration.FileHandler.RestoreListTempFileName)
                        ? _userConfiguration.FileHandler.RestoreListTempFileName : _restoreListFile;

                    if (File.Exists(restoreListFile))
                    {
                        using (StreamReader file = File.OpenText(restoreListFile))
                        {
                            while (!file.EndOfStream)
                            {
                                var line = file.ReadLine();
                                // A line that fails to parse is logged and skipped, and reading
                                // continues with the next line.
                                try
                                {
                                    if (!line.Contains("|")) continue;
                                    string[] fileAttributes = line.Trim().Split('|');
                                    if (fileAttributes.Length < 6) continue;

                                    string filePath = line.Split('|')[1];
                                    // For "C:\a\b.txt" the last backslash is at index 4, so the
                                    // name is "b.txt". A path with no backslash gives -1 + 1 = 0,
                                    // so the name is the whole path.
                                    int resultLength = filePath.LastIndexOf("\\", System.StringComparison.Ordinal) + 1;
                                    string fileName = filePath.Substring(resultLength, filePath.Length - resultLength);

                                    var fileToRestore = new BackupFile
                                    {
                                        DeviceId = fileAttributes[0],
                                        Path = filePath,
                                        SelectedVersion = Int32.Parse(fileAttributes[2]),
                                        Size = Int64.Parse(fileAttributes[3]),
                                        Name = fileName,
                                        PathToRestore = fileAttributes[4],
                                        RewriteOriginal = fileAttributes[5].StartsWith("t", StringComparison.InvariantCultureIgnoreCase)
                                    };
                                    filesToRestore.AddFileToRestore(fileToRestore);

                                    // Reports the running count and length after each added file.
                                    _userConfiguration.ProgressSituation.RestorePrepare(filesToRestore.FilesToRestoreCount, filesToRestore.FilesToRestoreLength);
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.LogEntry(String.Format("Exception in RestoreFileOperations.GetFilesFromRestoreListFile.: {0}", ex), LogDetailLevel.Trivial);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error in GetFilesFromRestoreListFile:" + e, LogDetailLevel.General);
            }

            // Returns an empty or partial list if the file is missing or reading fails.
            return filesToRestore;
        }

        /// <summary>
        /// Deletes only the main list file. A leftover temp file would still be read by
        /// GetFilesFromRestoreListFile.
        /// </summary>
        public void ClearDataInRestoreListFile()
        {
            lock (_stringLocker)
                Functions.DeleteFileIfExists(_restoreListFile);
        }
    }
}
