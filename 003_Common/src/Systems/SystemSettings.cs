/*
 * Keeps the client's persistent settings in an XML document that is mirrored to a settings file
 * and a backup copy. Load reads the file through ReadDocForSaveSettings, which falls back to the
 * backup or to an empty document, and then copies the Connecting, Log and Common sections into
 * public fields. Each Save method works the other way: it refreshes the cached document, writes
 * field values into named child elements with SaveParameter, and calls SaveSettingsFile to write
 * the main file and then the backup. SaveParameter only edits the in-memory document, so a read
 * must come before it and SaveSettingsFile after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Resources;
using System.Globalization;
using System.Reflection;
using System.Threading;

using Common.FileOperations;
using Common.Logger;


namespace Common.Systems
{
    public class SystemSettings
    {
        
        /// <summary>
        /// Shared by every instance because it is static: after LockLoading, Load returns false
        /// without reading until ReleaseLoadLock is called.
        /// </summary>
        static private bool _locked = false;



        private static object _locker = new object();
        private const string Garsalix20ProductionServer = "shield.example";
        public static int GarsalixCheckSettingsIntervalInHours = 23;

        private ProxySettings proxy; 
        
        public void LockLoading()
        {
            _locked = true;
        }

        public void ReleaseLoadLock()
        {
            _locked = false;
        }

        /// <summary>
        /// Sets a child of the SystemSettings element. When the child is missing the indexer
        /// returns null and the InnerText assignment throws; the catch then creates the element, so
        /// the first save of a key always leaves a Trivial log entry.
        /// </summary>
        public void SaveParameter(string param, string arg)
        {
            XmlNode settingsRoot = _systemSettingsDoc.SelectSingleNode("SystemSettings");
            try
            {
                settingsRoot[param].InnerText = arg;
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception in SystemSettings.SaveParameter: {0}", ex.ToString()), LogDetailLevel.Trivial);

                XmlNode newNode = _systemSettingsDoc.CreateElement(param);
                newNode.InnerText = arg;
                settingsRoot.AppendChild(newNode);
            }
        }
        
        /// <summary>
        /// Writes arg into root/ownerNodeName/param, creating the owner element and the parameter
        /// element when either is missing; with an empty owner it falls back to the two-argument
        /// form. If the root element is not found nothing changes, and any exception is only
        /// logged.
        /// </summary>
        public void SaveParameter(string ownerNodeName, string param, string arg)
        {
            try
            {
                
                if (string.IsNullOrEmpty(ownerNodeName))
                {
                    SaveParameter(param, arg);
                    return;
                }
                XmlNode root = _systemSettingsDoc.SelectSingleNode(Configuration.systemSettingsRootElement);
                if (root != null)
                {
                    XmlNode elem = root.SelectSingleNode(ownerNodeName);
                    if (elem == null)
                    {
                        elem = _systemSettingsDoc.CreateElement(ownerNodeName);
                        root.AppendChild(elem);
                    }
                    if (elem[param] == null)
                    {
                        var newParam = _systemSettingsDoc.CreateElement(param);
                        elem.AppendChild(newParam);
                    }
                    elem[param].InnerText = arg;
                }

            }
            catch (Exception ex)
            {

                LogWriter.LogEntry("Error: Could not save parametr. Exception: " + ex, LogDetailLevel.Important);
            }
        }

        /// <summary>
        /// Unlike SaveParameter, this reloads the document first and writes the file afterwards. An
        /// empty owner removes param directly under the root, and a missing owner or parameter
        /// still leads to a file write.
        /// </summary>
        public void RemoveParameter(string ownerNodeName, string param)
        {
            if (!ReadDocForSaveSettings())
                return;
            XmlNode root = _systemSettingsDoc.SelectSingleNode(Configuration.systemSettingsRootElement);
            XmlNode settingsRoot = String.IsNullOrEmpty(ownerNodeName) ? root : root.SelectSingleNode(ownerNodeName);
            if (settingsRoot != null && settingsRoot[param] != null)
            {
                settingsRoot.RemoveChild(settingsRoot[param]);
            }

            SaveSettingsFile();
        }

        public bool Load()
        {
            if (_locked)
                return false;
            return LoadFromXML();
        }

        public bool Save()
        {
            return SaveToXml();
        }

        public bool SaveConnect()
        {
            return SaveConnectToXML();
        }

        public bool SaveCommonInfo()
        {
            return SaveCommonInfoToXML();
        }

        public bool SaveLogInfo()
        {
            return SaveLogInfoToXML();
        }

        private readonly object _readLock = new object();
        private XmlDocument _systemSettingsDoc;
        /// <summary>
        /// Write time of the settings file as last seen here; when it matches the file's current
        /// write time, the cached document is reused instead of being parsed again.
        /// </summary>
        private DateTime? _settingsFileLastChangeTime;

        /// <summary>
        /// Refreshes _systemSettingsDoc from the settings file, or from the backup when fromBackup
        /// is set, and returns whether a file was read. A missing or unparsable main file makes it
        /// try the backup, and when the backup reads, SaveSettingsFile copies it over the main
        /// file. When neither can be read, the document becomes an empty root and the result is
        /// false. Load then fails, but the Save methods ignore the result and create the file on
        /// their first write.
        /// </summary>
        private bool ReadDocForSaveSettings(int retries = 0, bool fromBackup = false)
        {
            try
            {
                string fileName = fromBackup ? FileHandler.SystemSettingsBackupFileName : FileHandler.SystemSettingsFileName;
                //Check if settings file was modified
                var lastTimeModified = new FileInfo(fileName).LastWriteTime;
                // Reading an existing file does not set the timestamp; SaveSettingsFile records it
                // after each write, and the block below records it when no file could be read.
                if (_settingsFileLastChangeTime != null && _settingsFileLastChangeTime == lastTimeModified)
                    return true;

                lock (_readLock)
                {
                    var loPath = String.IsNullOrEmpty(fileName) ? FileHandler.SystemSettingsFileName : fileName;
                    if (File.Exists(loPath))
                    {

                        XmlDocument doc = new XmlDocument();
                        doc.Load(loPath);
                        _systemSettingsDoc = doc;
                        return true;
                    }

                    LogWriter.LogEntry(string.Format("settings file {0} not exists/ FirstTimeRun?", loPath), LogDetailLevel.General);

                    if (!fromBackup && ReadDocForSaveSettings(0, true))
                    {
                        SaveSettingsFile();
                        return true;
                    }
                    _systemSettingsDoc = CreateXmlDoc();

                }
                if (_settingsFileLastChangeTime == null)
                {
                    _settingsFileLastChangeTime = lastTimeModified;
                }
            }
            catch (XmlException)
            {
                //settings file is corrupt use backup file
                if (!fromBackup && ReadDocForSaveSettings(0, true))
                {
                    SaveSettingsFile();
                    return true;
                }
                _systemSettingsDoc = CreateXmlDoc();
                return false;
            }
            catch (IOException ex)
            {
                // An IOException is retried after 500 ms: attempts run with retries 0 through 5,
                // six in all, and only then does a read of the main file switch to the backup.
                LogWriter.LogEntry("Error: Could not load system settings (try " + retries + "). InvalidOperationException: " + ex, LogDetailLevel.Important);
                LogWriter.LogEntry("Trying to load settings from backup file.", LogDetailLevel.Important);
                
                if (retries < 5)
                {
                    Thread.Sleep(500);
                    retries++;
                    return ReadDocForSaveSettings(retries, fromBackup);
                }
                
                if (!fromBackup)
                {
                    return ReadDocForSaveSettings(0, true);
                }   

            }
            catch (Exception ex)
            {
                // Any other exception sends a main-file read straight to the backup without
                // retrying, while a backup read gets the same six attempts and then an empty
                // document.
                if (fromBackup)
                {
                    if (retries < 5)
                    {
                        Thread.Sleep(500);
                        retries++;
                        return ReadDocForSaveSettings(retries, true);
                    }
                    else
                    {
                        LogWriter.LogEntry("Error in read settings file" + ex, LogDetailLevel.Important);
                        _systemSettingsDoc = CreateXmlDoc();
                    }
                }
                else
                {
                    return ReadDocForSaveSettings(0, true);
                }
               
            }
            return false;
        }

        /// <summary>
        /// Empty settings document with a SystemSettings root carrying the xsd and xsi namespace
        /// declarations; used whenever neither file can be read.
        /// </summary>
        private XmlDocument CreateXmlDoc()
        {
            return new XmlDocument()
            {
                InnerXml = "<?xml version=\"1.0\"?><SystemSettings xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"></SystemSettings>"
            };
        }

        private static readonly object SaveSettingLock = new object();

        /// <summary>
        /// Writes the document to the main file and then to the backup, each under the static
        /// SaveSettingLock and each in its own try, so a failure on one file is logged and the
        /// other is still written. SaveEditedTimeToXML runs before each write, so the backup can
        /// carry a slightly later Edited stamp than the main file.
        /// </summary>
        public void SaveSettingsFile()
        {
            try
            {
                lock (SaveSettingLock)
                {
                    XmlNode root = _systemSettingsDoc.SelectSingleNode(Configuration.systemSettingsRootElement);
                    SaveEditedTimeToXML(root);
                    _systemSettingsDoc.Save(FileHandler.SystemSettingsFileName);
                    // Recording the new write time lets the next ReadDocForSaveSettings keep this
                    // in-memory document instead of parsing the file again.
                    _settingsFileLastChangeTime = new FileInfo(FileHandler.SystemSettingsFileName).LastWriteTime;
                }

            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error in save settings:" + ex, LogDetailLevel.Important);
            }
            //Save Backup file
            try
            {
                lock (SaveSettingLock)
                {
                    XmlNode root = _systemSettingsDoc.SelectSingleNode(Configuration.systemSettingsRootElement);
                    SaveEditedTimeToXML(root);
                    _systemSettingsDoc.Save(FileHandler.SystemSettingsBackupFileName);
                }

            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error in save settings to backup file:" + ex, LogDetailLevel.Important);
            }
        }

        /// <summary>
        /// Each step rereads the document and calls SaveSettingsFile, so one Save writes the main
        /// file and the backup four times. The true flags add the Connecting values and the log
        /// level that partial saves leave out, and the result is true whatever happens.
        /// </summary>
        private bool SaveToXml()
        {
            SaveConnectToXML(true);
            SaveLogInfoToXML(true);
            SaveLicenseToXML();
            SaveCommonInfoToXML();
            
            return true;
        }

        /// <summary>
        /// Sections are read in the order Connecting, Log, License, Common; the Common step can
        /// itself save the file when no ClientVersion is stored, and that save also runs under
        /// _locker.
        /// </summary>
        private bool LoadFromXML()
        {
            lock (_locker)
            {
                try
                {
                    if (!ReadDocForSaveSettings())
                        return false;
                    XmlNode root = _systemSettingsDoc.SelectSingleNode(Configuration.systemSettingsRootElement);


                    LoadConnectFromXML(root);
                    LoadLogInfoFromXML(root);
                    LoadLicenseFromXML(root);
                    LoadCommonInfoFromXML(root);

                    return true;
                }
                catch (InvalidOperationException ex)
                {
                    LogWriter.LogEntry("Error: Could not load system settings . InvalidOperationException: " + ex, LogDetailLevel.Important);
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry("Error: Could not load system settings. Exception: " + ex, LogDetailLevel.Important);
                }
                return false;
            }
        }

        private bool SaveCommonInfoToXML()
        {
            ReadDocForSaveSettings();

            SaveParameter("Common", "SilentInstall", SilentInstall.ToString());
            SaveParameter("Common", "ClientVersion", ClientVersion);

            SaveSettingsFile();
            return true;
        }

        /// <summary>
        /// An empty ClientVersion after reading is replaced with the assembly version from
        /// Configuration.Values and written back at once, so later loads find a value.
        /// </summary>
        private bool LoadCommonInfoFromXML(XmlNode root)
        {
            XmlElement settingsRoot = root["Common"];

            Configuration.GetElementParameter(settingsRoot, ref SilentInstall, "SilentInstall");
            Configuration.GetElementParameter(settingsRoot, ref ClientVersion, "ClientVersion", true);
            if (String.IsNullOrEmpty(ClientVersion))
            {
                ClientVersion = Configuration.Values.AssemblyVersion.ToString();
                SaveCommonInfoToXML();
            }

            return true;
        }

        /// <summary>
        /// Created is written only when it is missing or empty, while Edited is overwritten every
        /// time; both use the yyyyMMdd HH:mm:ss pattern in local time.
        /// </summary>
        private bool SaveEditedTimeToXML(XmlNode root)
        {
            XmlNode settingsRoot = root["Common"];
            string valueTest = "";
            Configuration.GetElementParameter(settingsRoot, ref valueTest, "Created", true);
            if (string.IsNullOrEmpty(valueTest))
            {
                SaveParameter("Common", "Created", DateTime.Now.ToString("yyyyMMdd HH:mm:ss"));
            }
            SaveParameter("Common", "Edited", DateTime.Now.ToString("yyyyMMdd HH:mm:ss"));
            return true;
        }

        public string ADServerName = "nodomain";
        public string ADCheckKey;
        public string ClientId;
        public bool SilentInstall;
        public string ClientVersion = string.Empty;

        public ProxySettings Proxy
        {
            get { return proxy ?? (proxy = new ProxySettings()); }
            set { proxy = value; }
        }

        public int _LogDetailLevel = 3;

        public bool BandwithAutomatical;
        public int BandwithMaxUpload = 104857600;
        public int BandwithUpload = 104857600;
        public const ClientType ClientType = Systems.ClientType.ClientEndpoint;
        public int GeneralTransferProtocol = 2;

        /// <summary>
        /// Parses ClientVersion with the Version constructor, so a stored value that is not a
        /// dotted version throws; an empty value gives 2.0.0.0.
        /// </summary>
        public Version SettingsVersion
        {
            get
            {
                var v = ClientVersion;
                if (!string.IsNullOrEmpty(v))
                {
                    return new Version(v);
                }

                return new Version(2,0,0,0);
            }

        }
        

        /// <summary>
        /// Reading this creates the update folder when it is absent; it is true when the folder
        /// holds any file or subdirectory, whatever their names.
        /// </summary>
        public bool UpdateAvailable
        {
            get
            {
                DirectoryInfo directory = new DirectoryInfo(Configuration.CurrentUserConfiguration.FileHandler.UpdateFolder);
                if(!directory.Exists)
                {
                    directory.Create();
                }
                return directory.GetFiles().Length >0 || directory.GetDirectories().Length>0;
            }
        }

        /// <summary>
        /// Returns the highest version among the update folder's file names, or the assembly
        /// version when the folder is empty or anything throws. Names that do not parse get a null
        /// key and sort first, so with 10.0.0.0.zip, 9.0.0.0.zip and notes.txt the result is
        /// 10.0.0.0. If no name parses, the last entry fails in the Version constructor and the
        /// catch returns the assembly version.
        /// </summary>
        public Version UpdateVersion
        {
            get
            {
                try
                {
                    DirectoryInfo directory = new DirectoryInfo(Configuration.CurrentUserConfiguration.FileHandler.UpdateFolder);
                    if (!directory.Exists)
                    {
                        directory.Create();
                    }
                    // Files are ordered by the version in their names, so with names like
                    // 9.0.0.0.zip and 10.0.0.0.zip the name beginning with 10 sorts last.
                    var fileInfo = directory.GetFiles().OrderBy(f => ParseUpdateFileVersion(f)).ThenBy(f => f.Name).LastOrDefault();
                    if (fileInfo == null)
                        return Configuration.Values.AssemblyVersion;
                    else
                    {
                        return new Version(fileInfo.Name.Substring(0, fileInfo.Name.Length - 4));
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(String.Format("Exception in SystemSettings.UpdateVersion: {0}", ex.ToString()), LogDetailLevel.Trivial);
                    return Configuration.Values.AssemblyVersion;
                }
                
            }
        }

        /// <summary>
        /// Drops the last four characters of the name and tries to read the rest as a Version;
        /// names of four characters or fewer, or whose rest does not parse, give null.
        /// </summary>
        private static Version ParseUpdateFileVersion(FileInfo f)
        {
            Version v;
            return f.Name.Length > 4 && Version.TryParse(f.Name.Substring(0, f.Name.Length - 4), out v) ? v : null;
        }

        public long MaxBlockPacketSize = 4000000;

        public int BackupThreadCount = 2;

        public string ContactServer = Garsalix20ProductionServer;

        /// <summary>
        /// Comma-separated addresses pinged to tell a missing internet connection from a server
        /// that is down.
        /// </summary>
        public string InternetPingAddresses = "8.8.8.8,8.8.4.4";


        #region AppSettings in XML File

        /// <summary>
        /// Partial saves write only the thread count and bandwidth values; fullSave adds the
        /// server, transfer protocol, block size and ping addresses. ADServerName and ADCheckKey,
        /// which LoadConnectFromXML reads, are not written here, and ADCheckKey comes from the
        /// element named ADServerKey.
        /// </summary>
        private bool SaveConnectToXML(bool fullSave = false)
        {
            ReadDocForSaveSettings();

            if (fullSave)
            {
                SaveParameter("Connecting", "ContactServer", ContactServer);
                SaveParameter("Connecting", "GeneralTransferProtocol", GeneralTransferProtocol.ToString());
                SaveParameter("Connecting", "MaxBlockPacketSize", MaxBlockPacketSize.ToString());
                SaveParameter("Connecting", "InternetPingAddresses", InternetPingAddresses);
                
            }
            SaveParameter("Connecting", "BackupThreadCount", BackupThreadCount.ToString());
            SaveParameter("Connecting", "BandwithAutomatical", BandwithAutomatical.ToString());
            SaveParameter("Connecting", "BandwithMaxUpload", BandwithMaxUpload.ToString());
            SaveParameter("Connecting", "BandwithUpload", BandwithUpload.ToString());

            SaveSettingsFile();
            return true;
        }


        private bool LoadConnectFromXML(XmlNode root)
        {
            XmlElement settingsRoot = root["Connecting"];
            Configuration.GetElementParameter(settingsRoot, ref ContactServer, "ContactServer", true);
            Configuration.GetElementParameter(settingsRoot, ref InternetPingAddresses, "InternetPingAddresses", true);
            Configuration.GetElementParameter(settingsRoot, ref ADServerName, "ADServerName", true);
            Configuration.GetElementParameter(settingsRoot, ref ADCheckKey, "ADServerKey", true);
            
            Configuration.GetElementParameter(settingsRoot, ref GeneralTransferProtocol, "GeneralTransferProtocol");
            Configuration.GetElementParameter(settingsRoot, ref BandwithAutomatical, "BandwithAutomatical");
            Configuration.GetElementParameter(settingsRoot, ref BandwithMaxUpload, "BandwithMaxUpload");
            Configuration.GetElementParameter(settingsRoot, ref BandwithUpload, "BandwithUpload");
            Configuration.GetElementParameter(settingsRoot, ref MaxBlockPacketSize, "MaxBlockPacketSize");
            // Copies the loaded block size into the shared runtime values in Configuration.Values.
            Configuration.Values.BlockPacketSize = MaxBlockPacketSize;

            // The Proxy getter creates a default ProxySettings when none is set, so the loaded
            // proxy is compared against that; only a difference replaces it and raises
            // FireSetProxy.
            ProxySettings loadedProxy = ProxySettings.Load(settingsRoot);
            if (Proxy != null && !Proxy.Equals(loadedProxy))
            {
                Proxy = loadedProxy;
                CommonEvents.FireSetProxy();
            }

            if (Proxy == null && loadedProxy != null)
            {
                Proxy = loadedProxy;
                CommonEvents.FireSetProxy();
            }
            
            return true;
        }

        /// <summary>
        /// Writes no license values; rereading and saving only refreshes the Edited stamp, and
        /// LoadLicenseFromXML reads nothing back.
        /// </summary>
        private bool SaveLicenseToXML()
        {
            ReadDocForSaveSettings();
            SaveSettingsFile();
            return true;
        }
        private bool LoadLicenseFromXML(XmlNode root)
        {
            return true;
        }


        private bool SaveLogInfoToXML(bool fullSave = false)
        {
            ReadDocForSaveSettings();
            if (fullSave)
            {
                // The invariant culture keeps the number's text independent of the machine's
                // regional settings.
                SaveParameter("Log", "LogDetailLevel", _LogDetailLevel.ToString(CultureInfo.InvariantCulture));
            }
            SaveSettingsFile();
            return true;
        }

        private bool LoadLogInfoFromXML(XmlNode root)
        {
            Configuration.GetElementParameter(root["Log"], ref _LogDetailLevel, "LogDetailLevel");
            return true;
        }

        #endregion
    }
}
