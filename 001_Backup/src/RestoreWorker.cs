/*
 * Restores a user's backed-up files from the server to local disk. Restore starts PrepareToRestore
 * on its own thread, which reloads any saved pending list, walks the selected server folders and
 * fills the shared _fileList with target paths. Restore waits for that, then polls in a loop that
 * keeps up to the configured number of BackupThread workers running. Each worker pulls files from
 * _fileList through DoRestore and RestoreOneFile, which picks a destination, downloads through a
 * DeltaHandler and records the outcome. The remaining list is saved to CSV every minute and again
 * at the end unless cancelled, so a later Restore can resume it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Common;
using Common.Backup;
using Common.FileOperations;
using Common.Logger;
using Common.Systems;
using Common.Util;
using Communication;

namespace Backup
{
    /// <summary>
    /// Fields here are shared by the thread calling Restore, the prepare thread and the worker
    /// threads; the counters change through Interlocked and FailedFiles is locked when appended.
    /// </summary>
    public class RestoreWorker : WorkerBase
    {
        /// <summary>
        /// Progress tracker taken from the configuration; it receives Error, Pause, RestoreCanceled
        /// and RestoreFinished.
        /// </summary>
        private readonly ProgressSituation _situation;
        /// <summary>
        /// Changed only through Interlocked by workers; read once in Restore's finally block to
        /// choose the final log message.
        /// </summary>
        private int _successes;
        private int _failures;

        /// <summary>
        /// Workers append under a lock on the list itself; its Count decides between "OK" and
        /// "ERROR: n failed files" in the restoreend status.
        /// </summary>
        public List<FilesStat> FailedFiles;

        /// <summary>
        /// The prepare thread replaces this with the list loaded from the restore list file, then
        /// adds to it; workers take items with GetNext and drop them with Remove.
        /// </summary>
        private FileListToRestore _fileList = new FileListToRestore();

        /// <summary>
        /// True while PrepareToRestore runs; its finally block clears it, which ends Restore's wait
        /// and allows the main loop to exit.
        /// </summary>
        private bool _prepareStart;
        /// <summary>
        /// MinValue means no date was chosen; GetVersionFromSeletedDate then returns -1 for every
        /// file.
        /// </summary>
        private DateTime _restoreDate = DateTime.MinValue;
        private RestoreFileOperations _restoreOperations;
        /// <summary>
        /// Set by a worker that hit a lost connection; the main loop then waits for the connection
        /// as well and resets the flag.
        /// </summary>
        private bool _isConnectionLostException;
        private Thread _prepareThread;

        public RestoreWorker(CommunicationServer server, UserConfiguration configuration)
            : base(server, configuration)
        {
            _situation = configuration.ProgressSituation;
            _restoreOperations = new RestoreFileOperations(Configuration.CurrentUserConfiguration);
        }

        /// <summary>
        /// Blocks the caller until preparation and all workers have ended, or until cancel or pause
        /// stops them.
        /// </summary>
        public void Restore(RestoreSelections restoreSelection)
        {
            try
            {
                _successes = 0;
                _failures = 0;

                ThreadList = new List<BackupThread>();

                // Set before the thread starts so the wait below cannot see false before
                // preparation has even begun.
                _prepareStart = true;

                // With a null selection only the saved restore list is resumed, with no date
                // filter.
                if (restoreSelection != null) _restoreDate = restoreSelection.Date;

                _prepareThread = new Thread(() => PrepareToRestore(restoreSelection));
                _prepareThread.Start();

                while (!CancelOrPause && _prepareStart) Thread.Sleep(2000);

                // The wait above polls _prepareStart every two seconds, so restorestart is sent
                // only after preparation ends or cancel or pause is requested.
                Server.SendStatus("restorestart", "");

                // startTime drives the ten-minute restoreinprogress heartbeat; timeTosaveFiles
                // drives the one-minute CSV save.
                DateTime startTime = DateTime.Now;
                DateTime timeTosaveFiles = DateTime.Now;
                long lastFilesToRestoreCount = 0;
                while (true)
                {
                    // On cancel or pause the loop keeps running until no worker is alive, so the
                    // finally block does not save the list while workers still change it.
                    if (CancelOrPause && !ThreadList.Any(x => x.IsAlive)) break;

                    if ((DateTime.Now - startTime).TotalMinutes > 10)
                    {
                        Server.SendStatus("restoreinprogress", "");
                        startTime = DateTime.Now;
                    }
                    if ((DateTime.Now - timeTosaveFiles).TotalMinutes > 1)
                    {
                        // Saves only when the count changed: if it was 500 at the last save and is
                        // still 500 a minute later, nothing is written and the timer is not reset,
                        // so the check repeats on each pass.
                        if (lastFilesToRestoreCount != _fileList.FilesToRestoreCount)
                        {
                            // A failed save is logged; the timestamp stays unchanged, so it is
                            // retried on the next pass.
                            try
                            {
                                _restoreOperations.AddFilesToRestoreCsv(_fileList);
                                lastFilesToRestoreCount = _fileList.FilesToRestoreCount;
                                timeTosaveFiles = DateTime.Now;
                            }
                            catch (Exception e)
                            {
                                LogWriter.LogEntry(string.Format("Exception in RestoreWorker.Restore: {0}", e.ToString()), LogDetailLevel.Verbose);
                            }
                        }
                    }

                    if (_isConnectionLostException)
                    {
                        WaitWhileConnectionLost();
                    }
                    _isConnectionLostException = false;
                    Thread.Sleep(1000);

                    // While cancelled or paused no new workers start; the loop only waits for the
                    // running ones at its top check.
                    if (CancelOrPause)
                    {
                        continue;
                    }

                    // Finished workers are dropped so the pool count below covers only active
                    // ones.
                    if (ThreadList.Any(x => x.IsFinished))
                    {
                        ThreadList = ThreadList.Where(x => !x.IsFinished).ToList();
                    }

                    // Pool size is the smaller of the configured thread count and the files left;
                    // with 4 threads and 2 files, 2 workers run.
                    while (ThreadList.Count < Math.Min(Configuration.System.BackupThreadCount, _fileList.FilesToRestoreCount))
                    {
                        var thread = new BackupThread(UserConfiguration);
                        // thread is a new local on each pass, so each delegate restores with its
                        // own BackupThread.
                        thread.Init(delegate
                        {
                            DoRestore(thread);
                        });
                        thread.Start();
                        ThreadList.Add(thread);
                    }
                    // Exits only after preparation has ended and the list is empty; while
                    // preparing, an empty list is not taken as the end.
                    if (!_prepareStart && _fileList.FilesToRestoreCount == 0)
                    {
                        if (ThreadList.Count == 0) break;
                        if (ThreadList.All(x => x.IsFinished)) break;
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error in restoring files, exception: " + e, LogDetailLevel.Minimal);
            }
            finally
            {
                Thread.Sleep(1000);
                // Cancel clears the saved list so nothing resumes later; on pause, finish or error
                // the remaining files are written for the next Restore to load.
                if (Cancel)
                {
                    _restoreOperations.ClearDataInRestoreListFile();
                }
                else
                {
                    _restoreOperations.AddFilesToRestoreCsv(_fileList);
                }
                // When there are both successes and failures, neither message is logged.
                if (_failures == 0)
                {
                    LogWriter.LogEntry("Restore ended success", LogDetailLevel.Normal);
                }
                else if (_failures > 0 && _successes == 0)
                {
                    LogWriter.LogEntry("Restore ended with errors success", LogDetailLevel.Normal);
                }

                // Pause is reported only if preparation had ended; a pause during preparation
                // falls to the Cancel or RestoreFinished branches.
                if (Pause && !_prepareStart)
                {
                    _situation.Pause();
                }
                else if (Cancel)
                {
                    _situation.RestoreCanceled();
                }
                else
                {
                    _situation.RestoreFinished();
                }
                CommonEvents.FireIconChange(SystemTrayIcons.Normal);
                Server.SendStatus("restoreend", FailedFiles.Count == 0 ? "OK" : string.Format("ERROR: {0} failed files", FailedFiles.Count));

                // Finished is not raised on pause.
                if (Finished != null && !Pause) Finished(this);

                _fileList = null;
                ThreadList = null;
                _restoreOperations = null;
            }
        }

        /// <summary>
        /// Runs on the prepare thread. It loads the saved list first, so a resumed restore keeps
        /// its pending files, then adds the selected files and folder contents. The finally block
        /// clears _prepareStart even after an exception or an early return on cancel, which
        /// Restore's wait relies on.
        /// </summary>
        private void PrepareToRestore(RestoreSelections rs)
        {
            Configuration.CurrentUserConfiguration.ProgressSituation.StartNewRestoreSession();
            try
            {
                CommonEvents.FireIconChange(SystemTrayIcons.Preparing);
                LogWriter.LogEntry("Starting prepare to restore files.", LogDetailLevel.Verbose);
                _fileList = _restoreOperations.GetFilesFromRestoreListFile();
                UserConfiguration.ProgressSituation.RestorePrepare(_fileList.FilesToRestoreCount, _fileList.FilesToRestoreLength);

                if (rs != null && rs.SelectedFolders != null)
                {
                    // Exception entries are remote paths: a file is skipped on an exact match, a
                    // subfolder when its RemotePath contains the entry.
                    List<string> listExceptions = rs.Exceptions == null ? new List<string>() : rs.Exceptions.ToList();
                    listExceptions.Sort();

                    // The total of selected files and folders becomes oneFile when it is exactly
                    // 1, so a single selected file goes straight into the restore path.
                    int countAllSelectedItems = rs.SelectedFiles != null ? rs.SelectedFiles.Count : 0;
                    countAllSelectedItems += rs.SelectedFolders != null ? rs.SelectedFolders.Count : 0;
                    AddFilesToList(rs.FilteredFiles(), listExceptions, rs.RestorePath, rs.RewriteOriginal, countAllSelectedItems == 1);

                    // Depth-first walk of each selected folder with an explicit stack rather than
                    // recursion.
                    foreach (BackupFolder selectedFolder in rs.FilteredFolders())
                    {
                        // Returning here still runs the finally block, which ends Restore's wait.
                        if (CancelOrPause) return;

                        var stack = new Stack<BackupFolder>();
                        stack.Push(selectedFolder);
                        while (stack.Count != 0)
                        {
                            if (CancelOrPause) return;

                            var folder = stack.Pop();
                            // Fetches the folder's items from the server unless ItemsFetched is
                            // already set.
                            GetBackedUpFolder(folder);

                            List<BackupFile> filesToRestore = rs.ApplyFilesFilter(folder.Files);
                            if (filesToRestore != null)
                            {
                                // A selected folder already makes the count at least 1, so adding
                                // any of its files pushes it past 1 and folder contents keep their
                                // tree layout.
                                countAllSelectedItems += filesToRestore.Count;
                                AddFilesToList(filesToRestore, listExceptions, rs.RestorePath, rs.RewriteOriginal, countAllSelectedItems == 1, true);
                                if (CancelOrPause) return;
                            }

                            // Progress is updated once per folder as well as per batch of files.
                            UserConfiguration.ProgressSituation.RestorePrepare(_fileList.FilesToRestoreCount, _fileList.FilesToRestoreLength);

                            List<BackupFolder> foldersToRestore = rs.ApplyFoldersFilter(folder.Children);
                            if (foldersToRestore != null)
                            {
                                // A subfolder whose RemotePath contains any exception is never
                                // pushed, so its whole subtree is skipped.
                                foreach (BackupFolder subfolder in foldersToRestore.Where(subfolder => !listExceptions.Any(x => subfolder.RemotePath.Contains(x))))
                                {
                                    stack.Push(subfolder);
                                }
                            }
                        }
                    }
                }
                // Called only when a custom restore path was given.
                if (rs != null && !string.IsNullOrEmpty(rs.RestorePath)) _fileList.TryToShortTheRestorePath();
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error in prepare to restore" + e, LogDetailLevel.Minimal);
            }
            finally
            {
                LogWriter.LogEntry("Prepare to restore is ended", LogDetailLevel.Verbose);
                _prepareStart = false;
                UserConfiguration.ProgressSituation.RestorePrepareFinished();
            }
        }

        /// <summary>
        /// Fetches a folder's backed-up items; for non-admin users it removes every child of the
        /// users folder except the current user's own folder. Errors are logged and never thrown,
        /// apart from a null argument.
        /// </summary>
        private void GetBackedUpFolder(BackupFolder folder)
        {
            if (folder == null) throw new ArgumentNullException("folder");

            LogWriter.LogEntry("4) Get items for backed up folder:" + folder.Path, LogDetailLevel.Normal);
            try
            {
                BackupFolder backedUpFolder = folder.ItemsFetched ? folder : Server.GetFilesToRestore(folder);
                // On a lost connection it waits, then retries by calling itself; afterwards this
                // call still holds its own null result and returns at the next check.
                if (backedUpFolder == null && Server.LastErrorType == FailedBackupErrorType.ConnectionLost)
                {
                    WaitWhileConnectionLost();
                    if (CancelOrPause) return;

                    GetBackedUpFolder(folder);
                }

                if (backedUpFolder == null)
                {
                    LogWriter.LogEntry("Server could not get backed up items, value:", LogDetailLevel.Minimal);
                    return;
                }

                if (!backedUpFolder.Children.Any() && !backedUpFolder.Files.Any())
                {
                    LogWriter.LogEntry("No backed up files or folders in server.", LogDetailLevel.Normal);
                    return;
                }

                if (Configuration.Values.IsAdmin == false)
                {
                    if (string.Equals(folder.Path, FileHandler.UsersFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        // Indexes are collected first and removed afterwards, because changing
                        // Children inside the foreach would throw.
                        var indexes = new List<int>();
                        int index = 0;
                        foreach (BackupFolder child in backedUpFolder.Children)
                        {
                            if (!string.Equals(child.Path, Configuration.CurrentUserConfiguration.FileHandler.CurrentUserFolder, StringComparison.OrdinalIgnoreCase))
                            {
                                indexes.Add(index);
                            }
                            index++;
                        }
                        if (indexes.Count > 0)
                        {
                            var part = 0;
                            foreach (int i in indexes)
                            {
                                // Indexes are ascending and each removal shifts later items left
                                // by one: indexes 0, 2, 3 become RemoveAt(0), RemoveAt(1),
                                // RemoveAt(1).
                                backedUpFolder.Children.RemoveAt(i - part);
                                part++;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error in getting backed up items from server, exception: " + e, LogDetailLevel.Minimal);
            }
        }

        /// <summary>
        /// Sets SelectedVersion, RewriteOriginal and PathToRestore on each file, removes excluded
        /// files from the passed list in place, then appends the rest to the shared list.
        /// </summary>
        private void AddFilesToList(List<BackupFile> files, List<string> listExceptions, string restorePath, bool rewrite, bool oneFile, bool fullFolder = false)
        {
            // External disks are queried once per call, not once per file.
            List<DiskInfo> externalDisk = DiskManager.GetCurrentExternalHD();

            // index advances only when an item is kept, because RemoveAt moves the next item into
            // the current slot.
            for(int index = 0; index < files.Count;)
            {
                BackupFile item = files[index];

                item.SelectedVersion = GetVersionFromSeletedDate(item, _restoreDate);

                // A file is dropped on an exact exception match or when no version exists on or
                // before the chosen date (-2).
                if (listExceptions.Any(x => item.RemotePath.Equals(x)) || item.SelectedVersion == -2)
                {
                    files.RemoveAt(index);
                    continue;
                }

                index++;

                item.RewriteOriginal = rewrite;
                string fileNameToRestore = RemoveWrongCharsFromName(item.Name);
                // Single-file case: the sanitized name goes straight under restorePath and the
                // folder layout is skipped.
                if (oneFile && !string.IsNullOrEmpty(restorePath))
                {
                    item.PathToRestore = restorePath + "\\" + fileNameToRestore;
                    continue;
                }
                // The name inside the path is swapped for the sanitized name, then invalid path
                // characters become '_'.
                string pathToRestore = RemoveWrongCharsFromPath(item.Path.Replace(item.Name, fileNameToRestore));

                // A root longer than one character before ':' is treated as an external disk
                // serial number; if that disk is connected, the root becomes its DiskName followed
                // by the rest of the path, such as "\Docs\a.txt". A drive letter like "C:" has the
                // colon at index 1 and is left alone.
                int index1 = pathToRestore.IndexOf(":", StringComparison.Ordinal);
                if (index1 > 1)
                {
                    string originalFileNameRoot = pathToRestore.Substring(0, index1);
                    string originalFilePathPart = pathToRestore.Substring(index1 + 1, pathToRestore.Length - index1 - 1);

                    int ind = externalDisk.FindIndex(l => l.SerialNumber == originalFileNameRoot);
                    if (ind != -1)
                    {
                        pathToRestore = externalDisk[ind].DiskName + originalFilePathPart;
                    }
                }

                // Custom restore path: "C:\Docs\a.txt" loses its colon to "C\Docs\a.txt", gains a
                // device name prefix when it came from another device, and ends up as
                // "D:\R\C\Docs\a.txt" for restorePath "D:\R".
                if (!string.IsNullOrEmpty(restorePath) && Directory.Exists(restorePath)) // add restore path
                {
                    while (pathToRestore.Contains(':')) pathToRestore = pathToRestore.Replace(":", ""); // removes driver marker
                    if (item.DeviceId != Configuration.CurrentUserConfiguration.PersonalAccountSettings.DeviceId) // add logged device name for other devices
                        pathToRestore = item.DeviceName + "\\" + pathToRestore;
                    pathToRestore = restorePath + "\\" + RemoveRelativeSegments(pathToRestore); // add restore path
                }
                while (pathToRestore.Contains("\\\\")) pathToRestore = pathToRestore.Replace("\\\\", "\\"); // remove double backslash
                item.PathToRestore = pathToRestore;
            }
            // Only the kept files reach the shared list.
            _fileList.AddFilesToRestore(files, fullFolder);
            UserConfiguration.ProgressSituation.RestorePrepare(_fileList.FilesToRestoreCount, _fileList.FilesToRestoreLength);
        }

        private string RemoveWrongCharsFromPath(string path)
        {
            // Each invalid path character is replaced by '_' with one Replace pass per character.
            return Path.GetInvalidPathChars().Aggregate(path, (current, _char) => current.Replace(_char, '_'));
        }

        /// <summary>
        /// Splits on both separators and drops segments made only of dots or spaces: "a\..\b//c"
        /// gives "a", "..", "b", "", "c", which are joined as "a\b\c".
        /// </summary>
        private static string RemoveRelativeSegments(string path)
        {
            return string.Join("\\", path.Split('\\', '/').Where(s => s.Trim('.', ' ').Length != 0));
        }

        private string RemoveWrongCharsFromName(string name)
        {
            // Same as RemoveWrongCharsFromPath but with the stricter file name character set.
            return Path.GetInvalidFileNameChars().Aggregate(name, (current, _char) => current.Replace(_char, '_'));
        }

        /// <summary>
        /// Returns -1 when no date was chosen, the highest version number dated on or before dt, or
        /// -2 when there is none, the file is null or an error occurs. Versions 1, 2 and 3 dated
        /// days 1, 5 and 9 with day 7 selected give 2.
        /// </summary>
        private static int GetVersionFromSeletedDate(BackupFile file, DateTime dt)
        {
            try
            {
                if (file != null)
                {
                    if (dt == DateTime.MinValue)
                    {
                        return -1;
                    }
                    var versionNumbers = from x in file.Versions where x.Date <= dt select x.Number;
                    // The query is not an array, so ToArray runs it once and Any and Max reuse the
                    // result.
                    int[] numbers = versionNumbers as int[] ?? versionNumbers.ToArray();
                    if (numbers.Any())
                    {
                        return numbers.Max();
                    }
                    return -2;
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error in GetVersionFromSeletedDate" + e, LogDetailLevel.Minimal);
            }
            return -2;
        }

        /// <summary>
        /// Worker loop: it takes files until the list is empty, cancel or pause is set, or a file
        /// ends with ConnectionLost; the main loop then starts a replacement worker if files
        /// remain.
        /// </summary>
        private void DoRestore(BackupThread thread)
        {
            LogWriter.LogEntry("Start DoRestore thread", LogDetailLevel.Normal);
            do
            {
                if (CancelOrPause) return;

                BackupFile fileToBackup = _fileList.GetNext();
                if (fileToBackup == null)
                {
                    // IsFinished lets Restore prune this worker and detect the end of the restore.
                    thread.IsFinished = true;
                    return;
                }
                thread.FileInRestore = fileToBackup;
                RestoreOneFile(thread);
                if (Pause) fileToBackup.OnRestore = false;
            } while (thread.DeltaHandler.ErrorType != FailedBackupErrorType.ConnectionLost);
            thread.IsFinished = true;
        }

        /// <summary>
        /// Outcomes: a restored file is removed and counted as a success; a skipped file is
        /// removed; on ConnectionLost the file is kept and the worker waits; any other failure is
        /// recorded in FailedFiles and removed. Returns on cancel or pause leave the file in the
        /// list, so the saved CSV includes it.
        /// </summary>
        private void RestoreOneFile(BackupThread thread)
        {
            BackupFile file = thread.FileInRestore;
            if (file == null) return;

            // A fresh DeltaHandler per file stops SkipFile and ErrorType carrying over from the
            // previous file; DoRestore reads ErrorType after this returns.
            thread.DeltaHandler = new DeltaHandler(UserConfiguration) { SkipFile = false };
            bool restored = false;

            var logEntry = new FileLogEntry {FileName = file.Name, FullPath = file.Path};
            try
            {
                // The target directory is created first; the path may change to a fallback folder
                // or a timestamped name, so it is written back to the file.
                string path = CreatePathToRestoreFile(file.PathToRestore, file.RewriteOriginal);
                file.PathToRestore = path;

                // checks FAT32 file system max file size 4GB
                if (file.Size > 4294967296)
                {
                    // WMI lookup of the logical disk named by the first two characters of the
                    // path, its drive letter and colon; any exception is only logged and the
                    // restore goes on.
                    try
                    {
                        string diskPath = path.Substring(0, 2);
                        using (var ld = new ManagementObject(string.Format("win32_LogicalDisk.DeviceId='{0}'", diskPath)))
                        {
                            ld.Get();
                            if (string.Equals(ld["FileSystem"].ToString(), "FAT32", StringComparison.OrdinalIgnoreCase))
                            {
                                _situation.Error();
                                LogWriter.LogFileEvent(LogEntryType.Error, logEntry, LogDetailLevel.Verbose);
                                ErrorHandler.Log(string.Format("Could not restore file {0} from server. Max size 4 GB in FAT32 file system", file.Path), ErrorLevel.Error);
                                // The file is recorded in FailedFiles and removed, but _failures
                                // is not incremented.
                                _fileList.Remove(file);
                                lock (FailedFiles) FailedFiles.Add(new FilesStat(file.Path, 0) { ShortError = "Max size 4 GB in FAT32 file system", Error = "Max size 4 GB in FAT32 file system" });
                                return;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWriter.LogEntry("Error in RestoreFile:" + e, LogDetailLevel.Minimal);
                    }
                }

                if (CancelOrPause) return;

                // Downloads the file; the handler also sets SkipFile, ErrorType and ErrorText used
                // below.
                bool restore = thread.DeltaHandler.RestoreFile(file);
                if (restore)
                {
                    // Success also requires the file to exist afterwards; otherwise control falls
                    // through to the failure handling below.
                    if (File.Exists(path))
                    {
                        var info = new FileInfo(path);
                        logEntry.SizeInBytes = info.Length;

                        LogWriter.LogFileEvent(LogEntryType.Restore, logEntry, LogDetailLevel.Normal);
                        restored = true;
                        Interlocked.Increment(ref _successes);
                        _fileList.Remove(file);
                    }
                    else
                    {
                        LogWriter.LogFileEvent(LogEntryType.FileExistAfterRestore, logEntry, LogDetailLevel.Minimal);
                    }
                }
                // Called for every attempt that reaches this point, whatever its outcome.
                UserConfiguration.ProgressSituation.FileRestoreFinished();
            }
            catch (Exception e)
            {
                // After an exception the file is still classified below from the DeltaHandler
                // state.
                Server.SendStatus("restoreerror", string.Format("{0}|Error: {1}", file.Name, e.Message));
                LogWriter.LogEntry("Exception in restoring file " + file.Path + ", exception: " + e, LogDetailLevel.Minimal);
            }

            if (CancelOrPause) return;
            if (restored) return;
            if (thread.DeltaHandler.SkipFile)
            {
                _fileList.Remove(file);
            }
            else if (thread.DeltaHandler.ErrorType == FailedBackupErrorType.ConnectionLost)
            {
                // OnRestore is cleared and the file is not removed, so it remains in the list for
                // a later attempt.
                _isConnectionLostException = true;
                file.OnRestore = false;
                WaitWhileConnectionLost();
            }
            else
            {
                Interlocked.Increment(ref _failures);
                _situation.Error();
                LogWriter.LogFileEvent(LogEntryType.Error, logEntry, LogDetailLevel.Verbose);
                ErrorHandler.Log(string.Format("Could not restore file {0} from server.", file.Path), ErrorLevel.Error);
                Server.SendStatus("restoreerror", string.Format("{0}|Error: {1}", file.Name, thread.DeltaHandler.ErrorText));
                lock (FailedFiles) FailedFiles.Add(new FilesStat(file.Path, 0)
                {
                    ShortError = thread.DeltaHandler.ErrorType.ToString(),
                    Error = thread.DeltaHandler.ErrorText
                });
                _fileList.Remove(file);
            }
        }

        /// <summary>
        /// Ensures the directory exists and returns the possibly changed path. A directory over 247
        /// characters or a full path over 260, the classic Windows path limits, is replaced by a
        /// fixed restore folder at the drive root. fileName keeps its leading backslash, so
        /// "D:\long\...\f.txt" becomes that folder plus "\f.txt".
        /// </summary>
        private string CreateDirectoryToRestoreFile(string targetPath)
        {
            string resultDirectoryPath = targetPath.Substring(0, targetPath.LastIndexOf('\\'));
            string fileName = targetPath.Substring(targetPath.LastIndexOf('\\'));
            if (resultDirectoryPath.Length > 247 || targetPath.Length > 260)
            {
                //create folder with short path in the root of the drive
                resultDirectoryPath = resultDirectoryPath.Substring(0, resultDirectoryPath.IndexOf('\\')) + "\\GarsalixRestore";
                targetPath = resultDirectoryPath + fileName;
            }
            if (!Directory.Exists(resultDirectoryPath))
            {
                try
                {
                    Directory.CreateDirectory(resultDirectoryPath);
                }
                catch //restore to desktop
                {
                    // Fallback on the Desktop: colons are removed so the whole original path nests
                    // under it, "E:\A\b.txt" giving "E\A\b.txt" inside the fallback folder.
                    string restoreDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\GarsalixRestore";
                    targetPath = restoreDirectoryPath + "\\" + targetPath.Replace(":", "");
                    resultDirectoryPath = targetPath.Substring(0, targetPath.LastIndexOf('\\'));
                    // If the nested path is too long as well, the file goes directly into the
                    // Desktop folder.
                    if (resultDirectoryPath.Length > 247 || targetPath.Length > 260)
                    {
                        //put the file directly into the restore folder on the desktop
                        resultDirectoryPath = restoreDirectoryPath;
                        targetPath = resultDirectoryPath + fileName;
                    }
                    if (!Directory.Exists(resultDirectoryPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(resultDirectoryPath);
                        }
                        catch (Exception e)
                        {
                            // A failure is only logged; the computed path is returned anyway.
                            LogWriter.LogEntry(string.Format("Could not create directory {0} error:{1}", resultDirectoryPath, e), LogDetailLevel.Minimal);
                        }
                    }
                }
            }
            return targetPath;
        }

        /// <summary>
        /// Creates the directory, then, unless overwriting is allowed, gives an existing target a
        /// timestamped name: "report.txt" becomes "report (Y-M-D h-m-s).txt", with parts not
        /// zero-padded.
        /// </summary>
        private string CreatePathToRestoreFile(string targetPath, bool rewriteOriginal)
        {
            targetPath = CreateDirectoryToRestoreFile(targetPath);
            if (!rewriteOriginal)
            {
                if (File.Exists(targetPath))
                {
                    string restoreDirectoryPath = targetPath.Substring(0, targetPath.LastIndexOf('\\'));
                    string fileName = targetPath.Substring(targetPath.LastIndexOf('\\'));
                    // The extension runs from the last dot and includes it; a name without a dot
                    // gets an empty extension and stays whole.
                    string fileExtension = fileName.Contains(".") ? fileName.Substring(fileName.LastIndexOf('.')) : "";
                    string fileNameRootOnly = string.IsNullOrEmpty(fileExtension) ? fileName : fileName.Substring(0, fileName.Length - fileExtension.Length);
                    DateTime dt = DateTime.Now;
                    fileName = string.Format("{0} ({1}-{2}-{3} {4}-{5}-{6}){7}", fileNameRootOnly, dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, fileExtension);
                    targetPath = restoreDirectoryPath + fileName;
                    // A name over 260 characters moves to the restore folder at the drive root; if
                    // still too long, it is cut to 255 characters minus the extension length and
                    // the extension is appended again.
                    if (targetPath.Length > 260)
                    {
                        //create folder with short path in the root of the drive
                        restoreDirectoryPath = restoreDirectoryPath.Substring(0, restoreDirectoryPath.IndexOf('\\')) + "\\GarsalixRestore\\";
                        targetPath = restoreDirectoryPath + fileName;
                        if (targetPath.Length > 260)
                        {
                            targetPath = targetPath.Substring(0, 255 - fileExtension.Length) + fileExtension;
                        }
                    }
                }
            }
            return targetPath;
        }
    }
}
