/*
 * Runs one backup session: it scans the configured folders, compares local files with what the
 * server reports, and uploads the changed files on a pool of worker threads. StartBackup reloads
 * settings and starts two background threads. One builds the change list through
 * StartPrepareBackupList, ScanFolders and ScanDirectory. The other runs ManagerProcess, which
 * sizes the pool of upload threads to the pending work until no thread is left and preparation has
 * ended. Each upload thread runs BackupProcess, which takes files from the shared ChangesToBackup
 * list, sends each through its own DeltaHandler and removes it when done. Server paths that should
 * go are gathered in a shared delete list and sent in batches, plus once more when the session
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Common;
using Common.Backup;
using Common.Extensions;
using Common.FileOperations;
using Common.Logger;
using Common.Systems;
using Common.Util;
using Communication;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using IOException = System.IO.IOException;

namespace Backup
{
    /// <summary>
    /// Holds the state shared by the preparing thread, the manager thread and every upload thread
    /// of one session; the boolean flags below are read and written from several of these threads.
    /// </summary>
    public class BackupWorker : WorkerBase
    {
        /// <summary>
        /// Both thread handles are kept so that StartPrepareBackup and StartManager can check
        /// IsAlive and refuse to start a second copy of a thread that is still running.
        /// </summary>
        private Thread _prepareWorkerThread;
        private Thread _managedWorkerThread;

        /// <summary>
        /// Use shadow copy
        /// </summary>
        public bool UseShadowCopy;

        /// <summary>
        /// Detected Files for filtering
        /// </summary>
        private readonly DetectedFiles _detectedFiles;

        /// <summary>
        /// Backup now
        /// </summary>
        private bool _backupInProgress;

        /// <summary>
        /// Connection lost or unavailable
        /// </summary>
        private bool _isConnectionLostException;

        ///Is indexing the server
        private bool _isInPreparingForBackup;
        


        /// <summary>
        /// Max queue size
        /// </summary>
        private const int ToDeleteMaxCount = 1000;
        /// <summary>
        /// Files list to delete
        /// </summary>
        private List<string> _toDeleteFilesList = new List<string>();

        /// <summary>
        /// Pending delete paths are subtracted from the pending upload count in ThreadNeedToBackup,
        /// because files queued for deletion are also still in the change list until DeleteFiles
        /// removes them.
        /// </summary>
        private int ToDeleteFilesListCount
        {
            get { return _toDeleteFilesList.Count; }
        }

        /// <summary>
        /// Communication Server
        /// </summary>
        private readonly CommunicationServer _communicationServer;

        /// <summary>
        /// Max Backup Thread Count
        /// </summary>
        public int MaxBackupThreadCount { get; set; }

        /// <summary>
        /// Gives the number of upload threads the pending work can use: files still to back up
        /// minus paths queued for deletion, or 0 while no change list is loaded. For example, 10
        /// pending files and 3 queued deletions give 7. When queued deletions outnumber pending
        /// files the result is negative, and the manager then starts no new threads.
        /// </summary>
        public int ThreadNeedToBackup
        {
            get
            {
                return _detectedFiles != null && _detectedFiles.ChangesToBackup != null ? 
                    _detectedFiles.ChangesToBackup.FilesToBackupCount - ToDeleteFilesListCount : 0;
            }
        }
        /// <summary>
        /// While preparation is still scanning, the change list keeps growing, so the full
        /// configured maximum is reported. Afterwards the smaller of the maximum and the real need
        /// is reported; a maximum of 4 with 2 files needing work gives 2.
        /// </summary>
        public int RealThreadCount
        {
            get
            {
                return _isInPreparingForBackup ? MaxBackupThreadCount : Math.Min(MaxBackupThreadCount, ThreadNeedToBackup);
            }
        }

        /// <summary>
        /// Locker object for error list
        /// </summary>
        private readonly object _errorLock = new object();

        /// <summary>
        /// The object for locking delete operations
        /// </summary>
        private static readonly object _deleteLocker = new object();
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userConfiguration">User Configuration</param>
        public BackupWorker(UserConfiguration userConfiguration) : base(null, userConfiguration)
        {
            // The thread limit is copied once at construction. ManagerProcess reads it on every
            // pass, so a later change to MaxBackupThreadCount takes effect while a session is
            // running.
            MaxBackupThreadCount = Configuration.System.BackupThreadCount;
            // A single DetectedFiles instance holds the change list for the whole session; the
            // scanning thread, the manager and every upload thread all work on it.
            _detectedFiles = new DetectedFiles(UserConfiguration);
            // This server connection is used for folder queries, undeletes and batch deletes.
            // Upload threads each open their own connection in BackupProcess.
            _communicationServer = new CommunicationServer(UserConfiguration);
        }

        /// <summary>
        /// DeltaSync Filter Synchronization.
        /// Delete Server Files by fileter backup settings.
        /// </summary>
        /// <param name="filesToDeleteBySize"> Max File Size</param>
        /// <param name="changesToBackup"> Backup settings</param>
        private void SynchronizationFilterSettings(long filesToDeleteBySize, ChangesToBackup changesToBackup)
        {
            // Applies changed filter settings on the server before uploading starts. A size limit
            // above zero removes files by size, and listed extensions are deleted by extension.
            var deltaHandler = new DeltaHandler(Server);
            if (filesToDeleteBySize > 0)
                deltaHandler.DeleteFilesBySize(filesToDeleteBySize);
            if (changesToBackup.ExtensionsToDelete.Count > 0)
                deltaHandler.DeleteFilesByExtension(changesToBackup.ExtensionsToDelete);
            // The extension list is cleared whether or not any deletion was sent, so it is applied
            // only once.
            changesToBackup.ExtensionsToBackupClear();
            if (changesToBackup.FoldersToDelete.Count > 0)
                if (deltaHandler.DeleteFile(changesToBackup.FoldersToDelete))
                {
                    // Folders are dropped from the pending list only when the server confirms the
                    // delete. Otherwise they stay and are sent again the next time preparation
                    // runs.
                    changesToBackup.FoldersToDelete.Clear();
                }
        }

        /// <summary>
        /// Start Backup
        /// </summary>
        public void StartBackup()
        {
            // Both configurations are reloaded before either thread starts, so scanning and
            // uploading see the current settings.
            Configuration.System.Load();
            UserConfiguration.Load();

            // Preparation is started first. The manager sleeps one second before its first check,
            // which gives the preparing thread time to set _isInPreparingForBackup; that flag
            // keeps the manager loop alive while nothing is queued yet.
            StartPrepareBackup();

            StartManager();
        }

        /// <summary>
        /// Start indexing server data
        /// </summary>
        private void StartPrepareBackup()
        {
            // Nothing is started while an earlier preparing thread is still alive or preparation
            // is flagged as running. This keeps two scans from filling the same change list at
            // once.
            if (_prepareWorkerThread != null)
                if (_prepareWorkerThread.IsAlive) return;
            if (_isInPreparingForBackup)
                return;
            // The thread runs at lowest priority as a background thread, so it does not keep the
            // process alive. It copies the caller's cultures so that log text and formatting
            // match.
            _prepareWorkerThread = new Thread(StartPrepareBackupList){
                Priority = ThreadPriority.Lowest,
                IsBackground = true,
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            };
            // Start returns at once; the scan continues on the new thread while StartBackup goes
            // on to start the manager.
            _prepareWorkerThread.Start();
        }

        /// <summary>
        /// Start confiigure backup Chanes to backup and backup
        /// </summary>
        private void StartManager()
        {
            // A running session or a live manager thread makes this a no-op, so repeated
            // StartBackup calls reuse the current manager.
            if (_backupInProgress)
                return;
            if (_managedWorkerThread != null)
                if (_managedWorkerThread.IsAlive) return;

            // The manager thread uses the same low-priority background settings as the preparing
            // thread.
            _managedWorkerThread = new Thread(ManagerProcess) {
                Priority = ThreadPriority.Lowest,
                IsBackground = true,
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            };
            _managedWorkerThread.Start();
        }

        /// <summary>
        /// Overview of backuping for management
        /// </summary>
        private void ManagerProcess()
        {
            // This first pause lets the preparing thread raise _isInPreparingForBackup before the
            // exit test at the end of each pass reads it.
            Thread.Sleep(1000);
            try
            {
                if (!Cancel)
                {
                    // Once set, this flag blocks a second manager and stops StartPrepareBackupList
                    // from resetting the progress session of the backup that is already running.
                    _backupInProgress = true;
                    Server.SendStatus("backupstart","");
                    // These timestamps and the last saved count limit how often status packets are
                    // sent and the detected list is saved, as checked below.
                    var lastStatusPacket = DateTime.Now;
                    var lastFilesSavePacket = DateTime.Now;
                    long lastFilesToBackupCount = 0;
                    var extensionsHelper = Configuration.CurrentUserConfiguration.Extensions;
                    // The network drive list is read once and handed to every upload thread to map
                    // UNC paths to drive letters.
                    var networkDrives = extensionsHelper.NetworkDrivesList;

                    // Each pass takes about ten seconds, one second at the top and nine at the
                    // bottom. The loop ends only on Cancel, or when no upload thread remains and
                    // preparation is over.
                    while (true)
                    {
                        try
                        {
                            // An upload thread set this flag after losing the connection. The
                            // manager waits here too, instead of starting new threads, and then
                            // clears the flag.
                            if (_isConnectionLostException)
                                WaitWhileConnectionLost();
                            _isConnectionLostException = false;
                            Thread.Sleep(1000);
                            if (Cancel)
                                break;
                            // Until a change list exists there is nothing to schedule. The
                            // continue skips the nine-second pause, so the check repeats about
                            // once a second.
                            if (_detectedFiles != null && _detectedFiles.ChangesToBackup != null)
                            {
                                // The detected list is saved at most once a minute, and only when
                                // the pending count changed since the last save. A failed save is
                                // logged and retried on a later pass.
                                if ((DateTime.Now - lastFilesSavePacket).TotalMinutes > 1 && lastFilesToBackupCount != _detectedFiles.ChangesToBackup.FilesToBackupCount)
                                {
                                    try
                                    {
                                        _detectedFiles.SaveDetectedBackup();
                                        lastFilesToBackupCount = _detectedFiles.ChangesToBackup.FilesToBackupCount;
                                        lastFilesSavePacket = DateTime.Now;
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogEntry(string.Format("Exception in BackupWorker.ManagerProcess: {0}", ex.ToString()), LogDetailLevel.High);
                                    }
                                }

                                // A status packet is sent every 30 minutes while the backup runs.
                                if ((DateTime.Now - lastStatusPacket).TotalMinutes > 30)
                                {
                                    Server.SendStatus("backupinprogress","");
                                    lastStatusPacket = DateTime.Now;
                                }
                                
                                // Progress is rebuilt when the pending total no longer matches the
                                // shown total, or when the shown value has reached its total. The
                                // current value is the sum of the per-file progress of every
                                // thread that has a DeltaHandler.
                                if ((UserConfiguration.ProgressSituation.OverallTotal != _detectedFiles.ChangesToBackup.FilesToBackupCount) ||
                                    (UserConfiguration.ProgressSituation.ProgressTotal <= UserConfiguration.ProgressSituation.ProgressValue))
                                {
                                    UserConfiguration.ProgressSituation.BackupProgressUpdate(_detectedFiles.ChangesToBackup.FilesToBackupCount, _detectedFiles.ChangesToBackup.FilesToBackupLength,
                                        ThreadList.Where(t=>t.DeltaHandler != null && t.DeltaHandler.FileProgress != null).Sum(t => t.DeltaHandler.FileProgress.TotalProgress));
                                }

                                // Finished threads are pruned here so they no longer count against
                                // the thread target.
                                if (ThreadList == null)
                                {
                                    ThreadList = new List<BackupThread>();
                                }
                                if (ThreadList.Any(x => x.IsFinished))
                                {
                                    ThreadList = ThreadList.Where(x => x.IsFinished == false).ToList();
                                }
                                // The target is the smaller of the configured maximum and
                                // ThreadNeedToBackup. For example, a maximum of 4 with 10 files
                                // needing work gives 4, and with 2 files it gives 2.
                                var currentThreadCount = MaxBackupThreadCount;
                                if (ThreadNeedToBackup < currentThreadCount)
                                {
                                    currentThreadCount = ThreadNeedToBackup;
                                }
                                // Threads above the target but within the maximum are left alone;
                                // they stop on their own when GetNext returns null. Only threads
                                // above the maximum are cancelled.
                                if (ThreadList.Count > currentThreadCount)
                                {
                                    if (ThreadList.Count > MaxBackupThreadCount)
                                    {
                                        // Threads are cancelled in order of shortest file in
                                        // progress first. With 6 threads and a maximum of 4, the
                                        // two working on the shortest files are cancelled.
                                        var threadToCancel = ThreadList.OrderBy(t => t.FileInBackup.Length).ToList();
                                        for (var i = 0; i < ThreadList.Count - MaxBackupThreadCount; i++)
                                        {
                                            threadToCancel[i].Cancel = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // Threads that are listed but not running are started again
                                    // before any new thread is added.
                                    foreach (var bt in ThreadList)
                                    {
                                        if (!bt.IsAlive)
                                            bt.Start();
                                    }
                                    // New threads are added one per second until the target is
                                    // reached or a cancel arrives.
                                    while (ThreadList.Count < currentThreadCount)
                                    {
                                        if (Cancel)
                                        {
                                            break;
                                        }
                                        var thread = new BackupThread(UserConfiguration);
                                        // The closure captures this BackupThread, so DoBackup
                                        // marks the right entry finished when its work ends.
                                        thread.Init((b) =>
                                        {
                                            DoBackup(thread, networkDrives);
                                        });
                                        ThreadList.Add(thread);
                                        thread.Start();
                                        Thread.Sleep(1000);
                                    }
                                }

                                // Shadow copies that no current thread is reading are released.
                                // The drives still in use come from each thread's ShadowDrive,
                                // which BackupProcess sets.
                                if (ShadowCopyProviderHelper.HaveOldProviders)
                                {
                                    try
                                    {
                                        var currentShadowDrives = ThreadList.Select(t => t.ShadowDrive).Distinct().ToArray();
                                        ShadowCopyProviderHelper.ClearOldDrives(currentShadowDrives);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogWriter.LogEntry("ShadowCopyProviderHelper: Can't clear old drives" + (ex != null ? ex.ToString() : null), LogDetailLevel.Low);
                                    }
                                }
                                if (Cancel)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                continue;
                            }

                            // Work is complete when every thread has ended and the scanner will
                            // add nothing more.
                            if (ThreadList.Count == 0 && !_isInPreparingForBackup)
                            {
                                break;
                            }

                            // This longer pause, added to the one at the top, sets the pace of the
                            // manager loop.
                            Thread.Sleep(9000);
                        }
                        catch (IOException ex)
                        {
                            LogWriter.LogEntry("Error: IOException in BackupWorker.BackupManager exception:" + ex, LogDetailLevel.Low);
                        }
                        catch (PlatformNotSupportedException ex)
                        {
                            LogWriter.LogEntry("Error: PlatformNotSupportedException in BackupWorker.BackupManager exception:" + ex, LogDetailLevel.Low);
                        }
                        catch (Exception ex)
                        {
                            LogWriter.LogEntry("Error: Exception in BackupWorker.BackupManager exception: " + ex, LogDetailLevel.Low);
                        }
                    }
                    // The thread list is emptied so that the next session starts with a fresh
                    // pool.
                    ThreadList.Clear();
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error: Exception in BackupWorker.ManagerBackup. Global level exception: " + ex, LogDetailLevel.Low);
            }
            finally
            {
                // The finally block always flushes queued deletions and saves the change list,
                // even after a global exception. The remaining files are then kept for the next
                // run.
                DeleteFiles();
                _detectedFiles.SaveDetectedBackup();
                // The in-progress flag is cleared before reporting, so a later StartBackup can
                // start a new manager.
                _backupInProgress = false;
                var errors = _detectedFiles.CountErrorsInBackup;
                // The end status carries the error count; 3 failed files send "ERROR: 3 failed
                // files", and none sends "OK".
                Server.SendStatus("backupend", errors == 0 ? "OK" : $"ERROR: {errors} failed files");
                Thread.Sleep(1000);
                // A cancelled session is shown as paused rather than finished, so its progress is
                // not reported as complete.
                if (Cancel)
                    UserConfiguration.ProgressSituation.Pause();
                else
                    UserConfiguration.ProgressSituation.BackupFinished();
                // Finished is raised last, after all state above has been saved and reset.
                if (Finished != null)
                    Finished(this);
            }
        }

        /// <summary>
        /// Prepare backup
        /// </summary>
        private void StartPrepareBackupList()
        {
            try
            {
                // The flag is raised before any early return, and the finally block lowers it on
                // every path. The manager relies on it to keep looping while the list is still
                // being built.
                _isInPreparingForBackup = true;
                if (Cancel)
                    return;
                var extensionsHelper = new ExtensionsHelper(UserConfiguration);
                // Without the extensions data there is nothing to scan, and the method returns
                // with the flag lowered.
                if (!extensionsHelper.Exists())
                    return;

                // Cancel is copied into DetectedFiles only once, so a cancel that arrives later is
                // seen only through the checks in this class.
                _detectedFiles.Cancel = Cancel;
                LogWriter.LogEntry("BackupWorker.StartBackup ", LogDetailLevel.High);
                // A new progress session starts only when no backup is running. A rescan called
                // during a backup keeps the current progress.
                if (!_backupInProgress)
                    UserConfiguration.ProgressSituation.StartNewBackupSession();

                // Loading is told whether a backup is running, so that the existing list can be
                // kept while uploads continue.
                _detectedFiles.LoadBackupList(_backupInProgress);

                // The scan runs on this thread and returns after every pending folder has been
                // handled, or on cancel.
                ScanFolders(_detectedFiles);

                var changesToBackup = _detectedFiles.ChangesToBackup;
                // The larger of the two size bounds is passed as the size limit for server
                // deletion; SizeFrom 0 and SizeTo 500 give 500.
                var filesToDeleteBySize = Math.Max(changesToBackup.SizeFrom,changesToBackup.SizeTo);

                if (Cancel)
                    return;
                SynchronizationFilterSettings(filesToDeleteBySize, changesToBackup);

                if (Cancel)
                    return;
                // An empty change list after scanning counts as a successful backup.
                if (changesToBackup.FilesToBackupCount == 0)
                    UserConfiguration.PersonalSettings.LastBackupIsSuccess = true;
            }
            catch (IOException ex)
            {
                LogWriter.LogEntry("Error: IOException in BackupWorker.StartBackup exception:" + ex, LogDetailLevel.Low);
            }
            catch (PlatformNotSupportedException ex)
            {
                LogWriter.LogEntry("Error: PlatformNotSupportedException in BackupWorker.StartBackup exception:" + ex, LogDetailLevel.Low);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error: Exception in BackupWorker.StartBackup exception: " + ex, LogDetailLevel.Low);
            }
            finally
            {
                // Lowering the flag lets the manager end its loop once every upload thread has
                // finished.
                _isInPreparingForBackup = false;
            }
        }

        /// <summary>
        /// Start next thread of backup process
        /// </summary>
        private void DoBackup(BackupThread bt, List<NetworkDrive> networkDrives)
        {
            // This is the body of one upload thread; it logs start and end under the hash code of
            // the thread.
            try
            {
                LogWriter.LogEntry("BackupWorker. Tread No " + Thread.CurrentThread.GetHashCode() + " started", LogDetailLevel.High);
                // The call returns when the change list runs out, on cancel, on a lost connection
                // or on an unreachable network path.
                BackupProcess(bt, networkDrives);
                if (Cancel)
                    LogWriter.LogEntry("BackupWorker. Tread No " + Thread.CurrentThread.GetHashCode() + " stopped", LogDetailLevel.High);
                else
                    LogWriter.LogEntry("BackupWorker. Tread No " + Thread.CurrentThread.GetHashCode() + " finished", LogDetailLevel.High);
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error: Exception in DoBackup exception: " + ex, LogDetailLevel.Low);
            }
            
            // This is set even after an exception, so the manager always prunes the thread on its
            // next pass.
            bt.IsFinished = true;
        }

        /// <summary>
        /// Process of backup
        /// </summary>
        private void BackupProcess(BackupThread bt, List<NetworkDrive> networkDrives)
        {
            // Each upload thread opens its own server connection, so concurrent uploads do not
            // share one channel.
            var backupServer = new CommunicationServer(UserConfiguration);
            while (true)
            {
                if (Cancel)
                    break;
                
                // GetNext returns null when no file is left to hand out, which ends this thread.
                var backupFile = _detectedFiles.ChangesToBackup.GetNext();
                if (backupFile == null)
                    break;
                // GetNext is expected to mark the file as taken; the flag is forced here so other
                // threads skip the file.
                if (!backupFile.OnBackup)
                {
                    LogWriter.LogEntry("Mistake in ChangesToBackup.GetNext(). OnBackup = false", LogDetailLevel.High);
                    backupFile.OnBackup = true;
                }
                
                // A file already held by another thread is skipped. Because this continue comes
                // before the try, OnBackup stays set for that entry.
                if (ThreadList.Any(t => t.FileInBackup != null && t.FileInBackup.Path.Equals(backupFile.Path)))
                {
                    LogWriter.LogEntry("Mistake in ChangesToBackup.GetNext(). this file already in progress", LogDetailLevel.High);
                    continue;
                }

                // The flag decides what the finally block does: a file not marked complete has
                // OnBackup reset so that it can be handed out again.
                var thisFileCompleted = false;
                try
                {
                    // A fresh DeltaHandler for each file is stored on the thread, so the manager
                    // can sum its FileProgress and read errors for this file only.
                    bt.DeltaHandler = new DeltaHandler(backupServer);
                    var deltaHandler = bt.DeltaHandler;
                    // FileInBackup is read by other threads for the duplicate check above and by
                    // the manager when it picks threads to cancel.
                    bt.FileInBackup = backupFile;
                    var result = true;

                    /*make sure, that network computers are online*/
                    if (backupFile.Path.StartsWith(@"\\"))
                    {
                        // When a network share cannot be reached, the whole thread stops instead
                        // of trying further files. The finally block resets OnBackup so the file
                        // can be tried later.
                        if (!NetworkDriveStaticClass.TryToConnect(backupFile.Path))
                        {
                            LogWriter.LogEntry("Can't connect to server for backup file" + backupFile.Path, LogDetailLevel.Low);
                            break;
                        }
                    }

                    /*get the file and object it*/
                    if (!File.Exists(backupFile.Path) || !UserConfiguration.BackupFilter.CheckFile(backupFile.Path))
                    {
                        // A file that is gone or now excluded by the filter is queued for deletion
                        // on the server and counted as finished. DeleteFiles takes it off the
                        // change list once the server accepts the delete.
                        AddFileToDelete(backupFile.Path);
                        thisFileCompleted = true;
                        if (!Cancel)
                            UserConfiguration.ProgressSituation.FileBackupFinished(backupFile, true);
                        continue;
                    }
                    // Cancel is checked before the file is opened for metadata.
                    if (Cancel)
                        break;
                    // The FileInfo supplies the attributes, length, full name and drive root used
                    // below.
                    var fileInBackup = new FileInfo(backupFile.Path);

                    // Exclude file that has the retrieval attribute, because it is stored on remote backup storage or in the cloud, and other rules
                    if ((4194304 & (int)fileInBackup.Attributes) == 4194304)
                    {
                        // Files with this attribute get the same handling as a missing file,
                        // including deletion of any server copy.
                        AddFileToDelete(backupFile.Path);
                        thisFileCompleted = true;
                        UserConfiguration.ProgressSituation.FileBackupFinished(backupFile, true);
                        continue;
                    }

                    /*mapping path to network serverses*/
                    var normUncPath = fileInBackup.FullName;
                    // Removable-drive paths are rewritten with the disk identifier, so the server
                    // path stays stable when the drive letter changes.
                    normUncPath = DiskManager.GetUsbFileNameWithId(normUncPath);
                    // UNC paths are mapped to the first network drive whose UNC prefix matches.
                    // For example, \\srv\share\a.txt with a drive for \\srv\share named Z: becomes
                    // Z:\a.txt.
                    if (backupFile.Path.StartsWith(@"\\"))
                    {
                        foreach (var drive in networkDrives)
                        {
                            if (fileInBackup.FullName.StartsWith(drive.UNCPath))
                            {
                                normUncPath = fileInBackup.FullName.Replace(drive.UNCPath, drive.DiskName);
                                break;
                            }
                        }
                    }

                    /*get shadow copy path*/
                    var shadowCopyFilePath = UseShadowCopy ? ShadowCopyProviderHelper.GetVSSFilePath(fileInBackup.Directory.Root.Name, backupFile.Path) : string.Empty;

                    // Cancel is checked again before any file data is read.
                    if (Cancel)
                        break;
                    

                    #region Backup file
                    // When the shadow copy file is found, it is read so that files locked by other
                    // programs can still be copied. Otherwise the live file is tried next.
                    if (File.Exists(shadowCopyFilePath)) //Get shadow copy
                    {
                        // FileAttributes.Hidden is bit 2; hidden files are skipped unless the
                        // settings allow them. A skipped file leaves result true and is removed
                        // from the list like a finished file.
                        if (((int)fileInBackup.Attributes & 2) != 2 || UserConfiguration.Extensions.IsNeedToBackupHiddenFiles)
                        {
                            // The part of the shadow path that comes before the file path is kept
                            // as the thread's shadow drive. A 40-character shadow path for a
                            // 20-character file path keeps its first 22 characters. The manager
                            // passes these values to ClearOldDrives.
                            bt.ShadowDrive = shadowCopyFilePath.Substring(0, shadowCopyFilePath.Length - backupFile.Path.Length + 2);
                            try
                            {
                                // Up to 20 bytes are read only to test access; the bytes are not
                                // used. An access failure goes to the catch block below instead of
                                // reaching the upload.
                                using (var stream = File.OpenRead(shadowCopyFilePath))
                                {
                                    var length = stream.Length > 20 ? 20 : stream.Length;
                                    var fileContents = new byte[length];
                                    stream.Read(fileContents, 0, (int)length);
                                }
                            }
                            catch (Exception e) //Error when accessing file, likely might be online-only (MS Cloud or broken symlink)
                            {
                                // FileAttributes.ReparsePoint is 1024. Such a file that cannot be
                                // read counts as not stored locally and is handled like a missing
                                // file.
                                if (((int)fileInBackup.Attributes & 1024) == 1024)
                                {
                                    LogWriter.LogEntry("File not locally accessible, possibly online-only:" + fileInBackup.FullName, LogDetailLevel.Medium);
                                    AddFileToDelete(backupFile.Path);
                                    thisFileCompleted = true;
                                    UserConfiguration.ProgressSituation.FileBackupFinished(backupFile, true);
                                }
                                else
                                {
                                    LogWriter.LogEntry("Error accessing file:" + fileInBackup.FullName + " ----> " + e.Message, LogDetailLevel.Medium);
                                    // Other access failures count as a try. A server error status
                                    // is sent each time TryCount reaches a multiple of
                                    // TryingCount; with TryingCount 3 that happens at 3, 6 and 9.
                                    backupFile.Error = "Cannot access file";
                                    backupFile.TryCount += 1;
                                    if (backupFile.TryCount >= UserConfiguration.PersonalSettings.TryingCount && backupFile.TryCount % UserConfiguration.PersonalSettings.TryingCount == 0)
                                        Server.SendStatus("backuperror", $"{backupFile.Path}|Error: {backupFile.Error}");
                                    // Upload threads share one error list, so additions are
                                    // serialized with _errorLock.
                                    lock (_errorLock)
                                    {
                                        _detectedFiles.AddErrorMessage(backupFile);
                                    }
                                }
                                // Either way the file leaves the change list for this session, and
                                // the continue still runs the finally block.
                                _detectedFiles.ChangesToBackup.Remove(backupFile);
                                UserConfiguration.ProgressSituation.FileBackupFinished(backupFile, false);
                                continue;
                            }
                            // The shadow copy is what is read, but the upload is recorded under
                            // the original name and the mapped path.
                            result = deltaHandler.BackUpFile(shadowCopyFilePath, fileInBackup.Length, fileInBackup.FullName, normUncPath);
                        }
                    }
                    else if (File.Exists(fileInBackup.FullName)) //Open without shadow copy
                    {
                        // The live file is used when no shadow copy file is found; it goes through
                        // the same 20-byte access probe and error handling.
                        LogWriter.LogEntry("Error: Could not create volume shadow copy or No such file in shadow drive. Trying to copy without shadow copy.", LogDetailLevel.Low);
                        if (((int)fileInBackup.Attributes & 2) != 2 || UserConfiguration.Extensions.IsNeedToBackupHiddenFiles)
                        {
                            try
                            {
                                using (var stream = File.OpenRead(fileInBackup.FullName))
                                {
                                    var length = stream.Length > 20 ? 20 : stream.Length;
                                    var fileContents = new byte[length];
                                    stream.Read(fileContents, 0, (int)length);
                                }
                            }
                            catch (Exception e)
                            {
                                if (((int)fileInBackup.Attributes & 1024) == 1024)
                                {
                                    LogWriter.LogEntry("File not locally accessible, determined to be online-only or symlink (parsepoint):" + fileInBackup.FullName, LogDetailLevel.Medium);
                                    AddFileToDelete(backupFile.Path);
                                    thisFileCompleted = true;
                                    UserConfiguration.ProgressSituation.FileBackupFinished(backupFile, true);
                                }
                                else
                                {
                                    LogWriter.LogEntry("Error accessing file:" + fileInBackup.FullName + " ----> " + e.Message, LogDetailLevel.Low);
                                    backupFile.Error = "Cannot access file";
                                    backupFile.TryCount += 1;
                                    if (backupFile.TryCount >= UserConfiguration.PersonalSettings.TryingCount && backupFile.TryCount % UserConfiguration.PersonalSettings.TryingCount == 0)
                                        Server.SendStatus("backuperror", $"{backupFile.Path}|Error: {backupFile.Error}");
                                    lock (_errorLock)
                                    {
                                        _detectedFiles.AddErrorMessage(backupFile);
                                    }
                                }
                                _detectedFiles.ChangesToBackup.Remove(backupFile);
                                UserConfiguration.ProgressSituation.FileBackupFinished(backupFile, false);
                                continue;
                            }
                            // Without a shadow copy, the live file is both the source and the
                            // recorded name.
                            result = deltaHandler.BackUpFile(fileInBackup.FullName, fileInBackup.Length, fileInBackup.FullName, normUncPath);
                        }
                    }
                    else
                        LogWriter.LogEntry("Error: File:" + fileInBackup.FullName + " Not exist!", LogDetailLevel.Low);
                    #endregion
                    // Cancel is checked once more after the upload, before any results are
                    // recorded.
                    if (Cancel)
                        break;

                    // A successful upload clears any stored error for this path on this device.
                    if (result)
                        SQLiteHelper.RemoveBackupError(backupFile.Path, UserConfiguration.PersonalAccountSettings.DeviceId);
                    else
                    {
                        // A failed upload records the handler's error text and counts a try. The
                        // status is reported on the same multiples of TryingCount as an access
                        // failure.
                        backupFile.Error = deltaHandler.ErrorText;
                        backupFile.TryCount ++;
                        if (backupFile.TryCount >= UserConfiguration.PersonalSettings.TryingCount && backupFile.TryCount % UserConfiguration.PersonalSettings.TryingCount == 0)
                            Server.SendStatus("backuperror", $"{backupFile.Path}|Error: {backupFile.Error}");
                        lock (_errorLock)
                        {
                            _detectedFiles.AddErrorMessage(backupFile);
                        }

                        // After a lost connection the thread stops with the file still listed, and
                        // the finally block frees it for a later try.
                        if (deltaHandler.ErrorType == FailedBackupErrorType.ConnectionLost)
                            break;
                    }

                    // The shared flag makes the manager wait as well. If a cancel or pause arrives
                    // while this thread waits, it stops.
                    if (deltaHandler.ErrorType == FailedBackupErrorType.ConnectionLost)
                    {
                        _isConnectionLostException = true;
                        WaitWhileConnectionLost();
                        
                        if (CancelOrPause)
                            break;
                    }

                    // The file leaves the change list after an upload attempt, whether it
                    // succeeded or failed.
                    _detectedFiles.ChangesToBackup.Remove(backupFile);
                   
                    UserConfiguration.ProgressSituation.FileBackupFinished(backupFile, false);
                }
                finally
                {
                    // Files neither finished nor excluded have their claim released so that
                    // GetNext can hand them out again; FileInBackup is cleared in every case.
                    if (!thisFileCompleted)
                        backupFile.OnBackup = false;
                    bt.FileInBackup = null;
                }
            }
        }

        /// <summary>
        /// Runs preparation on the calling thread and blocks until it ends. The checks in
        /// StartPrepareBackup for a running preparing thread are not applied here.
        /// </summary>
        public void StartScanFolders()
        {
            StartPrepareBackupList();
        }

        /// <summary>
        /// Scan Folders
        /// </summary>
        private void ScanFolders(DetectedFiles detectedFiles)
        {
            // Scans the pending folders depth-first in batches, adding changed files to the change
            // list and queuing server-only items for deletion.
            LogWriter.LogEntry("Starting to scan folders...", LogDetailLevel.High);
            try
            {
                if (Cancel)
                    return;
                // This count and scannedProgress below track scan progress only; they do not steer
                // the loop.
                long lastDirectoriesScanned = 0;
                if (detectedFiles == null)
                    return;
                if (detectedFiles.ChangesToBackup == null)
                {
                    LogWriter.LogEntry("ChangesToBackup is null, returning...", LogDetailLevel.High);
                    return;
                }
                if (detectedFiles.ChangesToBackup.FoldersToBackup.Count <= 0)
                {
                    LogWriter.LogEntry("ChangesToBackup no folders to backup, returning...", LogDetailLevel.High);
                    return;
                }

                // The list is sorted so that a parent comes before its subfolders. A folder under
                // the last pushed root is skipped and left to be reached by scanning its parent.
                var folders = detectedFiles.ChangesToBackup.FoldersToBackup.OrderBy(s => s).ToList();
                // The prefix starts as a single backslash, so the first drive-letter folder never
                // matches it and is always pushed.
                string last_dir = "\\";
                long scannedProgress = folders.Count;
                long lastScanProgress = 0;
                UserConfiguration.ProgressSituation.BackupPrepare(detectedFiles.ChangesToBackup.FilesToBackupCount, detectedFiles.ChangesToBackup.FilesToBackupLength);
                var folderQueue = new Queue<string>();
                var directoryStack = new Stack<string>();
                foreach (var folder in folders)
                {
                    if (Cancel)
                        return;
                    // Removable-drive folders are turned back to the current drive letter before
                    // the prefix check.
                    var normFolder = DiskManager.GetUsbFileNameWithLetter(folder);
                    lastDirectoriesScanned++;
                    UserConfiguration.ProgressSituation.BackupPrepare(detectedFiles.ChangesToBackup.FilesToBackupCount, detectedFiles.ChangesToBackup.FilesToBackupLength);
                    // For example, sorted C:\Data, C:\Data\Sub and D:\X push C:\Data, skip
                    // C:\Data\Sub because it starts with C:\Data\, and push D:\X. UNC folders are
                    // always pushed.
                    if (normFolder.StartsWith(@"\\", StringComparison.InvariantCultureIgnoreCase) || !normFolder.StartsWith(last_dir, StringComparison.InvariantCultureIgnoreCase))
                    {
                        lastDirectoriesScanned--;
                        directoryStack.Push(normFolder);
                        last_dir = normFolder;
                        if (!last_dir.EndsWith("\\"))
                            last_dir = last_dir + "\\";
                    }
                }

                var lastSaveDetecedBackupJson = DateTime.Now;
                // The scan ends only when no folder remains in the stack or in the missed queue.
                while (directoryStack.Count != 0 || folderQueue.Count != 0)
                {
                    if (Cancel)
                        return;
                    try
                    {
                        // Folders the server failed to list on an earlier pass are put underneath
                        // the waiting stack. They are retried only after every folder already
                        // waiting, and the stack keeps its order.
                        if (folderQueue.Count > 0)
                        {
                            var directoryStackReverse = new Stack<string>();
                            while (directoryStack.Count > 0)
                            {
                                directoryStackReverse.Push(directoryStack.Pop());
                            }
                            while (folderQueue.Count > 0)
                            {
                                directoryStack.Push(folderQueue.Dequeue());
                            }
                            while (directoryStackReverse.Count > 0)
                            {
                                directoryStack.Push(directoryStackReverse.Pop());
                            }
                        }

                        // While more than 70000 files wait for upload, scanning stops and checks
                        // again every two minutes until the upload threads drain the list or a
                        // cancel comes. The pending folders are saved once, and
                        // IsSavedToBackupingFile keeps them from being saved again on every check.
                        // The flag is reset before the next ScanDirectory call.
                        while (detectedFiles.ChangesToBackup.FilesToBackupCount > 70000 && !Cancel)
                        {
                            if (!detectedFiles.IsSavedToBackupingFile)
                            {
                                detectedFiles.ChangesToBackup.FoldersToBackup.Clear();
                                detectedFiles.ChangesToBackup.FoldersToBackup.AddRange(directoryStack.ToList());
                                detectedFiles.SaveDetectedBackup(true);
                            }
                            Thread.Sleep(120000);
                        }
                        // At most once a minute, FoldersToBackup is set to the folders still
                        // waiting on the stack.
                        if ((DateTime.Now - lastSaveDetecedBackupJson).TotalMinutes > 1)
                        {
                            try
                            {
                                detectedFiles.ChangesToBackup.FoldersToBackup.Clear();
                                detectedFiles.ChangesToBackup.FoldersToBackup.AddRange(directoryStack.ToList());
                                lastSaveDetecedBackupJson = DateTime.Now;
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogEntry(string.Format("Exception in BackupWorker.ScanFolders_: {0}", ex.ToString()), LogDetailLevel.High);
                            }
                        }
                        if (Cancel)
                            return;
                        detectedFiles.IsSavedToBackupingFile = false;
                        // One call processes folders until the stack is empty, a cancel arrives,
                        // or more than 100 files are collected; the remaining folders stay on the
                        // stack.
                        var files = ScanDirectory(directoryStack, folderQueue);

                        lastDirectoriesScanned++;
                        // The progress count adds the change in pending folders plus the one pass.
                        // Starting from 3 folders with 5 left gives 3+5-0+1 = 9, and a later pass
                        // with 4 left gives 9+4-5+1 = 9.
                        scannedProgress = scannedProgress + directoryStack.Count + folderQueue.Count - lastScanProgress + 1;
                        lastScanProgress = directoryStack.Count + folderQueue.Count;
                        if (Cancel)
                            return;
                        UserConfiguration.ProgressSituation.BackupPrepare(detectedFiles.ChangesToBackup.FilesToBackupCount,
                            detectedFiles.ChangesToBackup.FilesToBackupLength);
                        if (files != null && files.Count > 0)
                        {
                            // Progress is refreshed, and cancel checked, after every 101 added
                            // files instead of after each one.
                            var stepToCancel = 0;
                            foreach (var backupFile in files.Select(fileN => new ChangedFile
                            {
                                Path = fileN.FullName,
                                Length = fileN.Length
                            }))
                            {
                                stepToCancel++;
                                detectedFiles.ChangesToBackup.AddFileToBackup(backupFile);
                                if (stepToCancel <= 100)
                                    continue;
                                stepToCancel = 0;

                                UserConfiguration.ProgressSituation.BackupPrepare(detectedFiles.ChangesToBackup.FilesToBackupCount,
                                    detectedFiles.ChangesToBackup.FilesToBackupLength);
                                if (Cancel)
                                    return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.LogEntry($"Exception in BackupWorker.ScanFolders: {ex}", LogDetailLevel.High);
                    }
                    Thread.Sleep(100);
                }
                // FoldersToBackup is cleared only when the loop finishes normally; a cancelled
                // scan returns earlier and keeps the saved folders.
                detectedFiles.ChangesToBackup.FoldersToBackup.Clear();
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Exception - BackupWorker.ScanFolders failed: " + ex.Message, LogDetailLevel.Low);
            }
        }

        /// <summary>
        /// Scan Files in directory
        /// </summary>
        /// <param name="dirs">Container with all directories include</param>
        /// <param name="missed">Container of missed folders</param>
        /// <returns>Changed Files</returns>
        private List<System.IO.FileInfo> ScanDirectory(Stack<string> dirs, Queue<string> missed)
        {
            // Collects the local files to upload; filesToRestore holds unchanged files that the
            // server marks as deleted.
            var containerForBackup = new List<System.IO.FileInfo>();
            var filesToRestore = new List<string>();
            try
            {
                // Holds a folder that the server reported as empty. Its subfolders skip the server
                // query; for example, an empty C:\Data makes C:\Data\Sub skip the query.
                var lastNotConnected = string.Empty;
                while (true)
                {
                    if (dirs.Count == 0 || Cancel)
                        return containerForBackup;

                    string currentDir = dirs.Pop();
                    LogWriter.LogEntry($"ScanDirectory for {currentDir} folders in stack:{dirs.Count} ", LogDetailLevel.High);
                    var folder = new BackupFolder { Path = currentDir, DeviceId = UserConfiguration.PersonalAccountSettings.DeviceId };
                    if (string.IsNullOrEmpty(lastNotConnected) || !currentDir.StartsWith(lastNotConnected))
                    {
                        folder = _communicationServer.GetFolderContents(folder);
                        // A folder the server cannot list is deferred to the missed queue, which
                        // ScanFolders puts back on the stack later.
                        if (folder == null || !folder.ItemsFetched)
                        {
                            LogWriter.LogEntry("BackupWorker.ScanDirectory GetFolderContents returned null or not formatted results, skipping the directory for now, dir:" + currentDir, LogDetailLevel.Low);
                            missed.Enqueue(currentDir);
                            continue;
                        }
                    }

                    List<BackupFile> connectedFiles = folder.Files;

                    if (!connectedFiles.Any() && !folder.Children.Any())
                    {
                        lastNotConnected = currentDir.EndsWith(@"\") ? currentDir : currentDir + @"\";
                    }

                    // A folder gone locally has no children; it is handled below.
                    var children = System.IO.Directory.Exists(currentDir) ? Directory.GetDirectories(currentDir) : new string[0];
                    // Subfolders are pushed before the filter check on the current folder, so a
                    // folder excluded by the filter is still walked when it may contain folders to
                    // back up.
                    foreach (var child in children)
                    {
                        if (UserConfiguration.BackupFilter.IsContainsFoldersToBackup(child))
                            dirs.Push(child);
                    }

                    // Each local file passing the filter is matched against the server listing by
                    // path, ignoring case. A match is removed from connectedFiles, so whatever is
                    // left exists only on the server.
                    if (UserConfiguration.BackupFilter.CheckDirectory(currentDir))
                    {
                        if (System.IO.Directory.Exists(currentDir))
                        {
                            var classicDirectoryInfo = new System.IO.DirectoryInfo(currentDir);
                            var directoryFiles = classicDirectoryInfo.GetFiles();
                            if (directoryFiles.Length > 0)
                            {
                                foreach (var fileN in directoryFiles)
                                {
                                    if (UserConfiguration.BackupFilter.CheckFile(fileN))
                                    {
                                        var foundOnServer = false;
                                        foreach (var connectedFile in connectedFiles)
                                        {
                                            if (connectedFile.Path.ToLower() == fileN.FullName.ToLower())
                                            {
                                                foundOnServer = true;
                                                // A file counts as unchanged when its write time is
                                                // less than one second after the server's top
                                                // version, and older times count too. For example,
                                                // 10:00:00.4 against 10:00:00.0 is unchanged, while
                                                // 10:00:02 is uploaded.
                                                if ((fileN.LastWriteTime - connectedFile.TopVersion().Date).TotalSeconds < 1)
                                                {
                                                    if (connectedFile.ToDelete)
                                                    {
                                                        filesToRestore.Add(fileN.FullName);
                                                        LogWriter.LogEntry("BackupWorker.ScanDirectory file unchanged but set as deleted, restoring it: " + fileN.FullName, LogDetailLevel.High);
                                                    }
                                                    else
                                                    {
                                                        LogWriter.LogEntry("BackupWorker.ScanDirectory file unchanged, skipping it: " + fileN.FullName, LogDetailLevel.High);
                                                    }
                                                }
                                                else
                                                {
                                                    containerForBackup.Add(fileN);
                                                    LogWriter.LogEntry("BackupWorker.ScanDirectory file changed including it to backup: " + fileN.FullName, LogDetailLevel.High);
                                                }
                                                connectedFiles.Remove(connectedFile);
                                                break;
                                            }
                                        }
                                        if (!foundOnServer)
                                        {
                                            containerForBackup.Add(fileN);
                                            LogWriter.LogEntry("BackupWorker.ScanDirectory file not on server, including it to backup: " + fileN.FullName, LogDetailLevel.High);
                                        }
                                    }
                                }
                            }

                            // Local subfolders that pass the filter are matched against server
                            // folders and taken off folder.Children, so only folders missing
                            // locally or filtered out remain.
                            var directories = classicDirectoryInfo.GetDirectories();
                            if (directories.Length > 0)
                            {
                                foreach (var directory in directories)
                                {
                                    if (UserConfiguration.BackupFilter.CheckDirectory(directory))
                                    {
                                        foreach (var connectedDir in folder.Children)
                                        {
                                            if (connectedDir.Path.ToLower() == directory.FullName.ToLower())
                                            {
                                                folder.Children.Remove(connectedDir);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Server files with no local match are queued for deletion, including
                            // those now excluded by the filter; entries already marked ToDelete
                            // are not sent again.
                            if (connectedFiles.Count > 0)
                            {
                                AddFilesToDelete(connectedFiles.Where(rf => !rf.ToDelete).Select(rf => rf.Path).EmptyIfNull().ToList());
                            }
                            if (folder.Children.Count > 0)
                            {
                                AddFilesToDelete(folder.Children.Where(rf => !rf.ToDelete).Select(rf => rf.Path).EmptyIfNull().ToList());
                            }
                        }
                        else if (connectedFiles.Any() || folder.Children.Any())
                        {
                            AddFileToDelete(currentDir);
                        }
                        // Restores are sent in batches of 100 so the list stays small during long
                        // scans.
                        if (filesToRestore.Count >= 100)
                        {
                            UnDeleteFile(filesToRestore, containerForBackup);
                            filesToRestore.Clear();
                        }
                        // The batch ends after more than 100 files, which lets ScanFolders add
                        // them and apply its 70000-file limit.
                        if (containerForBackup.Count > 100)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this batch; the finally block still sends the pending
                // restores.
                LogWriter.LogEntry("BackupWorker.ScanDirectory failed: " + ex.Message, LogDetailLevel.Low);
            }
            finally
            {
                // Restores that the server does not accept are added to the returned list so those
                // files are uploaded again.
                UnDeleteFile(filesToRestore, containerForBackup);
            }

            return containerForBackup;
        }

        /// <summary>
        /// Asks the server to undelete the given paths. When the call fails, each path is added to
        /// the upload list as a new FileInfo instead.
        /// </summary>
        private void UnDeleteFile(List<string> filesToRestore, List<System.IO.FileInfo> filesToBackup)
        {
            if (_communicationServer.UnDeleteFile(filesToRestore))
                return;
            var fileToBackup = filesToRestore.Select(f => new System.IO.FileInfo(f)).EmptyIfNull();
            filesToBackup.AddRange(fileToBackup);
        }

        /// <summary>
        /// The path is added under the delete lock; the size check afterwards may flush the whole
        /// list.
        /// </summary>
        private void AddFileToDelete(string file)
        {
            lock (_deleteLocker)
            {
                _toDeleteFilesList.Add(file);
            }
            CheckForDeleteFilled();
        }
        /// <summary>
        /// Null or empty input returns at once, so no lock is taken and no check runs.
        /// </summary>
        private void AddFilesToDelete(List<string> files)
        {
            if(files == null || files.Count == 0)
                return;
            lock (_deleteLocker)
            {
                _toDeleteFilesList.AddRange(files);
            }
            CheckForDeleteFilled();
        }

        /// <summary>
        /// Once the list exceeds 1000 paths it is deduplicated, and it is flushed only if it is
        /// still over the limit. For example, 1001 paths with 5 duplicates shrink to 996 and wait,
        /// while 1001 distinct paths are sent.
        /// </summary>
        private void CheckForDeleteFilled()
        {
            lock (_deleteLocker)
            {
                if (_toDeleteFilesList.Count > ToDeleteMaxCount)
                {
                    _toDeleteFilesList = _toDeleteFilesList.Distinct().ToList();
                } 
            }
            if(_toDeleteFilesList.Count > ToDeleteMaxCount)
                DeleteFiles();
        }
        /// <summary>
        /// Sends the whole list under the lock. On success, each path is removed from the change
        /// list, with its stored error cleared only when a matching entry existed, and the list is
        /// emptied. On failure the list is kept and sent again on the next flush.
        /// </summary>
        private void DeleteFiles()
        {
            lock (_deleteLocker)
            {
                if(_communicationServer.DeleteFile(_toDeleteFilesList))
                {
                    foreach (var path in _toDeleteFilesList)
                    {
                        if (_detectedFiles.ChangesToBackup.RemoveByPath(path))
                        {
                            SQLiteHelper.RemoveBackupError(path, UserConfiguration.PersonalAccountSettings.DeviceId);
                        }
                    }
                    _toDeleteFilesList.Clear();
                }
            }
        }
    }
}
