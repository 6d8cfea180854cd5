/*
 * Stores a device's account identity (client and device ids, hardware serial and UUID, and
 * encrypted password and cipher keys) in an XML file, and mirrors it under the current user's
 * registry key together with an MD5 hash of that file. Construction calls Load, which reads the
 * file under a lock. Outside service mode the file is accepted only when its hash matches the
 * registry copy; otherwise the file is rebuilt from the registry values and the load is retried.
 * After parsing, the stored serial and UUID are compared with freshly collected hardware
 * identification, and any difference rewrites both stores through Create. The static lock objects
 * are shared by every instance in the process.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using Common.Logger;
using Common.UserInfoCollector;
using Common.Util;
using Microsoft.Win32;
using Registry = Microsoft.Win32.Registry;
using File = Alphaleonis.Win32.Filesystem.File;

namespace Common.Systems
{
    public class AccountSettings
    {
        /// <summary>
        /// Path of the XML file; the constructor substitutes the configured default when it is
        /// given a null or empty name.
        /// </summary>
        private readonly string _settingsFileName;
        /// <summary>
        /// These static locks serialize reads, loads, saves and hashing across all instances, not
        /// only within one object.
        /// </summary>
        private static readonly object ReadXmlLocker = new object();
        private static readonly object LoadXmlLocker = new object();
        private static readonly object SaveXmlLocker = new object();
        private static readonly object Md5Locker = new object();
        /// <summary>
        /// LoadDocument retries while its counter is below this value, sleeping 500 ms each time.
        /// Counting 0 through 5, that is at most six attempts and 2.5 s of waiting.
        /// </summary>
        private const int MaxAttemptsLoadingXml = 5;

        private const string SectionAccountSettings = "AccountSettings";
        private const string SectionGeneral = "General";
        private const string KeyClientId = "ClientId";
        private const string KeyDeviceId = "DeviceId";
        private const string KeySerialNumber = "SerialNumber";
        private const string KeyComputerUUID = "ComputerUUID";
        private const string KeyDeviceWord = "DeviceWord";
        private const string KeyUserCipher = "UserCipher";
        private const string KeyAccountCipher = "AccountCipher";
        /// <summary>
        /// Registry value name holding the uppercase hex MD5 of the settings file; it is never
        /// written into the XML itself.
        /// </summary>
        private const string KeyAccountSettingsMd5 = "AccountSettingsMd5";

        public string ClientId { get; set; }
        private string _deviceId;

        public string DeviceId
        {
            get
            {
                // When the field is null or empty, the getter substitutes ClientId and caches it
                // in the field. For example, with ClientId "A" and _deviceId null, it returns "A"
                // and stores it. A later ClientId change therefore does not affect DeviceId.
                if (string.IsNullOrEmpty(_deviceId))
                {
                    _deviceId = ClientId;
                }
                return _deviceId;
            }
            set
            {
                _deviceId = value;
            }
        }

        private string _serialNumber;

        public string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                _serialNumber = value;
            }
        }
        private string _computerUUID;

        public string ComputerUUID
        {
            get
            {
                return _computerUUID;
            }
            set
            {
                _computerUUID = value;
            }
        }

        public SecureString UserEncryptionKey { get; set; }
        public SecureString AccountEncryptionKey { get; set; }
        /// <summary>
        /// Replaced wholesale on load or rebuild. It starts with no root element, so
        /// SelectSingleNode returns null until a document is loaded or created.
        /// </summary>
        private XmlDocument _settingsXmlDoc = new XmlDocument();
        /// <summary>
        /// Written to XML and the registry under the DeviceWord key in encrypted form.
        /// </summary>
        public SecureString Password;
        /// <summary>
        /// Starts true and only PopulateFromNode can clear it, after every required value has been
        /// read.
        /// </summary>
        public bool IsFirstTimeRun = true;

        public AccountSettings(string fileName)
        {
            // Load runs inside the constructor, so constructing an instance can rewrite both the
            // file and the registry.
            _settingsFileName = string.IsNullOrEmpty(fileName) ? Configuration.CurrentUserConfiguration.FileHandler.AccountSettingsFileName : fileName;
            Load();
        }

        private XmlDocument CreateXmlDoc()
        {
            // Produces an empty AccountSettings root with the xsd/xsi namespace declarations. The
            // General child and its values are added later by SetParameter.
            return new XmlDocument { InnerXml = string.Format("<?xml version=\"1.0\"?><{0} xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"></{0}>", SectionAccountSettings) };
        }

        /// <summary>
        /// Writes an element directly under the root. If the element is missing, node[param] is
        /// null and the assignment throws; the catch then appends a new element with the value. If
        /// the root itself is missing, node stays null and only a log entry results.
        /// </summary>
        private void SetParameter(string param, string arg)
        {
            XmlNode node = null;
            try
            {
                node = _settingsXmlDoc.SelectSingleNode(SectionAccountSettings);
                node[param].InnerText = arg;
            }
            catch
            {
                try
                {
                    if (node != null)
                    {
                        XmlNode newElem = _settingsXmlDoc.CreateElement(param);
                        newElem.InnerText = arg;
                        node.AppendChild(newElem);
                    }
                    else
                    {
                        LogWriter.LogEntry(string.Format("Error: Could not set the parameter. Section '{0}' not found in XML '{1}'", SectionAccountSettings, _settingsFileName));
                    }
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry("Error: Could not set the parameter. Exception: " + e);
                }
            }

        }

        /// <summary>
        /// Writes param under an owner child of the root, creating the owner and the element on
        /// demand. A null or empty owner delegates to the root-level overload. A missing root
        /// writes nothing and logs nothing, and exceptions are logged and swallowed, so callers
        /// never observe a failure.
        /// </summary>
        private void SetParameter(string ownerNodeName, string param, string arg)
        {
            try
            {
                if (string.IsNullOrEmpty(ownerNodeName))
                {
                    SetParameter(param, arg);
                    return;
                }
                var root = _settingsXmlDoc.SelectSingleNode(SectionAccountSettings);
                if (root != null)
                {
                    var ownderNode = root.SelectSingleNode(ownerNodeName);
                    if (ownderNode == null)
                    {
                        ownderNode = _settingsXmlDoc.CreateElement(ownerNodeName);
                        root.AppendChild(ownderNode);
                    }

                    if (ownderNode[param] == null)
                    {
                        XmlNode newElem = _settingsXmlDoc.CreateElement(param);
                        ownderNode.AppendChild(newElem);
                    }
                    
                    ownderNode[param].InnerText = arg;
                }

            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Could not set the parameter. Exception: " + e);
            }
        }

        /// <summary>
        /// Returns true only when the registry key exists and its stored hash equals the file's
        /// current hash; a missing or unreadable file gives false. When the key is absent and
        /// multi-user support is off, the file is parsed and its values are seeded into the
        /// registry with the file hash. The method still returns false, so LoadDocument then runs
        /// SaveFromRegistry from that freshly seeded key.
        /// </summary>
        private bool IsFileHashOk(string fileName)
        {
            string eachFileHash = GetMD5HashOfFile(fileName);
            if (eachFileHash == null)
                return false;

            RegistryKey rk = null;
            try
            {
                rk = Registry.CurrentUser.OpenSubKey(Configuration.Values.AccountSettingsRegistryKey);
                if (rk != null)
                {
                    var md5FromReg = GetRegistryValue(rk, KeyAccountSettingsMd5);
                    return eachFileHash.Equals(md5FromReg);
                }
                if (!Configuration.Values.IsMultiUsersSupport)
                {
                    var doc = new XmlDocument();
                    // Parses the file directly, bypassing the hash check, because no registry copy
                    // exists yet to compare against.
                    doc.Load(_settingsFileName);
                    _settingsXmlDoc = doc;
                    var node = _settingsXmlDoc.SelectSingleNode(SectionAccountSettings);
                    PopulateFromNode(node);
                    SaveToRegistry();
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error while read account settings from registry: " + ex);
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                    rk.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read. Otherwise BitConverter yields
        /// dash-separated uppercase pairs, and removing the dashes gives 32 hex characters; for
        /// example, bytes 0x0A, 0xFF become "0A-FF" and then "0AFF".
        /// </summary>
        private string GetMD5HashOfFile(string fileName)
        {
            if (!File.Exists(fileName))
                return null;

            lock (Md5Locker)
            {
                MD5 md5 = null;
                Stream fileStream = null;
                try
                {
                    md5 = MD5.Create();
                    fileStream = System.IO.File.OpenRead(fileName);
                    return BitConverter.ToString(md5.ComputeHash(fileStream)).Replace("-", string.Empty);
                }
                catch (Exception ex)
                {
                    LogWriter.LogEntry(string.Format("Can't get MD5 hash of file '{0}'. Error occured:\n{1}", fileName, ex));
                }
                finally
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream.Dispose();
                    }

                    if (md5 != null)
                        md5.Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// CreateSubKey opens or creates the key for writing. The method returns true only when a
        /// hash was computed and stored, which requires the file to exist.
        /// </summary>
        private bool UpdateMd5HashOfFileInRegistry()
        {
            var md5 = GetMD5HashOfFile(_settingsFileName);
            if (md5 == null)
                return false;

            RegistryKey rk = null;
            try
            {
                rk = Registry.CurrentUser.CreateSubKey(Configuration.Values.AccountSettingsRegistryKey);
                if (rk != null)
                {
                    rk.SetValue(KeyAccountSettingsMd5, md5);
                    return true;
                }
                LogWriter.LogEntry(string.Format("Error while update MD5 hash of file in registry. Subkey '{0}' not found.", Configuration.Values.AccountSettingsRegistryKey));
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error while update MD5 hash of file in registry: " + ex);
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                    rk.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the properties from the General child, using Configuration.GetElementParameter for
        /// each key. It returns at the first missing required value (ids, DeviceWord,
        /// AccountCipher) with IsFirstTimeRun true, so properties read after that point keep their
        /// previous values. A null root makes root[...] throw, which is caught and also sets
        /// IsFirstTimeRun.
        /// </summary>
        private void PopulateFromNode(XmlNode root)
        {
            try
            {
                XmlNode nsGeneral = root[SectionGeneral];
                var passwordCoded = string.Empty;
                string clientId = null;
                string deviceId = null;
                string serialNumber = null;
                string computerUUID = null;

                Configuration.GetElementParameter(nsGeneral, ref clientId, KeyClientId, true);
                Configuration.GetElementParameter(nsGeneral, ref deviceId, KeyDeviceId, true);
                Configuration.GetElementParameter(nsGeneral, ref serialNumber, KeySerialNumber, true);
                Configuration.GetElementParameter(nsGeneral, ref computerUUID, KeyComputerUUID, true);

                ClientId = clientId;
                DeviceId = deviceId;
                SerialNumber = serialNumber;
                ComputerUUID = computerUUID;
                // Because the DeviceId getter substitutes ClientId, DeviceId reads as empty here
                // only when ClientId is empty too.
                if (string.IsNullOrEmpty(ClientId) || string.IsNullOrEmpty(DeviceId))
                {
                    LogWriter.LogEntry(string.Format("ClientId or Device Id is empty. FirstTimeRun? ClientId:{0}, DeviceId:{1}, SerialNumber:{2}, ComputerUUID:{3}", 
                        ClientId, DeviceId, SerialNumber, ComputerUUID), LogDetailLevel.General);
                    IsFirstTimeRun = true;
                    return;
                }
                if (string.IsNullOrEmpty(DeviceId))
                {
                    DeviceId = ClientId;
                }

                Configuration.GetElementParameter(nsGeneral, ref passwordCoded, KeyDeviceWord, true);
                if (!string.IsNullOrEmpty(passwordCoded))
                {
                    Password = Security.DecryptSecureString(passwordCoded);
                }
                else
                {
                    LogWriter.LogEntry("DevicePassword is empty. FirstTimeRun?", LogDetailLevel.General);
                    IsFirstTimeRun = true;
                    return;
                }
                // Reset so the ref argument starts empty for each key read.
                passwordCoded = string.Empty;
                Configuration.GetElementParameter(nsGeneral, ref passwordCoded, KeyUserCipher, true);
                // UserCipher is optional: an empty value sets the key to null instead of ending
                // the load as a first run.
                UserEncryptionKey = !string.IsNullOrEmpty(passwordCoded) ? Security.DecryptSecureString(passwordCoded) : null;

                passwordCoded = string.Empty;
                Configuration.GetElementParameter(nsGeneral, ref passwordCoded, KeyAccountCipher, true);
                if (!string.IsNullOrEmpty(passwordCoded))
                {
                    AccountEncryptionKey = Security.DecryptSecureString(passwordCoded);
                }
                else
                {
                    LogWriter.LogEntry("AccountEncryptionKey is empty. FirstTimeRun?", LogDetailLevel.General);
                    IsFirstTimeRun = true;
                    return;
                }
                // Reached only after every required value was found non-empty, so this clears
                // IsFirstTimeRun.
                IsFirstTimeRun = string.IsNullOrEmpty(ClientId) || string.IsNullOrEmpty(DeviceId) || string.IsNullOrEmpty(passwordCoded);
            }
            catch (Exception e)
            {
                IsFirstTimeRun = true;
                LogWriter.LogEntry("Error of reading account settings! Could not read General Info. ReRegister is need. Exception: " + e);
            }
        }

        /// <summary>
        /// Loads _settingsXmlDoc and returns true on success; retries counts attempts already made.
        /// In service mode the file is loaded without the hash check, and a missing file leaves an
        /// empty document and returns false. XmlException is not retried and leaves an empty
        /// document. IOException and other exceptions recurse with retries + 1 after 500 ms until
        /// the limit. The recursion from the catch blocks happens after the lock is released; the
        /// recursion at 374 happens inside it, which Monitor allows because it is reentrant.
        /// </summary>
        private bool LoadDocument(int retries = 0)
        {
            try
            {
                lock (ReadXmlLocker)
                {
                    if (Configuration.IsService)
                    {
                        if (File.Exists(_settingsFileName))
                        {
                            var doc = new XmlDocument();
                            doc.Load(_settingsFileName);
                            _settingsXmlDoc = doc;
                            return true;
                        }

                        LogWriter.LogEntry(string.Format("FATAL ERROR! Account settings file {0} can't be found! Reinstall is required!", _settingsFileName), LogDetailLevel.General);
                        _settingsXmlDoc = CreateXmlDoc();
                    }
                    else
                    {
                        if (File.Exists(_settingsFileName) && IsFileHashOk(_settingsFileName))
                        {
                            var doc = new XmlDocument();
                            doc.Load(_settingsFileName);
                            _settingsXmlDoc = doc;
                            return true;
                        }

                        // SaveFromRegistry is evaluated before the retry count, so the file is
                        // rebuilt from the registry even once retries are exhausted; the method
                        // then falls through and returns false.
                        if (SaveFromRegistry() && retries < MaxAttemptsLoadingXml)
                        {
                            Thread.Sleep(500);
                            retries++;
                            return LoadDocument(retries);
                        }
                    }
                }
            }
            catch (XmlException e)
            {
                LogWriter.LogEntry(string.Format("Exception in AccountSettings.LoadDocument: {0}", e), LogDetailLevel.Trivial);
                _settingsXmlDoc = CreateXmlDoc();
            }
            catch (IOException e)
            {
                LogWriter.LogEntry($"IOException: Could not load account settings (try {retries})\n{e}");
                if (retries < MaxAttemptsLoadingXml)
                {
                    Thread.Sleep(500);
                    retries++;
                    return LoadDocument(retries);
                }
                if (Configuration.IsService)
                {
                    LogWriter.LogEntry("FATAL ERROR! IOException: Can't read account settings from xml file:\n" + e);
                }

                _settingsXmlDoc = CreateXmlDoc();
            }
            catch (Exception e)
            {
                LogWriter.LogEntry($"Exception: Could not load account settings (try {retries})\n{e}");
                if (retries < MaxAttemptsLoadingXml)
                {
                    Thread.Sleep(500);
                    retries++;
                    return LoadDocument(retries);
                }
                if (Configuration.IsService)
                {
                    LogWriter.LogEntry("FATAL ERROR! IOException: Can't read account settings from xml file:\n" + e);
                }

                _settingsXmlDoc = CreateXmlDoc();
            }

            return false;
        }

        /// <summary>
        /// Runs the whole load under LoadXmlLocker and returns false, with properties untouched, if
        /// the document could not be loaded. After parsing, it compares the serial and UUID with
        /// the collected identification. On any difference it adopts the new values and calls
        /// Create, rewriting the file and registry. If PopulateFromNode stopped early, the serial
        /// and UUID may still be null, so this comparison also triggers a rewrite.
        /// </summary>
        private bool Read()
        {
            lock (LoadXmlLocker)
            {
                try
                {
                    if (!LoadDocument())
                        return false;

                    LogWriter.LogEntry("AccounbtSettings_Read", LogDetailLevel.Trivial);
                    // Collected before parsing so the comparison below uses the current hardware
                    // values.
                    var info = SystemInfoCollector.CollectIdentificationInfo();
                    if (_settingsXmlDoc == null)
                        _settingsXmlDoc = CreateXmlDoc();
                    var root = _settingsXmlDoc.SelectSingleNode(SectionAccountSettings);
                    PopulateFromNode(root);

                    if (_serialNumber != info.SerialNumber || _computerUUID != info.ComputerUUID)
                    {
                        _serialNumber = info.SerialNumber;
                        _computerUUID = info.ComputerUUID;
                        Create();
                    }

                    return true;
                }
                catch (InvalidOperationException e)
                {
                    LogWriter.LogEntry("Error: Could not load account settings. InvalidOperationException: " + e);
                }
                catch (Exception e)
                {
                    LogWriter.LogEntry("Error: Could not load account settings. Exception: " + e);
                }
                return false;
            }
        }

        /// <summary>
        /// Discards the current document and builds a fresh one from the properties, so any element
        /// not written here disappears from the file. The password and cipher keys are stored
        /// through Security.EncryptSecureString.
        /// </summary>
        private void UpdateDocument()
        {
            try{
                _settingsXmlDoc = CreateXmlDoc();
   
                SetParameter(SectionGeneral, KeyClientId, ClientId);
                SetParameter(SectionGeneral, KeyDeviceId, DeviceId);
                SetParameter(SectionGeneral, KeySerialNumber, SerialNumber);
                SetParameter(SectionGeneral, KeyComputerUUID, ComputerUUID);
                SetParameter(SectionGeneral, KeyDeviceWord, Security.EncryptSecureString(Password));
                SetParameter(SectionGeneral, KeyUserCipher, Security.EncryptSecureString(UserEncryptionKey));
                SetParameter(SectionGeneral, KeyAccountCipher, Security.EncryptSecureString(AccountEncryptionKey));
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error: Could not save account settings. Exception: " + e);
            }
        }

        /// <summary>
        /// Failures are logged and not rethrown, so Create continues to SaveToRegistry even when
        /// the file write fails.
        /// </summary>
        private void SaveDocumentToXml()
        {
            try
            {
                if (_settingsXmlDoc == null)
                    _settingsXmlDoc = CreateXmlDoc();
                lock (SaveXmlLocker)
                {
                    _settingsXmlDoc.Save(_settingsFileName);
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry(string.Format("Error while saving account setting to XML: " + e, Configuration.Values.AccountSettingsRegistryKey));
            }
        }

        /// <summary>
        /// Mirrors every value into the registry and records the hash of the file as it currently
        /// is on disk. This must run after the file is saved for IsFileHashOk to pass later. A null
        /// serial or UUID is stored as an empty string because RegistryKey.SetValue rejects null.
        /// An exception from any SetValue is logged and leaves the values written before it in
        /// place.
        /// </summary>
        private void SaveToRegistry()
        {
            RegistryKey rk = null;
            try
            {
                rk = Registry.CurrentUser.CreateSubKey(Configuration.Values.AccountSettingsRegistryKey);
                if (rk != null)
                {
                    rk.SetValue(KeyClientId, ClientId);
                    rk.SetValue(KeyDeviceId, DeviceId);
                    rk.SetValue(KeySerialNumber, SerialNumber ?? string.Empty);
                    rk.SetValue(KeyComputerUUID, ComputerUUID ?? string.Empty);
                    rk.SetValue(KeyDeviceWord, Security.EncryptSecureString(Password));
                    rk.SetValue(KeyUserCipher, Security.EncryptSecureString(UserEncryptionKey));
                    rk.SetValue(KeyAccountCipher, Security.EncryptSecureString(AccountEncryptionKey));
                    var md5 = GetMD5HashOfFile(_settingsFileName);
                    rk.SetValue(KeyAccountSettingsMd5, md5);
                }
                else
                {
                    LogWriter.LogEntry(string.Format("Error while saving of account settings into registry. Subkey '{0}' not found.", Configuration.Values.AccountSettingsRegistryKey));
                }
            }
            catch (Exception e)
            {
                LogWriter.LogEntry("Error while saving of account settings into registry: " + e);
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                    rk.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns defaultValue (null unless given) when the key or the value is missing; values
        /// that are not strings are converted with ToString.
        /// </summary>
        private string GetRegistryValue(RegistryKey regKey, string keyName, string defaultValue = null)
        {
            if (regKey != null)
            {
                var regData = regKey.GetValue(keyName);
                if (regData != null)
                    return regData.ToString();
            }
            return defaultValue;
        }

        /// <summary>
        /// Rebuilds the document from the registry values, copying the encrypted strings exactly as
        /// stored without decrypting them. It returns false and leaves the document untouched when
        /// the key is missing.
        /// </summary>
        private bool UpdateDocumentFromRegistry()
        {
            RegistryKey rk = null;
            try
            {
                rk = Registry.CurrentUser.OpenSubKey(Configuration.Values.AccountSettingsRegistryKey);
                if (rk != null)
                {
                    _settingsXmlDoc = CreateXmlDoc();
                    SetParameter(SectionGeneral, KeyClientId, GetRegistryValue(rk, KeyClientId));
                    SetParameter(SectionGeneral, KeyDeviceId, GetRegistryValue(rk, KeyDeviceId));
                    SetParameter(SectionGeneral, KeySerialNumber, GetRegistryValue(rk, KeySerialNumber));
                    SetParameter(SectionGeneral, KeyComputerUUID, GetRegistryValue(rk, KeyComputerUUID));
                    SetParameter(SectionGeneral, KeyDeviceWord, GetRegistryValue(rk, KeyDeviceWord));
                    SetParameter(SectionGeneral, KeyUserCipher, GetRegistryValue(rk, KeyUserCipher));
                    SetParameter(SectionGeneral, KeyAccountCipher, GetRegistryValue(rk, KeyAccountCipher));
                    return true;
                }
                LogWriter.LogEntry(string.Format("Can't read values of account settings from registry. Subkey '{0}' of registry not found.", Configuration.Values.AccountSettingsRegistryKey));
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry("Error while read account settings from registry: " + ex);
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                    rk.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// The order matters: rebuild the document, save it, then store the new file hash, so the
        /// next IsFileHashOk comparison matches. The result reflects only whether the hash update
        /// succeeded.
        /// </summary>
        private bool SaveFromRegistry()
        {
            if (UpdateDocumentFromRegistry())
            {
                SaveDocumentToXml();
                return UpdateMd5HashOfFileInRegistry();
            }

            return false;
        }

        /// <summary>
        /// Public re-read. The result says whether a document was loaded; IsFirstTimeRun says
        /// whether it held complete credentials.
        /// </summary>
        public bool Load()
        {
            return Read();
        }

        /// <summary>
        /// Regenerates the document from the current properties, saves it, then writes the registry
        /// copy. SaveToRegistry takes the hash after the save, so the order cannot be swapped.
        /// </summary>
        public void Create()
        {
            UpdateDocument();
            SaveDocumentToXml();
            SaveToRegistry();
        }
    }
}
