/*
 * Runs an update on a background thread, but only when the given path resolves inside the
 * configured update folder. The thread first copies in a new NXUpdater.exe if the update contains
 * one. It then stops backups, waits until no backup is running and every pipe client is ready, and
 * writes a lock file. Next it tells clients to close and launches NXUpdater.exe with the update
 * path and the lock file. Backups are allowed again in the finally block, whether or not these
 * steps succeed.
 */
using System.Threading;
using Common.Logger;
using Common.Systems;
using System;
using Common.Util;
using System.IO;
using System.Diagnostics;

namespace NXBackupService
{
    public class SystemUpdater
    {
        /// <summary>
        /// Static fields set by StartUpdate and read by UpdateProcess, so a second StartUpdate call
        /// replaces both while an earlier thread may still be running.
        /// </summary>
        private static string _updaterPath;
        private static Thread _updateThread;

        /// <summary>
        /// Backslashes become the platform separator and both paths are made absolute before the
        /// case-insensitive prefix check; the method returns at once and the work runs on the new
        /// thread.
        /// </summary>
        public static void StartUpdate(string path)
        {
            LogWriter.LogEntry("Start update from :" + path, LogDetailLevel.Always);
            // Only an update unpacked into the program's own update folder is run.
            var updateFolder = Path.GetFullPath(Configuration.CurrentUserConfiguration.FileHandler.UpdateFolder.Replace('\\', Path.DirectorySeparatorChar));
            if (!Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(updateFolder, StringComparison.OrdinalIgnoreCase))
            {
                LogWriter.LogEntry("Update refused, the folder is not in " + updateFolder, LogDetailLevel.Always);
                return;
            }
            _updaterPath = path;
            _updateThread = new Thread(UpdateProcess);
            _updateThread.Start();
        }

        private static void UpdateProcess()
        {
            try
            {
                LogWriter.LogEntry("Start update. Check prev lock", LogDetailLevel.Always);
                var lockFile = Configuration.CurrentUserConfiguration.FileHandler.UpdateLockFile;
                 // Removes a lock left by an earlier run so it doesn't exist before this run
                 // writes a fresh one.
                 Functions.DeleteFileIfExists(lockFile);
                // Set Updater
                var fileName = Path.Combine(_updaterPath, "NXUpdater.exe");
                // The program folder copy is the one launched below, so a bundled updater replaces
                // it; the old copy is deleted first because File.Move fails when the target
                // exists.
                if (File.Exists(fileName))
                {
                    LogWriter.LogEntry("Start update. Update updater", LogDetailLevel.Always);
                    Functions.DeleteFileIfExists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NXUpdater.exe"));
                    File.Move(fileName, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NXUpdater.exe"));
                }

                LogWriter.LogEntry("Start update. Stop backup", LogDetailLevel.Always);
                // Stop backup service and wait 10 sec
                PipeServerManager.BackupServiceManager.StopAllBackup();
                // After a fixed 10 second wait the loop checks again every 10 seconds, with no
                // upper bound, until both conditions clear.
                Thread.Sleep(10000);
                while (PipeServerManager.BackupServiceManager.BackupInProgress || !PipeServerManager.AllClientsIsReadyToUpdate())
                {
                    Thread.Sleep(10000);
                }

                LogWriter.LogEntry("All clients are ready", LogDetailLevel.Always);

                LogWriter.LogEntry("Start update. Set lock", LogDetailLevel.Always);
                // Set Lock File
                File.AppendAllText(lockFile, DateTime.Now.ToString());

                LogWriter.LogEntry("Update Close clients", LogDetailLevel.Always);
                // Close client
                PipeServerManager.SendCloseClient(lockFile);
                // Gives clients a second to act on the close message before the updater starts.
                Thread.Sleep(1000);

                var executingPath = AppDomain.CurrentDomain.BaseDirectory;
                LogWriter.LogEntry("Update Start updater. Old version is " + Configuration.Values.AssemblyVersion, LogDetailLevel.Always);
                // Start UpdateLauncher
                var setup = new ProcessStartInfo
                {
                    Arguments = string.Format(@"UpdateProgram ""{0}"" ""{1}""", _updaterPath, lockFile),
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    ErrorDialog = false,
                    WindowStyle = ProcessWindowStyle.Normal,
                    FileName = Path.Combine(executingPath, "NXUpdater.exe")
                };

                // The process is not awaited, so the finally block runs right after launch.
                var p =  Process.Start(setup);
            }
            catch (Exception e)
            {
                // Failures are only logged; StartUpdate's caller never sees them.
                LogWriter.LogEntry("Exception in update :" + e);
            }
            finally
            {
                PipeServerManager.BackupServiceManager.YouCanBackup();
            }
        }
    }
}
