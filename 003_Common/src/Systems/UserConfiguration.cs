/*
 * Holds one user's client settings and reconciles them with the server. It owns the personal and
 * account settings objects, a file handler that supplies their file names, a backup filter, an
 * extensions helper and a progress tracker, and most of them are created on first access if they
 * were not built earlier. A typical order is to construct the object, call Init or pass a settings
 * path, call Load to read from disk, and apply a server JSON reply through
 * GetJsonParametersFromServer, which ends by saving the global Configuration. The ToJson family
 * goes the other way, writing current settings into one JObject to send back.
 */
namespace Common.Systems
{
    using System;
    using System.Collections.Generic;
    using System.Security.Principal;
    using Backup;
    using Common;
    using FileOperations;
    using Logger;
    using Util;
    using Util.ActiveDirectory;

    public class UserConfiguration
    {
        #region Fields

        private UserSettings _personalSettings;
        /// <summary>
        /// Public flags kept next to Status; nothing in this class reads or writes them after they
        /// are set here.
        /// </summary>
        public bool ClientDeleted = false;
        public UserStatus Status = UserStatus.Ok;

        public bool ClientOk
        {
            get
            {
                // Error counts as usable here, so only WrongPass, Deleted and Unavailable make
                // this false. Active is an alias of Ok and passes too.
                return Status == UserStatus.Ok || Status == UserStatus.Error;
            }
        }

        public bool ClientUnavailable = false;
        private AccountSettings _personalAccountSettings;
        private FileHandler _fileHandler;
        private ProgressSituation _situation;
        private BackupFilter _backupFilter;

        #endregion

        #region Enums

        /// <summary>
        /// The second group of names are aliases with the same numbers as the first group, so
        /// Active == Ok and a value parsed as 2 compares equal to both WrongPass and
        /// LoginOrPasswordNotMatch.
        /// </summary>
        public enum UserStatus
        {
            Error = 0,
            Ok = 1,
            WrongPass = 2,
            Deleted = 3,
            Unavailable = 4,
            Active = Ok,
            LoginOrPasswordNotMatch = WrongPass,
            AccountDeleted = Deleted,
            ServerAccessError = Unavailable
        }

        #endregion Enums

        #region Constructors

        /// <summary>
        /// Builds every helper at once from the given path. The settings objects take their file
        /// names from the new FileHandler, so it must be created before them. The backup filter is
        /// not initialised here; Load does that.
        /// </summary>
        public UserConfiguration(string userSettingsPath)
        {
            Status = UserStatus.Ok;
            UserConfigPath = userSettingsPath;

            _backupFilter = new BackupFilter(this);
            _situation = new ProgressSituation();
            _situation.Idle();
            _fileHandler = new FileHandler(userSettingsPath);
            _personalSettings = new UserSettings(_fileHandler.UserSettingsFileName);
            _personalAccountSettings = new AccountSettings(_fileHandler.AccountSettingsFileName);
        }

        /// <summary>
        /// Leaves all helper fields null, so the lazy getters below create them on first use. Set
        /// UserConfigPath before touching FileHandler, because the handler is built from whatever
        /// path is current at that moment.
        /// </summary>
        public UserConfiguration()
        {
            Status = UserStatus.Ok;
        }
        #endregion Constructors
        #region Properties

        public string UserConfigPath
        {
            get;
            set;
        }

        public string UserName
        {
            get;
            set;
        }

        public UserSettings PersonalSettings
        {
            get
            {
                if (_personalSettings == null)
                {
                    // Goes through the FileHandler property rather than the field, so reading
                    // settings first also creates the file handler.
                    _personalSettings = new UserSettings(FileHandler.UserSettingsFileName);
                }

                return _personalSettings;
            }
            set { _personalSettings = value; }
        }

        public AccountSettings PersonalAccountSettings
        {
            get
            {
                if (_personalAccountSettings == null)
                {
                    _personalAccountSettings = new AccountSettings(FileHandler.AccountSettingsFileName);
                }
                return _personalAccountSettings;
            }
            set { _personalAccountSettings = value; }
        }

        public FileHandler FileHandler
        {
            get
            {
                if (_fileHandler == null)
                {
                    _fileHandler = new FileHandler(UserConfigPath);
                }
                return _fileHandler;
            }
        }

        public BackupFilter BackupFilter
        {
            get
            {
                if (_backupFilter == null)
                {
                    // Only a filter created here is initialised at once; filters made in the
                    // constructor or in Init wait for Load to call Init.
                    _backupFilter = new BackupFilter(this);
                    _backupFilter.Init();
                }
                return _backupFilter;
            }
        }

