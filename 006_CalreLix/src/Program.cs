/*
 * Runs in two modes chosen by the arguments. With "UpdateProgram", a source directory and a lock
 * file, it stops NXService and copies the source tree over the executable's directory, keeping
 * ".backup" copies so that a failed copy can be rolled back. It then updates shortcuts and the Run
 * registry value, removes the backups and the lock file, restarts the service and empties a SQLite
 * cache table. Any other arguments open Form1, which waits for that same lock file to disappear
 * before it launches the main app.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalreLix
{
    static class Program
    {
        /// <summary>
        /// Both WriteToLog overloads swallow write errors, so a missing Logs folder only loses
        /// entries.
        /// </summary>
        public static string updatelog = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                         "\\NXShield\\Logs\\Updater.log";

        public static string SQLiteDbCashe = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                         "\\NXShield\\db\\backupcache.db3";
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Needs exactly three arguments. Any other count shows the waiting window instead.
            if (args.Length == 3 && args[0].Equals("UpdateProgram"))
            {
                StartUpdate(args[1], args[2]);
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1(args));
            }
        }

        /// <summary>
        /// Deletes every row of the cashe table. Any failure, such as a missing database file or
        /// table, is logged and otherwise ignored.
        /// </summary>
        private static void ClearCashe()
        {
            try
            {
                var m_dbConnection = new SQLiteConnection("Data Source = " + SQLiteDbCashe);
                m_dbConnection.Open();
                using (var command = new SQLiteCommand(m_dbConnection))
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = "delete from [cashe];";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                WriteToLog("Exception in SQLite.ClearCashe. " + ex);
            }
        }

        private static void StartUpdate(string targetPath, string lockFile)
        {
            // Appending creates the lock file if it is absent. A waiting Form1 treats the file's
            // existence as "update still running".
            File.AppendAllText(lockFile, " start:" + DateTime.Now.ToString());
            // Gives the world SID full control of the lock file. Only
            // PlatformNotSupportedException is caught here, so other ACL errors propagate out of
            // StartUpdate.
            SetRights(lockFile);
            if (!Directory.Exists(targetPath))
            {
                // Returns with the lock file still present, so a waiting Form1 keeps polling until
                // its timeout.
                return;
            }
            var thisApp = new FileInfo(Application.ExecutablePath);
            var destPath = thisApp.DirectoryName;
            try
            {
                WriteToLog("Start to update (v2) from  " + targetPath);
                WriteToLog("Stop service");
                var sc = new ServiceController("NXService");
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    // Waits up to 20 s. On timeout WaitForStatus throws, and the outer catch skips
                    // the file update entirely.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                }
                WriteToLog("Service stopped");
                WriteToLog("Start to update files");
                try
                {
                    // Shortcut and registry changes run only when the whole tree copied.
                    // Exceptions from either step are logged and cleanup still continues.
                    if (handleDirectory(thisApp, targetPath, destPath))
                    {
                        RenameHelper.RenameEverything(destPath);
                    }
                }
                catch (Exception ex)
                {
                    WriteToLog("Exception " + ex);
                }

                // Only backups directly in destPath are removed. Backups made inside
                // subdirectories stay.
                var backupfiles = Directory.GetFiles(destPath).Where(item => item.EndsWith(".backup"));
                foreach (var file in backupfiles)
                {
                    File.Delete(file);
                }

                if (File.Exists(lockFile))
                {
                    File.Delete(lockFile);
                }

                WriteToLog("Start service");
                var i = 0;
                // Makes up to 20 start attempts, with a 1 s pause after each general exception. A
                // Win32Exception sets i to 21 to end the loop at once, yet "Service started" is
                // still logged.
                while (sc.Status != ServiceControllerStatus.Running && i < 20)
                {
                    try
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    }
                    catch (System.ComponentModel.Win32Exception exc)
                    {
                        WriteToLog("Win32Exception on start service" + exc);
                        i = 21;
                    }
                    catch (Exception ex)
                    {
                        WriteToLog("Exception on start service" + ex);
                        System.Threading.Thread.Sleep(1000);
                        i++;
                    }
                }
                WriteToLog("Service started");
            }
            catch (Exception e)
            {
                WriteToLog("Exception " + e);
            }

            // Runs even when the outer block threw, so the cache is cleared and the lock file
            // released in every case except the early return.
            ClearCashe();
            if (File.Exists(lockFile))
            {
                File.Delete(lockFile);
            }
        }

        /// <summary>
        /// Copies files first and then recurses into subdirectories, creating each one under
        /// destPath. The first failed file returns false all the way up, which skips
        /// RenameEverything.
        /// </summary>
        static bool handleDirectory(FileInfo thisApp, string targetPath, string destPath)
        {
            {
                var files = Directory.GetFiles(targetPath);
                foreach (var f in files)
                {
                    if (!handleFile(thisApp, f, destPath))
                    {
                        return false;
                    }
                }

                var dirs = Directory.GetDirectories(targetPath);
                foreach (var d in dirs)
                {
                    // The substring keeps the leading backslash, e.g. "C:\src\plugins" gives
                    // "\plugins", which is appended to destPath.
                    var destExe = destPath + d.Substring(d.LastIndexOf('\\'));
                    if (!Directory.Exists(destExe))
                    {
                        Directory.CreateDirectory(destExe);
                    }
                    if (!handleDirectory(thisApp, d, destExe))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        static bool handleFile(FileInfo thisApp, string file, string destPath)
        {
            // Matches against the full path, so it skips the running updater's own file and any
            // path that merely contains "updatelog.log" or the executable's name.
            if (file.Contains(thisApp.Name) || file.Contains("updatelog.log"))
            {
                return true;
            }
            if (CopyOneFile(new FileInfo(file), destPath))
            {
                return true;
            }
            WriteToLog("Error in update. Return old files");
            // Rollback only restores backups in the current destPath, e.g. "a.dll.backup"
            // overwrites "a.dll". Replace removes every ".backup" occurrence in the path.
            var backupFiles = Directory.GetFiles(destPath).Where(item => item.EndsWith(".backup"));
            foreach (var b in backupFiles)
            {
                File.Copy(b, b.Replace(".backup", ""), true);
            }

            return false;
        }

        static void SetRights(string lockFile)
        {
            try
            {
                FileInfo fInfo = new FileInfo(lockFile);
                FileSecurity fSecurity = fInfo.GetAccessControl();
                fSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                fInfo.SetAccessControl(fSecurity);
            }
            catch (PlatformNotSupportedException ex)
            {
                WriteToLog("Can not set rights of the lock file. " + ex.Message);
            }
        }
        static bool CopyOneFile(FileInfo file, string destPath)
        {
            const int attempts = 10;
            // For "app.dll" the backup is "app.dll.backup" beside the existing file.
            var destFile = destPath + "\\" + file.Name + ".backup";
            // Ten attempts with a 1 s pause each, so roughly 10 s before giving up.
            for (var i = 0; i < attempts; i++)
            {
                try
                {
                    if (File.Exists(destPath + "\\" + file.Name))
                    {
                        // Without overwrite this throws if a backup already exists. The catch then
                        // deletes that backup, so the next attempt recreates it from the current
                        // destination file.
                        File.Copy(destPath + "\\" + file.Name, destFile);
                    }

                    File.Copy(file.FullName, destPath + "\\" + file.Name, true);
                    WriteToLog("Copy file (v2) " + file + " to " + destPath + " ok");
                    return true;
                }
                catch (Exception ex)
                {
                    WriteToLog("Error in copy file. " + ex);
                    File.Delete(destFile);
                    System.Threading.Thread.Sleep(1000);
                }
            }
            return false;
        }

        public static void WriteToLog(string text)
        {
            try
            {
                File.AppendAllText(updatelog, $"{DateTime.Now} | {text}{Environment.NewLine}");
            }
            catch (Exception)
            {
                // ignored
            }
        }
        public static void WriteToLog(Exception exception)
        {
            try
            {
                // Logs only the message, not the stack trace or inner exceptions.
                File.AppendAllText(updatelog, $"{DateTime.Now} | {exception.Message}{Environment.NewLine}");
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Creates a COM object from the given CLSID and uses it through dynamic for SpecialFolders and
    /// CreateShortcut. Deletes the old-named desktop and Start-menu shortcuts and creates new ones
    /// aimed at GarsalixBackupLaptop.exe in destPath. It also deletes GarsalixShield.exe from the
    /// running program's base directory and points the Run value at the new executable.
    /// </summary>
    public static class RenameHelper
    {
        public static void RenameEverything(string destPath)
        {
            var newexe = destPath + "\\GarsalixBackupLaptop.exe";
            var shell = (dynamic)Activator.CreateInstance(Type.GetTypeFromCLSID(Guid.Parse("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            var shortcut = (string)shell.SpecialFolders["AllUsersDesktop"] + "\\Garsalix Shield Backup.lnk";
            System.IO.File.Delete(shortcut);
            shortcut = (string)shell.SpecialFolders["AllUsersDesktop"] + "\\Garsalix Backup Laptop.lnk";
            var shell1 = shell.CreateShortcut(shortcut);
            shell1.TargetPath = newexe;
            shell1.Save();
            shortcut = (string)shell.SpecialFolders["AllUsersStartMenu"] + "\\Programs\\Garsalix\\Garsalix Shield Backup.lnk";
            System.IO.File.Delete(shortcut);
            shortcut = (string)shell.SpecialFolders["AllUsersStartMenu"] + "\\Programs\\Garsalix\\Garsalix Backup Laptop.lnk";
            var shellAllUsersStartU = shell.CreateShortcut(shortcut);
            shellAllUsersStartU.TargetPath = newexe;
            shellAllUsersStartU.Save();
            System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\GarsalixShield.exe");
            // Opens the 32-bit-view Run key for writing. If the key is missing, OpenSubKey returns
            // null and the value is not set.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", true))
            {
                key?.SetValue(@"Garsalix Shield Backup", newexe);
            }
        }
    }
}
