/*
 * Coordinates per-user backup workers and shares a fixed backup thread budget among them.
 * StartBackup checks the license, starts Volume Shadow Copy when it can, then creates or reuses
 * one BackupWorker per user configuration path and launches a single low-priority manager thread.
 * Every ten seconds that thread rebalances each worker's thread limit until the worker dictionary
 * empties. When a worker raises Finished, it is dropped from the dictionary unless it was
 * cancelled while backups are still allowed. StopAllBackup and YouCanBackup toggle a flag that
 * blocks new starts. Static helpers force a full backup from the client side and report whether
 * the service is busy.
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
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Backup
{
    public class BackupManager : IDisposable
    {

        /// <summary>
        /// Windows service names. VSS is required for shadow-copy backups; the other two are
        /// started on a best-effort basis.
        /// </summary>
        private const string VolumeShadowCopy = "VSS";
        private const string SqlServerVssWriter = "SQLWriter";
        private const string MicrosoftSoftwareShadowCopyProvider = "swprv";

        /// <summary>
        /// One worker per user configuration path. Writes happen under _workerDictLock; the manager
        /// thread reads a snapshot array taken under the same lock.
        /// </summary>
        private volatile Dictionary<string, BackupWorker> _workerDict = new Dictionary<string, BackupWorker>();

        private readonly object _workerDictLock = new object();

        /// <summary>
        /// The single rebalancing thread. StartManager checks whether it is alive so that at most
        /// one runs at a time.
        /// </summary>
        private Thread _managedThread;

        /// <summary>
        /// True while ManagerProcess is looping. It is reset in that method's finally block, so a
        /// new manager can start after the loop ends.
        /// </summary>
        public bool BackupInProgress;

        /// <summary>
        /// Cleared by StopAllBackup and set again by YouCanBackup. While false, StartBackup refuses
        /// to start, and Finished removes even cancelled workers.
        /// </summary>
        private bool _canBackup = true;

        /// <summary>
        /// Runs once, when the class is first used, so the ForceFullBackup event is subscribed only
        /// a single time.
        /// </summary>
        static BackupManager()
        {
            CommonEvents.ForceFullBackup += ForceFullBackup;
        }
        /// <summary>
        /// Runs only outside the service process. If the service is mid-backup, it asks the service
        /// to cancel and waits ten seconds. It then clears the local SQLite cache, lists the
        /// device's root backup folder on the server and runs a full backup over the paths of that
        /// folder's children. The last full-backup time is recorded only when that listing
        /// succeeds.
        /// </summary>
        public static void ForceFullBackup()
        {
            if (Configuration.IsService)
                return;

            if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.WorkerActive)
            {
                CommunicationManager.CancelBackup();
                // Fixed ten-second delay so the cancelled backup can wind down before the full
                // backup starts.
                Thread.Sleep(10000);
            }

            SQLiteHelper.ClearCashe();

            var rootFolderContent = CommunicationManager.GetFolderContent(new BackupFolder() { DeviceId = Common.Systems.Configuration.CurrentUserConfiguration.PersonalAccountSettings.DeviceId });

            // A null listing means the server folder could not be read, so the full backup and the
            // timestamp update are both skipped.
            if (rootFolderContent == null)
            {
                LogWriter.LogEntry("Could not start BackupServiceManager.ForceFullBackup! Skipping Full backup!", LogDetailLevel.Normal);
                return;
            }
            

            var df = new DetectedFiles(null);
            df.FullBackup(rootFolderContent.Children.Select(s => s.Path).ToList<string>(), null);

            Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastFullBackupTime = DateTime.Now;
            Configuration.CurrentUserConfiguration.PersonalSettings.SaveBackup();
        }

        /// <summary>
        /// Besides returning true when a worker is active, this also switches the tray icon, so
        /// callers get a UI side effect.
        /// </summary>
        public static bool IsServiceBackingUp()
        {
            if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.WorkerActive)
            {
                CommonEvents.FireIconChange(Common.Systems.SystemTrayIcons.Max);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Only sets the worker's Cancel flag; the worker stops by itself later. When no active
        /// worker exists for the path, Finished(null) is called, and with a null sender it only
        /// writes the log entry.
        /// </summary>
        public void Cancel(String userConfigPath)
        {
            LogWriter.LogEntry("BackupServiceManager.CancelBackup", LogDetailLevel.Debug);
            try
            {
                if (_workerDict.ContainsKey(userConfigPath) && _workerDict[userConfigPath].UserConfiguration.ProgressSituation.Status == (ProgressSituation.ServiceStatus.WorkerActive))
                    _workerDict[userConfigPath].Cancel = true;
                else
                    Finished(null);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in BackupServiceManager.CancelBackup: " + e, LogDetailLevel.Normal);
            }
        }

        /// <summary>
        /// Blocks new starts first, then flags each active worker. Workers stay in the dictionary
        /// until they report Finished, which then removes them because _canBackup is false.
        /// </summary>
        public void StopAllBackup()
        {
            try
            {
                _canBackup = false;
                lock (_workerDictLock)
                foreach (var pair in _workerDict)
                {
                    BackupWorker worker = _workerDict[pair.Key];
                    if (worker.UserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.WorkerActive)
                        worker.Cancel = true;
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in BackupServiceManager.StopAllBackup: " + e, LogDetailLevel.Normal);
            }
        }
        /// <summary>
        /// Sets the same Cancel flag as Cancel. Because _canBackup stays true, Finished keeps this
        /// worker in the dictionary, so a later StartBackup for the path reuses it and clears the
        /// flag.
        /// </summary>
        public void Pause(String userConfigPath)
        {
            LogWriter.LogEntry("BackupServiceManager.Pause", LogDetailLevel.Debug);
            try
            {
                if (_workerDict.ContainsKey(userConfigPath))
                {
                    BackupWorker worker = _workerDict[userConfigPath];
                    if (worker.UserConfiguration.ProgressSituation.Status == (ProgressSituation.ServiceStatus.WorkerActive))
                        worker.Cancel = true;
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in BackupServiceManager.Pause: " + e, LogDetailLevel.Normal);
            }
        }

        /// <summary>
        /// Returns false without starting anything if the license is inactive, the license valid
        /// date has passed, or backups are blocked. Otherwise it returns true once the worker has
        /// been started and the manager thread is running.
        /// </summary>
        public bool StartBackup(String userConfigPath)
        {
            try
            {
                if (Configuration.GetUserConfiguration(userConfigPath).PersonalSettings.LicenseInactive)
                {
                    LogWriter.LogEntry("Cannot start a new backup, the license is inactive", LogDetailLevel.Normal);
                    return false;
                }

                // A Compare result above zero means the current time is later than
                // LicenseValidDate, so the license has expired.
                if (DateTime.Compare(DateTime.Now, Configuration.GetUserConfiguration(userConfigPath).PersonalSettings.LicenseValidDate) > 0)
                {
                    LogWriter.LogEntry("Cannot start a new backup, the license is not valid", LogDetailLevel.Normal);
                    return false;
                }

                if (!_canBackup)
                    return false;

                LogWriter.LogEntry("BackupServiceManager.StartBackup for " + userConfigPath, LogDetailLevel.Normal);
                // VSS failing to start is not fatal. The worker is simply told not to use shadow
                // copies.
                bool vssStarted = StartVss();

                if (!vssStarted)
                    LogWriter.LogEntry("Shadow Copy Service not installed. Using common filesystem (this might result in locked files failing).", LogDetailLevel.Verbose);

                BackupWorker backupWorker;
                if (_workerDict.ContainsKey(userConfigPath))
                    backupWorker = _workerDict[userConfigPath];
                else
                {
                    // A new worker's first thread limit counts itself among the users. For
                    // example, with one existing worker it gets MaxThreadCountPerUser(2).
                    backupWorker = new BackupWorker(Configuration.GetUserConfiguration(userConfigPath))
                    {
                        UseShadowCopy = vssStarted,
                        MaxBackupThreadCount = MaxThreadCountPerUser(_workerDict.Keys.Count + 1)
                    };
                    // The Finished subscription is how completed workers leave the dictionary and
                    // how their error lists get logged.
                    backupWorker.Finished += Finished;
                    // ContainsKey is checked again inside the lock because the first check ran
                    // unlocked.
                    lock (_workerDictLock)
                        if (!_workerDict.ContainsKey(userConfigPath))
                            _workerDict.Add(userConfigPath, backupWorker);
                }
                // A worker kept after a pause still has Cancel set, and it must be cleared before
                // StartBackup or the worker would stop at once.
                if (backupWorker.Cancel)
                    backupWorker.Cancel = false;

                backupWorker.StartBackup();
                StartManager();
                return true;
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: exception in BackupServiceManager starting backup: " + e, LogDetailLevel.Normal);
            }
            return false;
        }

        /// <summary>
        /// Does nothing when a manager loop is already running, so repeated StartBackup calls share
        /// one rebalancing thread.
        /// </summary>
        private void StartManager()
        {
            if (BackupInProgress)
                return;
            if (_managedThread != null && _managedThread.IsAlive)
                return;

            _managedThread = new Thread(ManagerProcess);
            _managedThread.Priority = ThreadPriority.Lowest;
            _managedThread.IsBackground = true;
            // Copies the caller's cultures so that messages and formatting on the manager thread
            // match the starting thread.
            _managedThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            _managedThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            _managedThread.Start();
        }

        /// <summary>
        /// Each pass works in two steps. First, any non-cancelled worker whose real thread count
        /// exceeds the per-user share is capped to that share, and the real threads are summed.
        /// Second, the spare budget is handed out one thread per worker per round to workers whose
        /// limit is below ThreadNeedToBackup, until the budget is reached or a full round gives
        /// nothing out. Example: budget 10, two workers each running 5 gives a share of 5, so
        /// nothing is capped and the sum of 10 leaves nothing to hand out.
        /// </summary>
        private void ManagerProcess()
        {
            Thread.Sleep(1000);
            try
            {
                BackupInProgress = true;
                while (true)
                {
                    Thread.Sleep(10000);

                    // The loop, and with it the thread, ends only once every worker has left the
                    // dictionary, either through Finished or Dispose.
                    if (_workerDict.Count == 0)
                        break;

                    int threadcount = 0;
                    int maxThreadCountForEachUser = MaxThreadCountPerUser(_workerDict.Count);
                    KeyValuePair<string, BackupWorker>[] workers;
                    lock (_workerDictLock)
                        workers = _workerDict.ToArray();
                    foreach (var pair in workers.Where(backupWorker => !backupWorker.Value.Cancel))
                    {
                        if (pair.Value.RealThreadCount > maxThreadCountForEachUser)
                            pair.Value.MaxBackupThreadCount = maxThreadCountForEachUser;
                        threadcount += pair.Value.RealThreadCount;
                    }

                    while (threadcount < Configuration.System.BackupThreadCount)
                    {
                        int oldThreadCount = threadcount;

                        foreach (var pair in workers.Where(backupWorker => !backupWorker.Value.Cancel))
                        {
                            if (pair.Value.MaxBackupThreadCount < pair.Value.ThreadNeedToBackup)
                            {
                                pair.Value.MaxBackupThreadCount++;
                                threadcount++;
                            }

                            if (threadcount >= Configuration.System.BackupThreadCount)
                                break;
                        }

                        // If no worker wanted another thread in this round, the outer while would
                        // otherwise spin forever.
                        if (threadcount == oldThreadCount)
                            break;
                    }
                }
            }
            catch (IOException e)
            {
                LogWriter.LogEntry("Error: IOException in BackupWorker.StartBackup exception:" + e, LogDetailLevel.Normal);
            }
            catch (PlatformNotSupportedException e)
            {
                LogWriter.LogEntry("Error: PlatformNotSupportedException in BackupWorker.StartBackup exception:" + e, LogDetailLevel.Normal);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Exception in BackupWorker.StartBackup exception: " + e, LogDetailLevel.Normal);
            }
            finally
            {
                // Cleanup runs however the loop ended. The flag is cleared first so StartManager
                // can start a fresh thread, then shadow-copy drives are released and all
                // configurations are marked idle.
                BackupInProgress = false;
                Thread.Sleep(1000);
                ShadowCopyProviderHelper.ClearDrives();
                Configuration.AllIdle();
            }
        }

        /// <summary>
        /// A worker is removed when it completed normally, or when StopAllBackup has disabled
        /// backups. A paused worker stays registered for reuse. Failed files for that user are then
        /// logged one per line, and the failed-file counter is reset.
        /// </summary>
        private void Finished(WorkerBase sender)
        {
            LogWriter.LogEntry("BackupServiceManager.Finished ", LogDetailLevel.Normal);
            try
            {
                if (sender != null)
                {
                    if ((!sender.Cancel) || !_canBackup)
                        lock (_workerDictLock)
                            _workerDict.Remove(sender.UserConfiguration.UserConfigPath);

                    var errorList = SQLiteHelper.GetErrorList(true, sender.UserConfiguration.PersonalSettings, null);
                    if (errorList == null || errorList.Count == 0)
                        LogWriter.LogEntry("BackupServiceManager.Finished No error files ", LogDetailLevel.Normal);
                    else
                    {
                        LogWriter.LogEntry("BackupServiceManager.Finished " + errorList.Count.ToString() + " error files ", LogDetailLevel.Normal);
                        foreach (ChangedFile cf in errorList)
                            LogWriter.LogEntry(cf.ToString(), LogDetailLevel.Normal);
                    }
                    sender.UserConfiguration.ProgressSituation.FailedFilesCount = 0;
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in BackupServiceManager.Finished: " + e, LogDetailLevel.Normal);
            }
        }
        /// <summary>
        /// Returns false only when VSS itself cannot be started or reached. Results for the
        /// provider and the SQL writer are ignored.
        /// </summary>
        private static bool StartVss()
        {
            if (!StartService(VolumeShadowCopy))
                return false;

            StartService(MicrosoftSoftwareShadowCopyProvider);
            StartService(SqlServerVssWriter);
            return true;
        }

        /// <summary>
        /// Starts the service only if it is not already running, and waits up to five seconds for
        /// the Running state. ServiceController raises InvalidOperationException for a missing or
        /// unstartable service, and TimeoutException when the wait expires; both are logged and
        /// return false.
        /// </summary>
        private static bool StartService(string name)
        {
            try
            {
                ServiceController service = new ServiceController(name);
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                }
                return true;
            }
            catch (System.InvalidOperationException e)
            {
                LogWriter.LogEntry(String.Format("Exception in BackupManager.StartService - InvalidOperationException: {0}", e), LogDetailLevel.Debug);
                return false;
            }
            catch (System.ServiceProcess.TimeoutException e)
            {
                LogWriter.LogEntry(String.Format("Exception in BackupManager.StartService - TimeoutException: {0}", e), LogDetailLevel.Debug);
                return false;
            }
        }
        /// <summary>
        /// Stops the service only if it is running and waits up to five seconds. A service that is
        /// already stopped counts as success.
        /// </summary>
        public bool StopService(string name)
        {
            LogWriter.LogEntry("Backup Manager - StopService", LogDetailLevel.Normal);

            try
            {
                ServiceController service = new ServiceController(name);
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                }
                return true;
            }
            catch (System.InvalidOperationException e)
            {
                LogWriter.LogEntry(String.Format("StopService: Exception in BackupManager.StartService - InvalidOperationException: {0}", e), LogDetailLevel.Normal);
                return false;
            }
            catch (System.ServiceProcess.TimeoutException e)
            {
                LogWriter.LogEntry(String.Format("StopService: Exception in BackupManager.StartService - TimeoutException: {0}", e), LogDetailLevel.Normal);
                return false;
            }
        }

        /// <summary>
        /// Divides the backup thread budget among that many users. With fewer than two users the
        /// whole budget goes to one. Otherwise the share is rounded down when the budget divides
        /// evenly or the users are many (budget × 1.5 &lt; users × 2), and rounded up otherwise.
        /// With a budget of 10: 3 users get 4, 4 users get 3, 8 users get 1.
        /// </summary>
        private static int MaxThreadCountPerUser(int threadCount)
        {
            if (threadCount < 2)
                return Configuration.System.BackupThreadCount;
            if (Configuration.System.BackupThreadCount % threadCount == 0 || (Configuration.System.BackupThreadCount * 1.5) < (threadCount * 2))
                return Configuration.System.BackupThreadCount / threadCount;
            else
                return (Configuration.System.BackupThreadCount / threadCount) + 1;
        }

        /// <summary>
        /// Flags every worker and empties the dictionary, so a running manager loop exits at its
        /// next ten-second check.
        /// </summary>
        public void Dispose()
        {
            try
            {
                lock (_workerDictLock)
                {
                    foreach (var pair in _workerDict)
                        pair.Value.Cancel = true;
                    _workerDict.Clear();
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Exception in Disposing BackupServiceManager: " + e, LogDetailLevel.Normal);
            }
        }

        /// <summary>
        /// Reverses StopAllBackup. Workers flagged there are not restarted; each needs a new
        /// StartBackup call.
        /// </summary>
        public void YouCanBackup()
        {
            _canBackup = true;
        }
    }
}