        private ExtensionsHelper _extensions;
        public ExtensionsHelper Extensions
        {
            get
            {
                if (_extensions == null)
                {
                    _extensions = new ExtensionsHelper(this);
                    // Common extension settings are loaded only once, when the helper is first
                    // created; later reads reuse the same instance.
                    _extensions.LoadCommonExtensionsSettings();
                }
                return _extensions;
            }
        }

        public ProgressSituation ProgressSituation
        {
            get
            {
                // A tracker created here gets UserSettingsPath from the current UserConfigPath,
                // while the one from the path constructor and the one from Init are left without
                // it.
                return _situation ?? (_situation = new ProgressSituation{UserSettingsPath = UserConfigPath });
            }
            set { _situation = value; }
        }

        #endregion Properties

        /// <summary>
        /// Rebuilds the helpers for the current Windows user and replaces any settings objects
        /// already present, so values loaded earlier are dropped; call Load afterwards to read them
        /// from disk.
        /// </summary>
        public void Init()
        {
            string tmpUserName = WindowsIdentity.GetCurrent().Name;
            UserName = tmpUserName.Substring(tmpUserName.IndexOf("\\") + 1);
            // If the file handler does not exist yet it is created from the old UserConfigPath,
            // and the path is then replaced with the handler's settings file name.
            UserConfigPath = FileHandler.UserSettingsFileName;
            _backupFilter = new BackupFilter(this);
            _situation = new ProgressSituation();
            _personalSettings = new UserSettings(FileHandler.UserSettingsFileName);
            _personalAccountSettings = new AccountSettings(FileHandler.AccountSettingsFileName);
        }

        /// <summary>
        /// Reads personal settings first, then initialises the backup filter, then reads account
        /// settings. A filter just created by the getter gets Init twice in this call.
        /// </summary>
        public void Load()
        {
            PersonalSettings.Load();
            BackupFilter.Init();
            PersonalAccountSettings.Load();
        }

        #region methods

