/*
 * Brings the stored settings up to the running client's version and keeps the client updated in
 * the background. UpdateSettingsIfNeeded is a one-off chain: a database step, moving identity
 * values from the user settings XML into a separate account settings file and the registry, an
 * optional move of shared files into per-user locations, then saving and telling the server.
 * StartUpdateSettingsTimer and StartUpdateTimer each start an endless low-priority background
 * thread, one reloading settings from the server and the other checking for, downloading,
 * unpacking and verifying new versions before handing the folder to CommunicationManager. The
 * static thread fields and the MD5 lock are the only state shared between these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Common.FileOperations;
using Common.Logger;
using Common.Systems;
using Common.Util;
using Common.Util.ActiveDirectory;
using Microsoft.Win32;
using Communication;

namespace DrariZo
{
    using static Common.Systems.Configuration;

    public static class Updater
    {
        #region Private methods

        #region Variables

        /// <summary>
        /// Check service if need update
        /// </summary>
        private static Thread _updateSettingsThread;
        /// <summary>
        /// Holds only the most recently started update thread; each StartUpdateTimer call starts
        /// another one.
        /// </summary>
        private static Thread _updateThread;
        /// <summary>
        /// Serialises hashing so concurrent callers of GetMd5HashOfFile take turns.
        /// </summary>
        private static readonly object Md5Locker = new object();
        #endregion
        /// <summary>
        /// List of files downloaded as update
        /// </summary>
        private static List<string> _updateFileList = new List<string> { "Common.dll", "Communication.dll", "Backup.dll", "NXBackupService.exe", "Release notes.txt" };

        #endregion
        #region Public methods

        public static void UpdateSettingsIfNeeded()
        {
            try
            {
                if (CurrentUserConfiguration.PersonalAccountSettings.IsFirstTimeRun && new Version(2, 0, 3, 258) <= System.SettingsVersion)
                {
                    return;
                }

                if (!IsUpdateNeeded)
                {
                    return;
                }
                // Order matters: the account settings are reloaded only after MigrateTo258V may
                // have written them, and saving and server calls come after all migrations. An
                // exception at any step skips the rest and is only logged.
                Update241V();
                MigrateTo258V();
                CurrentUserConfiguration.PersonalAccountSettings.Load();
                if (Values.IsMultiUsersSupport)
                {
                    MigrateToMultiuser();
                }
                UpdateSettings();
                InterruptLargeBackups();
                System.Save();
                CommunicationManager.Server.Ping();
                CommunicationManager.SaveUserSettings(true);
                SQLiteHelper.SetDbVersion();
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry($"Unhandled exception in App.UpdateIfNeeded(): {ex}", LogDetailLevel.Low);
            }
        }

        private static void Update241V()
        {
            if (new Version(2, 0, 3, 241) > System.SettingsVersion)
            {
                SQLiteHelper.Update241V();
            }
        }

        private static void InterruptLargeBackups()
        {
            try
            {
                var detectedFiles = new DetectedFiles(null);
                // Only sets the full-backup flag in memory; nothing in this method saves it.
                if (detectedFiles.BigBackupsOngoing())
                {
                    LogWriter.LogEntry("There was a big backup ongoing, forcing full backup...", LogDetailLevel.Medium);
                    CurrentUserConfiguration.PersonalSettings.IsFullBackupNeed = true;
                }
            }
            catch (Exception)
            {
                LogWriter.LogEntry("Exception in Updater.UpdateTo20491", LogDetailLevel.Low);
            }
        }

        private static bool IsUpdateNeeded
        {
            get
            {
                // With no stored settings version, nothing is migrated.
                Version serviceVersion = System.SettingsVersion;
                if (serviceVersion == null)
                {
                    return false;
                }
                return Values.AssemblyVersion > serviceVersion;
            }
        }

        public static void UpdateSettings()
        {
            // Records the running assembly version as the client version; System itself is saved
            // later in UpdateSettingsIfNeeded, not here.
            System.ClientVersion = Values.AssemblyVersion.ToString();
            CurrentUserConfiguration.PersonalSettings.Save();
        }

        private static void MigrateToMultiuser()
        {
            LogWriter.LogEntry("MigrateToMultiuser", LogDetailLevel.High);
            try
            {
                // Any exception in these steps ends the rest of the migration and is logged once.
                CommunicationManager.LoadSettings();
                if (!Directory.Exists(Path.Combine(CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath, @"Logs\")))
                {
                    Directory.CreateDirectory(Path.Combine(CurrentUserConfiguration.FileHandler.GarsalixUserLocalPath, @"Logs\"));
                }
                // The shared log is moved into the per-user log file only when that file does not
                // exist yet; otherwise the shared log is simply deleted below.
                if (!File.Exists(CurrentUserConfiguration.FileHandler.GetLogFileName(false)) && File.Exists(FileHandler.GarsalixLocalPath + @"Logs\logs.log"))
                {
                    File.Move(FileHandler.GarsalixLocalPath + @"Logs\logs.log", CurrentUserConfiguration.FileHandler.GetLogFileName(false));
                }

                if (File.Exists(FileHandler.GarsalixLocalPath + @"Logs\logs.log"))
                {
                    File.Delete(FileHandler.GarsalixLocalPath + @"Logs\logs.log");
                }

                var oldUserSettingsFile = FileHandler.GarsalixLocalPath + "usersettings.set";
                if (File.Exists(oldUserSettingsFile))
                {
                    // move usersettings.set to user folder
                    File.Move(oldUserSettingsFile, new FileHandler("").UserSettingsFileName);
                    var settings = CurrentUserConfiguration.PersonalSettings;
                    // Load and Save rewrite the moved file through the settings class.
                    settings.Load();
                    settings.Save();
                    if (File.Exists(oldUserSettingsFile))
                    {
                        File.Delete(oldUserSettingsFile);
                    }
                }

                var folderbackupname = FileHandler.GarsalixLocalPath + @"Backup\";
                if (Directory.Exists(folderbackupname))
                {
                    if (Directory.Exists(CurrentUserConfiguration.FileHandler.BackupFolder))
                    {
                        // Directory.Delete without recursion only succeeds on an empty folder; a
                        // non-empty one throws and ends the migration through the outer catch. The
                        // target must be gone because Directory.Move fails when the destination
                        // exists.
                        Directory.Delete(CurrentUserConfiguration.FileHandler.BackupFolder);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(CurrentUserConfiguration.FileHandler.BackupFolder.TrimEnd('\\', '/')));
                    }

                    Directory.Move(folderbackupname, CurrentUserConfiguration.FileHandler.BackupFolder);
                    // update with backup server folder
                    CommunicationManager.Server.SendSettings(Communication.ServerSettingsType.PlacesSelection, false);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry($"Can't migrate from 2.0 to 2.1. Exception: {ex}", LogDetailLevel.Low);
            }
        }

        private static void SetXmlParameter(XmlDocument xmlDoc, string rootNodeName, string ownerNodeName, string key, string value)
        {
            // When the root node is missing nothing changes; owner and key elements are created on
            // demand, so the call sets the value whether or not they existed.
            var rootNode = xmlDoc.SelectSingleNode(rootNodeName);
            if (rootNode != null)
            {
                var ownerNode = rootNode.SelectSingleNode(ownerNodeName);
                if (ownerNode == null)
                {
                    ownerNode = xmlDoc.CreateElement(ownerNodeName);
                    rootNode.AppendChild(ownerNode);
                }

                if (ownerNode[key] == null)
                {
                    var newNode = xmlDoc.CreateElement(key);
                    ownerNode.AppendChild(newNode);
                }

                ownerNode[key].InnerText = value;
            }
        }

        private static void RemoveXmlParameter(XmlDocument xmlDoc, string rootNodeName, string ownerNodeName, string key)
        {
            var rootNode = xmlDoc.SelectSingleNode(rootNodeName);
            // An empty owner name means the key is looked for directly under the root; a missing
            // key is silently ignored.
            var ownerNode = string.IsNullOrEmpty(ownerNodeName) ? rootNode : rootNode.SelectSingleNode(ownerNodeName);
            if (ownerNode != null && ownerNode[key] != null)
            {
                ownerNode.RemoveChild(ownerNode[key]);
            }
        }

        /// <summary>
        /// Returns the 32-character upper-case hex MD5 of the file, or null when the file is
        /// missing or cannot be read.
        /// </summary>
        private static string GetMd5HashOfFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }

            lock (Md5Locker)
            {
                MD5 md5 = null;
                Stream fileStream = null;

                try
                {
                    md5 = MD5.Create();

                    fileStream = File.OpenRead(fileName);

                    // BitConverter joins bytes with dashes, e.g. "AB-CD-..."; removing them gives
                    // the plain hex string.
                    return BitConverter.ToString(md5.ComputeHash(fileStream)).Replace("-", string.Empty);
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry($"Can't get MD5 hash of file '{fileName}'. Error:\n{ex}", LogDetailLevel.Low);
                }
                finally
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream.Dispose();
                    }

                    if (md5 != null)
                    {
                        md5.Dispose();
                    }
                }
            }

            return null;
        }

        private static void SaveToRegistry(Dictionary<string, string> settings)
        {
            RegistryKey userKey = null;

            try
            {
                // Opens or creates the key under HKEY_CURRENT_USER and writes each pair as a
                // string value.
                userKey = Registry.CurrentUser.CreateSubKey(Values.AccountSettingsRegistryKey);
                if (userKey != null)
                {
                    foreach (var settingKey in settings.Keys.ToList())
                    {
                        userKey.SetValue(settingKey, settings[settingKey]);
                    }

                    // The hash is taken from the file as it is on disk at this point, so the
                    // account settings file must already be saved by the caller.
                    var md5Hash = GetMd5HashOfFile(CurrentUserConfiguration.FileHandler.AccountSettingsFileName);
                    userKey.SetValue("AccountSettingsMd5", md5Hash);
                }
                else
                {
                    LogWriter.LogEntry($"Error while saving of account settings into registry. Subkey '{Values.AccountSettingsRegistryKey}' not found.", LogDetailLevel.Low);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry($"Error while saving of account settings into registry: {ex}", LogDetailLevel.Low);
            }
            finally
            {
                if (userKey != null)
                {
                    userKey.Close();
                    userKey.Dispose();
                }
            }
        }

        private static void MigrateTo258V()
        {
            try
            {
                // Runs only for settings older than 2.0.3.258.
                if (new Version(2, 0, 3, 258) <= System.SettingsVersion)
                {
                    return;
                }

                var userSettingsFile = CurrentUserConfiguration.FileHandler.UserSettingsFileName;
                var accountSettingsFile = CurrentUserConfiguration.FileHandler.AccountSettingsFileName;
                // Each entry starts with a default that is replaced by the General element's value
                // when that key exists, or set to null when it does not.
                var properties = new Dictionary<string, string>
                {
                    { "ClientId", "..." },
                    { "DeviceId", "..." },
                    { "DeviceWord", "..." },
                    { "UserCipher", "..." },
                    { "AccountCipher", "..." },
                };

                XmlDocument userSettingsXmlDoc = null;
                if (File.Exists(userSettingsFile))
                {
                    userSettingsXmlDoc = new XmlDocument();
                    userSettingsXmlDoc.Load(userSettingsFile);
                }

                if (userSettingsXmlDoc == null)
                {
                    LogWriter.LogEntry($"User settings file '{userSettingsFile}' can't be found. Migration of usersettings file was cancelled!", LogDetailLevel.Low);
                    return;
                }

                var userSettingsNode = userSettingsXmlDoc.SelectSingleNode("UserSettings");
                if (userSettingsNode != null)
                {
                    var generalNode = userSettingsNode["General"];
                    foreach (var propKey in properties.Keys.ToList())
                    {
                        string propVal = properties[propKey];
                        if (generalNode[propKey] != null)
                        {
                            Configuration.GetElementParameter(generalNode, ref propVal, propKey, true);
                            properties[propKey] = propVal;
                        }
                        else
                        {
                            properties[propKey] = null;
                        }
                    }

                    // Migration proceeds only when all five values are non-empty; otherwise no
                    // file or registry entry is changed.
                    var nullValPropNames = properties.Where(x => string.IsNullOrEmpty(x.Value)).Select(x => x.Key).ToList();
                    if (!nullValPropNames.Any())
                    {
                        foreach (var settingKey in properties.Keys.ToList())
                        {
                            // The values are taken out of the user settings before the file is
                            // saved and copied.
                            RemoveXmlParameter(userSettingsXmlDoc, "UserSettings", "General", settingKey);
                        }
                        userSettingsXmlDoc.Save(userSettingsFile);
                        // The copy is named by replacing ".set" in the path, e.g.
                        // "usersettings.set" becomes "usersettings.bak".
                        userSettingsXmlDoc.Save(userSettingsFile.Replace(".set", ".bak")); // create BAK file on successful migration
                        
                        var accountSettingsXmlDoc = new XmlDocument {InnerXml = "<?xml version=\"1.0\"?><AccountSettings xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"></AccountSettings>"};
                        foreach (var settingKey in properties.Keys.ToList())
                        {
                            // SetXmlParameter creates the General element on the first key and
                            // adds each value under it.
                            SetXmlParameter(accountSettingsXmlDoc, "AccountSettings", "General", settingKey, properties[settingKey]);
                        }
                        accountSettingsXmlDoc.Save(accountSettingsFile);

                        // Registry values are written last so the stored hash matches the account
                        // settings file just saved.
                        SaveToRegistry(properties);
                    }
                    else
                    {
                        LogWriter.LogEntry($"The following keys: {string.Join(", ", nullValPropNames)} not found in '{"General"}' section of '{userSettingsFile}'. Migration of usersettings file was cancelled!", LogDetailLevel.Low);
                    }
                }
                else
                {
                    LogWriter.LogEntry($"Section '{"UserSettings"}' can't be found in '{userSettingsFile}'. Migration of usersettings file was cancelled!", LogDetailLevel.Low);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry($"Can't migrate from 2.0 to 2.1. Exception:\n{ex}", LogDetailLevel.Low);
            }
        }

        #endregion

        #region Timer update settings

        public static void StartUpdateSettingsTimer()
        {
            _updateSettingsThread = new Thread(CheckSettings)
            { 
                Priority = ThreadPriority.Lowest,
                IsBackground = true,
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            };
            _updateSettingsThread.Start();
        }

        

        private static void CheckSettings()
        {
            while (true)
            {
                try
                {
                    // Each cycle waits 12 seconds before loading, so settings are first reloaded
                    // 12 seconds after the thread starts.
                    Thread.Sleep(12000);
                    LogWriter.LogEntry("Timer - check for new settings", LogDetailLevel.High);
                    CommunicationManager.LoadSettings();
                }
                catch (Exception ex)
                 {
                    LogWriter.LogEntry($"Exception in check for updated settings: {ex}", LogDetailLevel.Low);
                }

                // The interval is in hours, e.g. 24 gives 86,400,000 ms; this wait is outside the
                // try, so an exception here ends the thread.
                Thread.Sleep(3600000*SystemSettings.GarsalixCheckSettingsIntervalInHours);
            }
        }

        public static void StartUpdateTimer()
        {
            _updateThread = new Thread(CheckUpdate)
            {
                Priority = ThreadPriority.Lowest,
                IsBackground = true,
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            };
            _updateThread.Start();
        }

        private static void CheckUpdate()
        {
            while (true)
            {
                try
                {
                    // Each cycle waits 10 seconds, then the 3-hour wait at the end, so checks come
                    // about every 3 hours 10 seconds.
                    Thread.Sleep(10000);
                    LogWriter.LogEntry("Start check for update", LogDetailLevel.High);
                    if (CurrentUserConfiguration.PersonalAccountSettings.IsFirstTimeRun)
                    {
                        // Leaving the loop ends this thread for good; no more update checks happen
                        // until StartUpdateTimer is called again.
                        break;
                    }
                    Version newVersion;
                    if ((CommunicationManager.IsUpdateAvailable(out newVersion)) && (newVersion != null))
                    {
                        // DownloadUpdate empties the update folder first, so this folder is
                        // removed and recreated there.
                        Directory.CreateDirectory(CurrentUserConfiguration.FileHandler.UpdateFolder+newVersion?.ToString());
                        DownloadUpdate(newVersion);

                    }
                    else
                    {

                        try
                        {
                            // With no update available, any files and subfolders left from an
                            // earlier download are removed.
                            DirectoryInfo updateFolder = new DirectoryInfo(CurrentUserConfiguration.FileHandler.UpdateFolder);
                            if (updateFolder.Exists)
                            {
                                foreach (FileInfo fileToDelete in updateFolder.GetFiles())
                                {
                                    fileToDelete.Delete();
                                }
                                foreach (DirectoryInfo directoryToDelete in updateFolder.GetDirectories())
                                {
                                    directoryToDelete.Delete(true);

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter.LogEntry($"Exception in deleting update installer file: {ex}", LogDetailLevel.Low);
                        }

                    }
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry($"Exception in check for update: {ex}", LogDetailLevel.Low);
                }

                // 10,800,000 ms is 3 hours.
                Thread.Sleep(10800000);
            }
        }

        private static void DownloadUpdate(Version newVersion)
        {
            try
            {
                LogWriter.LogEntry("Start to download update", LogDetailLevel.Medium);
                DirectoryInfo updateFolder = new DirectoryInfo(CurrentUserConfiguration.FileHandler.UpdateFolder);
                if (updateFolder.Exists)
                {
                    foreach (FileInfo fileToDelete in updateFolder.GetFiles())
                    {
                        fileToDelete.Delete();
                    }
                    foreach (DirectoryInfo directoryToDelete in updateFolder.GetDirectories())
                    {
                        directoryToDelete.Delete(true);
                        
                    }
                }
                var updFolder = Path.Combine(CurrentUserConfiguration.FileHandler.UpdateFolder,newVersion.ToString());
                Directory.CreateDirectory(updFolder);
                var updateFileName = Path.Combine(CurrentUserConfiguration.FileHandler.UpdateFolder, newVersion?.ToString() + ".zip");
                if (!CommunicationManager.DownloadUpdate(newVersion, updateFileName))
                {
                    // A failed download goes straight to the outer catch, so the service is not
                    // told about an update.
                    throw new FileNotFoundException();
                }

                LogWriter.LogEntry("Update downloaded", LogDetailLevel.Medium);
                LogWriter.LogEntry("Unzip update", LogDetailLevel.Medium);
                // Unzip is retried up to TryingCount times with 2 seconds between attempts; the
                // last failure is rethrown. With TryingCount of zero or less nothing is unpacked
                // and the check below fails on missing files.
                for (var i = 0; i < CurrentUserConfiguration.PersonalSettings.TryingCount; i ++)
                {
                    try
                    {
                        Compressor.UnZipFile(updateFileName, updFolder);
                        break;
                    }
                    catch (Exception ex)
                    {
                       LogWriter.LogEntry("Exception in unzip update file. Trying (" + i + "): " + ex, LogDetailLevel.Low);
                        if (i == CurrentUserConfiguration.PersonalSettings.TryingCount - 1)
                        {
                            throw;
                        }
                        Thread.Sleep(2000);
                    }
                }

                try
                {
                    // Verification must pass before the service is told the update is ready.
                    CheckUpdateComplect(updFolder,newVersion);
                }
                catch(Exception ex)
                {
                    LogWriter.LogEntry("Exception in check update complect. " + ex, LogDetailLevel.Low);
                    throw;
                }

                LogWriter.LogEntry("Send service - update ready", LogDetailLevel.Medium);

                // Only reached after download, unpack and file check all succeed.
                CommunicationManager.UpdateAvailable(updFolder);
            }
            catch (Exception e)
            {
                LogWriter.LogEntry($"Exception in download and run installer file: {e}", LogDetailLevel.Low);
            }
        }

        private static void CheckUpdateComplect(string dirPath, Version newVersion)
        {
            foreach (var fileName in _updateFileList)
            {
                var fPath = Path.Combine(dirPath, fileName);
                if (!File.Exists(fPath))
                {
                    throw new FileNotFoundException(fPath);
                }
                var fVersionInfo = FileVersionInfo.GetVersionInfo(fPath);

                if (fPath.EndsWith(".dll",StringComparison.InvariantCultureIgnoreCase) ||
                    fPath.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (fVersionInfo.FileVersion != newVersion.ToString())
                    {
                        throw new Exception(string.Format("Version of file {0}({1}) not equal to update version {2}", fileName, fVersionInfo.FileVersion, newVersion));
                    }
                }
                
            }
        }
#endregion
    }
}
