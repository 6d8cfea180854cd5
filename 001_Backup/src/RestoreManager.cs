/*
 * Runs at most one restore at a time on a low-priority background thread. StartRestore checks the
 * license and refuses while a restore is running. If a backup is active, it pauses it first, then
 * passes the optional selections to ManagerProcess. ManagerProcess runs a RestoreWorker
 * synchronously and then, in its finally block, reports failed files and sets the progress state
 * to paused, cancelled or finished. It resumes a backup it paused unless the restore itself was
 * paused. Cancel and Pause only set flags on the current worker, which ManagerProcess reads once
 * Restore returns.
 */
using Common;
using Common.Backup;
using Common.FileOperations;
using Common.Logger;
using Common.Systems;
using Common.Util;
using Communication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Backup
{
    public static class RestoreManager
    {

        private static Thread _managedThread;
        /// <summary>
        /// Set by the restore thread while ManagerProcess runs, and checked by StartRestore to
        /// reject overlapping starts.
        /// </summary>
        private static bool _restoreInProgress;
        /// <summary>
        /// Remembers whether StartRestore paused a running backup, so that only that backup is
        /// resumed afterwards.
        /// </summary>
        private static bool _backupOnPause;
        /// <summary>
        /// Non-null only while a restore thread is active. It is cleared at the end of
        /// ManagerProcess, so Cancel and Pause do nothing between restores.
        /// </summary>
        private static RestoreWorker _restoreWorker;

        /// <summary>
        /// Created fresh for each restore and handed to the worker, which fills it. It is read in
        /// the finally block to show failures.
        /// </summary>
        public static List<FilesStat> FailedFiles;

        static RestoreManager()
        {
        }

        public static void Cancel()
        {
            LogWriter.LogEntry("RestoreManager.CancelBackup", LogDetailLevel.Debug);
            try
            {
                if (_restoreWorker != null)
                    _restoreWorker.Cancel = true;
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in BackupManager.CancelBackup: " + e, LogDetailLevel.Normal);
            }
        }
        public static void Pause()
        {
            LogWriter.LogEntry("PauseManager.Pause", LogDetailLevel.Debug);
            try
            {
                if (_restoreWorker != null)
                    _restoreWorker.Pause = true;
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in RestoreManager.Pause: " + e, LogDetailLevel.Normal);
            }
        }

        /// <summary>
        /// License state is checked before the in-progress guard, so an unlicensed call returns
        /// without a log entry about a running restore.
        /// </summary>
        public static void StartRestore(RestoreSelections rs = null)
        {
            if (SystemStatusHelper.LicenseInactive)
            {
                LogWriter.LogEntry("Cannot start a new restore, the license inactive", LogDetailLevel.Normal);
                return;
            }
            if (!(SystemStatusHelper.LicenseTimeState))
            {
                LogWriter.LogEntry("Cannot start a new restore, the license is not valid", LogDetailLevel.Normal);
                return;
            }
            LogWriter.LogEntry("PauseManager.StartRestore", LogDetailLevel.Debug);
            try
            {
                if (_restoreInProgress)
                    return;
                if (_managedThread != null && _managedThread.IsAlive)
                    return;

                _backupOnPause = false;
                // Pauses an active backup through the communication layer before restoring, so the
                // backup and the restore do not run together.
                if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.WorkerActive)
                {
                    _backupOnPause = true;
                    CommunicationManager.OnPause();
                }

                _managedThread = new Thread(ManagerProcess);
                _managedThread.Priority = ThreadPriority.Lowest;
                _managedThread.IsBackground = true;
                _managedThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
                _managedThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                // The selections, which may be null, are passed as the thread parameter and cast
                // back in ManagerProcess.
                _managedThread.Start(rs);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in RestoreManager.StartRestore: " + e, LogDetailLevel.Normal);
            }
        }

        /// <summary>
        /// Runs the restore on this thread and returns when it ends. The finally block then
        /// finalises the state.
        /// </summary>
        private static void ManagerProcess(object param = null)
        {
            RestoreSelections rs = (RestoreSelections)param;
            try
            {
                FailedFiles = new List<FilesStat>();
                _restoreInProgress = true;
                _restoreWorker = new RestoreWorker(CommunicationManager.Server, Configuration.CurrentUserConfiguration) { FailedFiles = FailedFiles };
                _restoreWorker.Restore(rs);
            }
            catch (IOException e)
            {
                LogWriter.LogEntry("Error: IOException in RestoreWorker.StartRestore exception:" + e, LogDetailLevel.Normal);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Exception in RestoreWorker.StartRestore exception: " + e, LogDetailLevel.Normal);
            }
            finally
            {
                _restoreInProgress = false;

                // One-second pause before failures and the final status are reported.
                Thread.Sleep(1000);

                if (FailedFiles.Count > 0)
                    CommonEvents.FireShowFailedRestoreFiles(FailedFiles);

                LogWriter.LogEntry("RestoreManager.Restore finished: ", LogDetailLevel.Normal);
                // A paused restore leaves progress at Pause and does not resume the backup. A
                // cancelled or finished restore shows that status for five seconds before going
                // back to Idle.
                if (_restoreWorker.Pause)
                    Configuration.CurrentUserConfiguration.ProgressSituation.Pause();
                else
                {
                    if (_restoreWorker.Cancel)
                        Configuration.CurrentUserConfiguration.ProgressSituation.RestoreCanceled();
                    else
                        Configuration.CurrentUserConfiguration.ProgressSituation.RestoreFinished();

                    Thread.Sleep(5000);
                    Configuration.CurrentUserConfiguration.ProgressSituation.Idle();
                }

                if (!_restoreWorker.Pause && _backupOnPause)
                    CommunicationManager.ResumeBackup();

                try
                {
                    // After a cancel, the restore list file is deleted. A failure here is only
                    // logged, so the progress update below still fires.
                    if (_restoreWorker.Cancel)
                        Functions.DeleteFileIfExists(Configuration.CurrentUserConfiguration.FileHandler.RestoreListFileName);
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry(String.Format("Exception in RestoreManager.ManagerProcess: {0}", e), LogDetailLevel.Debug);
                }

                CommonEvents.FireProgressUpdate(Configuration.CurrentUserConfiguration.ProgressSituation);
                _restoreWorker = null;
            }
        }
    }
}