        /// <summary>
        /// Applies a server reply to local settings and global Configuration. JObject.Parse throws
        /// on malformed JSON and nothing here catches it. When fullReplace is false the identity
        /// fields and both keys are left as they are and only the shared settings and commands are
        /// applied.
        /// </summary>
        public void GetJsonParametersFromServer(string response, bool fullReplace)
        {
            LogWriter.LogEntry("GetJsonParametersFromServer", LogDetailLevel.Trivial);
            var parsedResponse = Newtonsoft.Json.Linq.JObject.Parse(response);
            string temp = string.Empty;
            if (fullReplace)
            {
                // ClientId is a property and cannot be passed by ref, so it goes through a local
                // copy; Password and the PersonalSettings members below are passed by ref directly
                // and change in place.
                string clientId = PersonalAccountSettings.ClientId;
                JsonHelper.parseJObjectItem(parsedResponse, "ClientId", ref clientId);
                PersonalAccountSettings.ClientId = clientId;

                JsonHelper.parseJObjectItem(parsedResponse, "Password", ref PersonalAccountSettings.Password);

                JsonHelper.parseJObjectItem(parsedResponse, "UserCipher", ref temp);
                if (!string.IsNullOrEmpty(temp))
                {
                    // Doubles a short key until it reaches 32 characters without trimming it: a 10
                    // character value grows to 20 and then 40, and a 3 character one to 48. An
                    // empty or missing value stays empty and is stored as an empty secure string.
                    while (temp.Length < 32)
                    {
                        temp += temp;
                    }
                }
                PersonalAccountSettings.UserEncryptionKey = Security.ToSecureString(temp);
                // Clearing temp after each key keeps cipher text out of the next read that reuses
                // the variable, including the BackupTimingTime read further down.
                temp = string.Empty;

                JsonHelper.parseJObjectItem(parsedResponse, "AccountCipher", ref temp);
                if (!string.IsNullOrEmpty(temp))
                {
                    while (temp.Length < 32)
                    {
                        temp += temp;
                    }
                }
                PersonalAccountSettings.AccountEncryptionKey = Security.ToSecureString(temp);
                temp = string.Empty;
            }

            JsonHelper.parseJObjectItem(parsedResponse, "Silent", ref Configuration.System.SilentInstall);

            int responseValue = 0;
            try
            {
                // Seeded with the current value so the cast back yields the same right when the
                // reply leaves the int unchanged. Failures are logged and the old setting stays.
                responseValue = (int)PersonalSettings.UserRights;
                JsonHelper.parseJObjectItem(parsedResponse, "AccessRights", ref responseValue);
                PersonalSettings.UserRights = (UserSettings.AccessRight)responseValue;
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception in UserConfiguration.GetJsonParametersFromServer-: {0}", ex.ToString()), LogDetailLevel.Trivial);
            }

            try
            {
                responseValue = (int)PersonalSettings.BackupTimingType;
                JsonHelper.parseJObjectItem(parsedResponse, "BackupTimingType", ref responseValue);
                PersonalSettings.BackupTimingType = (BackupTimingType)responseValue;
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception in UserConfiguration.GetJsonParametersFromServer_-: {0}", ex.ToString()), LogDetailLevel.Trivial);
            }

            JsonHelper.parseJObjectItem(parsedResponse, "BackupTimingTime", ref temp);
            TimeSpan t;
            // The time is assigned only when the trimmed text parses, for example "02:30:00";
            // otherwise BackupTimingTime keeps its old value.
            if (TimeSpan.TryParse(temp.Trim(), out t))
            {
                PersonalSettings.BackupTimingTime = t;
            }

            JsonHelper.parseJObjectItem(parsedResponse, "BackupHiddenFiles", ref PersonalSettings.BackupHiddenFiles);
            JsonHelper.parseJObjectItem(parsedResponse, "BackupOnSetTime", ref PersonalSettings.BackupOnSetTime);
            JsonHelper.parseJObjectItem(parsedResponse, "BackupRemindAfterDays", ref PersonalSettings.BackupRemindAfterDays);
            JsonHelper.parseJObjectItem(parsedResponse, "AlertFromFailedFilesAfterRetries", ref PersonalSettings.AlertFromFailedFilesAfterRetries);

            // The retry counter is reset to the alert limit just read, so each server reply
            // restarts the count.
            PersonalSettings.TryingCount = PersonalSettings.AlertFromFailedFilesAfterRetries;


            JsonHelper.parseJObjectItem(parsedResponse, "Username", ref PersonalSettings.Username);
            JsonHelper.parseJObjectItem(parsedResponse, "UserFirstname", ref PersonalSettings.UserFirstName);
            JsonHelper.parseJObjectItem(parsedResponse, "UserLastname", ref PersonalSettings.UserLastName);
            JsonHelper.parseJObjectItem(parsedResponse, "OrgName", ref PersonalSettings.UserOrganisationName);
            JsonHelper.parseJObjectItem(parsedResponse, "OrgId", ref PersonalSettings.UserOrganisationId);
            JsonHelper.parseJObjectItem(parsedResponse, "OrgAdminEmail", ref PersonalSettings.UserOrganisationAdminEmail);
            JsonHelper.parseJObjectItem(parsedResponse, "Email", ref PersonalSettings.UserEmail);
            JsonHelper.parseJObjectItem(parsedResponse, "Gsm", ref PersonalSettings.UserGsm);
            JsonHelper.parseJObjectItem(parsedResponse, "LicenseInactive", ref PersonalSettings.LicenseInactive);
            JsonHelper.parseJObjectItem(parsedResponse, "LisenseValidDate", ref PersonalSettings.LicenseValidDate);
            JsonHelper.parseJObjectItem(parsedResponse, "LicenseMainContact", ref PersonalSettings.LicenseMainContact);
            JsonHelper.parseJObjectItem(parsedResponse, "LicenseNumber", ref PersonalSettings.LicenseNumber);
            JsonHelper.parseJObjectItem(parsedResponse, "LicenseSpace", ref PersonalSettings.LicenseSpace);
            JsonHelper.parseJObjectItem(parsedResponse, "Vendor", ref PersonalSettings.SoftwareVendor);
            JsonHelper.parseJObjectItem(parsedResponse, "ClientVersion", ref PersonalSettings.ClientVersion);

            // Unlike the two enums above, ClientType and LicenseType are seeded with fixed
            // defaults rather than their current values.
            responseValue = (int)ClientType.Client_Type_100__176;
            JsonHelper.parseJObjectItem(parsedResponse, "ClientType", ref responseValue);
            PersonalSettings.ClientType = (ClientType)responseValue;

            responseValue = (int)LicenseType.Trial;
            JsonHelper.parseJObjectItem(parsedResponse, "LicenseType", ref responseValue);
            PersonalSettings.LicenseType = (LicenseType)responseValue;

            JsonHelper.parseJObjectItem(parsedResponse, "LogDetailLevel", ref Configuration.System._LogDetailLevel);
            JsonHelper.parseJObjectItem(parsedResponse, "MaxDeviceCount", ref Configuration.Values.MaxDevicesCount);
            JsonHelper.parseJObjectItem(parsedResponse, "UploadSpeed", ref Configuration.System.BandwithUpload);

            bool forceFullBackup = false;
            JsonHelper.parseJObjectItem(parsedResponse, "NeedFullBackup", ref forceFullBackup);
            // Server commands: each of these flags only fires its event when true, and a false or
            // absent flag does nothing.
            if (forceFullBackup)
            {
                CommonEvents.FireForceFullBackup();
            }

            var sendLogs = false;
            JsonHelper.parseJObjectItem(parsedResponse, "OrderLogs", ref sendLogs);
            if (sendLogs)
            {
                CommonEvents.FireSendLogs("Ordered from server");
            }

            try
            {
                var sendIBACKS = false;
                JsonHelper.parseJObjectItem(parsedResponse, "IBASDetailsRequired", ref sendIBACKS);
                if (sendIBACKS)
                {
                    CommonEvents.FireSendIBAS();
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception while extracting IBAS in UserConfiguration.GetJsonParametersFromServer: {0}", ex.ToString()), LogDetailLevel.Trivial);
            }

            try
            {

                // The cast throws if Exclusions is present but is not a JSON object; the catch
                // logs it and the other settings still apply. Touching Extensions here may create
                // and load the helper first.
                Newtonsoft.Json.Linq.JObject extensions = (Newtonsoft.Json.Linq.JObject)parsedResponse["Exclusions"];
                if (extensions != null)
                {
                    Extensions.GetJsonParametersFromServer(extensions);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception in UserConfiguration.GetJsonParametersFromServer: {0}", ex.ToString()), LogDetailLevel.Trivial);
            }

            try
            {
                bool deviceSupport = false;
                JsonHelper.parseJObjectItem(parsedResponse, "DeviceSupport", ref deviceSupport);
                // The server can only turn multi-device support on here; an existing true stays
                // true. Only the catch below sets it back to false.
                if (!Configuration.Values.IsMultiDevicesSupport)
                {
                    Configuration.Values.IsMultiDevicesSupport = deviceSupport;
                }
                Newtonsoft.Json.Linq.JArray jsonFormDevices = (Newtonsoft.Json.Linq.JArray)parsedResponse["Devices"];
                // The device list is replaced only by a non-empty array, so an empty or missing
                // Devices keeps the old list. Each element is cast to JObject; a non-object
                // element throws part way, leaving a partly filled list and multi-device support
                // switched off.
                if (jsonFormDevices != null && jsonFormDevices.Count > 0)
                {
                    Configuration.Values.UserDevices = new List<DeviceInfo>();
                    foreach (Newtonsoft.Json.Linq.JObject jsonDevice in jsonFormDevices)
                    {
                        Configuration.Values.UserDevices.Add(DeviceInfo.FromJson(jsonDevice));
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception in UserConfiguration.GetJsonParametersFromServer_: {0}", ex.ToString()), LogDetailLevel.Trivial);
                Configuration.Values.IsMultiDevicesSupport = false;
            }

            try
            {
                // A single Device entry overrides the account password set earlier under
                // fullReplace with the device password, and records the local machine name
                // alongside the server's device data.
                Newtonsoft.Json.Linq.JObject parsedDevice = (Newtonsoft.Json.Linq.JObject)parsedResponse["Device"];
                if (parsedDevice != null)
                {
                    DeviceInfo parsedDev = DeviceInfo.FromJson(parsedDevice);
                    PersonalAccountSettings.DeviceId = parsedDev.Id;
                    PersonalAccountSettings.Password = parsedDev.Password;
                    PersonalSettings.DeviceName = parsedDev.Name;
                    PersonalSettings.ComputerName = WindowsUserManager.FullMachineName;
                    PersonalSettings.DeviceType = parsedDev.DeviceType;
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogEntry(string.Format("Exception in UserConfiguration.GetJsonParametersFromServer+: {0}", ex.ToString()), LogDetailLevel.Trivial);
            }

            // Runs on every call, whatever fullReplace is and whichever blocks failed, so any
            // successful parse ends the first-run state and saves.
            PersonalAccountSettings.IsFirstTimeRun = false;
            Configuration.Save();
        }

        /// <summary>
        /// Adopts the first known device as this client's device. as1 refers to the same object the
        /// property returns, since the getter compares the field with null, so Create works on the
        /// live account settings with the device id, password and local hardware identifiers
        /// already set.
        /// </summary>
        public void SetFirstDeviceByDefault()
        {
            LogWriter.LogEntry("SetFirstDeviceByDefault", LogDetailLevel.Trivial);
            if (Configuration.Values.UserDevices != null && Configuration.Values.UserDevices.Count > 0)
            {
                LogWriter.LogEntry("SetFirstDeviceByDefault...", LogDetailLevel.Trivial);
                DeviceInfo dev = Configuration.Values.UserDevices[0];

                AccountSettings as1 = PersonalAccountSettings;
                as1.DeviceId = dev.Id;
                as1.Password = dev.Password;
                // Serial number and UUID are collected from the local machine before Create, so
                // the created account is tied to this computer.
                Common.UserInfoCollector.UserSystemInfo _sysInfo = Common.UserInfoCollector.SystemInfoCollector.CollectIdentificationInfo();
                as1.SerialNumber = _sysInfo.SerialNumber;
                as1.ComputerUUID = _sysInfo.ComputerUUID;
                as1.Create();
                PersonalAccountSettings.DeviceId = dev.Id;
                PersonalAccountSettings.Password = dev.Password;
                PersonalSettings.DeviceName = dev.Name;
                PersonalSettings.ComputerName = WindowsUserManager.FullMachineName;
                PersonalSettings.DeviceType = dev.DeviceType;
            }
            // Configuration is saved even when there is no device list and nothing was changed.
            Configuration.Save();
        }

        /// <summary>
        /// Builds one object from the backup, exclusion and client parts plus the log level.
        /// JObject.Add throws on a duplicate key, so the key sets written by these helpers must not
        /// overlap.
        /// </summary>
        public string ToJson(bool fullInfo = false)
        {
            Newtonsoft.Json.Linq.JObject obj = new Newtonsoft.Json.Linq.JObject();
            BackupToJson(obj);
            ClientToJson(obj);
            obj.Add("LogDetailLevel", Configuration.System._LogDetailLevel);
            return obj.ToString();
        }

        /// <summary>
        /// Adds keys to the given object, or to a new one, and returns its text; when an object is
        /// passed in, the caller's object is changed, which is how ToJson collects all parts. The
        /// two booleans are written as the lowercase strings "true" or "false", not JSON booleans.
        /// </summary>
        public string BackupToJson(Newtonsoft.Json.Linq.JObject obj = null)
        {
            if (obj == null)
            {
                obj = new Newtonsoft.Json.Linq.JObject();
            }
            obj.Add("BackupTimingType", (int)PersonalSettings.BackupTimingType);
            obj.Add("BackupTimingTime", PersonalSettings.BackupTimingTime);
            obj.Add("BackupHiddenFiles", PersonalSettings.BackupHiddenFiles.ToString().ToLower());
            obj.Add("BackupRemindAfterDays", PersonalSettings.BackupRemindAfterDays);
            obj.Add("AlertFromFailedFilesAfterRetries", PersonalSettings.AlertFromFailedFilesAfterRetries);
            obj.Add("BackupOnSetTime", PersonalSettings.BackupOnSetTime.ToString().ToLower());
            // Exclusions are nested under this object, so BackupToJson output always includes the
            // Exclusions key.
            ExclusionToJson(obj);
            return obj.ToString();
        }

        public string ClientToJson(Newtonsoft.Json.Linq.JObject obj = null)
        {
            if (obj == null)
            {
                obj = new Newtonsoft.Json.Linq.JObject();
            }
            obj.Add("ClientComputerName", PersonalSettings.ComputerName);
            obj.Add("Language", PersonalSettings.UserSelectedLanguage);
            obj.Add("UserFirstname", PersonalSettings.UserFirstName);
            obj.Add("UserLastname", PersonalSettings.UserLastName);
            obj.Add("Email", PersonalSettings.UserEmail);
            obj.Add("Gsm", PersonalSettings.UserGsm);
            obj.Add("ClientVersion", Configuration.System.ClientVersion);
            obj.Add("UploadSpeed", Configuration.System.BandwithUpload);
            obj.Add("DeviceName", PersonalSettings.DeviceName);
            return obj.ToString();
        }

        /// <summary>
        /// The Extensions helper writes its settings through a token writer into a separate object,
        /// which is then added under the single Exclusions key. Reading Extensions may create and
        /// load the helper first.
        /// </summary>
        public string ExclusionToJson(Newtonsoft.Json.Linq.JObject obj = null)
        {
            if (obj == null)
            {
                obj = new Newtonsoft.Json.Linq.JObject();
            }
            Newtonsoft.Json.Linq.JObject exclusions = new Newtonsoft.Json.Linq.JObject();
            Extensions.CreateJson(exclusions.CreateWriter());
            obj.Add("Exclusions", exclusions);
            return obj.ToString();
        }
        #endregion methods

    }
}
