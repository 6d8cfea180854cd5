/*
 * Holds one user's settings as public fields with defaults, fills them from the XML file when an
 * instance is made, and writes them back in four separate groups. Load reads each element through
 * Configuration.GetElementParameter, so an element that is missing or does not parse keeps the
 * field's current value. Each save method reloads the file from disk, changes only its own group's
 * elements and writes the file again, all under one static lock. Dates are written in a fixed
 * invariant format and read back through Functions.ParseSettingsDateTime.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Common.Logger;
using Common.Util;

namespace Common.Systems
{
    /// <summary>
    /// One user's settings, kept in the XML file UserSettings/General. The fields are public so
    /// that server settings can be written into them by ref.
    /// </summary>
    public class UserSettings
    {
        /// <summary>
        /// Stored in the file as its integer value; Load casts whatever integer it finds, and a C#
        /// enum cast does not check the value, so a number outside these three is kept as it is.
        /// </summary>
        public enum AccessRight
        {
            None = 0,
            ReadOnly = 1,
            ViewOnly = 2
        }

        private const string SectionUserSettings = "UserSettings";
        private const string SectionGeneral = "General";
        /// <summary>
        /// With the invariant culture this writes a 24-hour time with no time zone and no fraction
        /// of a second, so a save drops the milliseconds of every date.
        /// </summary>
        private const string DateFormat = "yyyyMMdd HH:mm:ss";
        /// <summary>
        /// Static, so all instances share it: reads and writes of any settings file never overlap,
        /// but the fields themselves are not guarded by it.
        /// </summary>
        private static readonly object FileLocker = new object();
        /// <summary>
        /// Every Load and every save opens this path again; nothing of the file is kept in memory
        /// between calls.
        /// </summary>
        private readonly string _settingsFileName;

        // Backup
        public BackupTimingType BackupTimingType = BackupTimingType.Continuous;
        /// <summary>
        /// Defaults to noon; saved with TimeSpan.ToString, giving "12:00:00", and read back with
        /// TimeSpan.TryParse.
        /// </summary>
        public TimeSpan BackupTimingTime = new TimeSpan(12, 0, 0);
        public bool BackupHiddenFiles;
        public bool BackupOnSetTime;
        public int BackupRemindAfterDays = 7;
        public int AlertFromFailedFilesAfterRetries = 3;
        public int TryingCount = 3;
        public int ContiniouslyBackupTimeStamp = 60;
        /// <summary>
        /// MinValue stands for never; it is written and read in DateFormat like any other date.
        /// </summary>
        public DateTime BackupLastBackupTime = DateTime.MinValue;
        public DateTime BackupLastFullBackupTime = DateTime.MinValue;
        public bool LastBackupIsSuccess;
        public DateTime LastSlowBackupTime = DateTime.MinValue;
        public int SlowBackupIntervalHours = 24;

        // User
        public AccessRight UserRights = AccessRight.None;
        public string Username = string.Empty;
        public string UserFirstName = string.Empty;
        public string UserLastName = string.Empty;
        public string UserEmail = string.Empty;
        public string UserGsm = string.Empty;
        public string UserOrganisationName = string.Empty;
        public string UserOrganisationId = string.Empty;
        public string UserOrganisationAdminEmail = string.Empty;
        public string UserSelectedLanguage = string.Empty;
        public string DeviceName = string.Empty;
        public string ComputerName = string.Empty;
        public DeviceType DeviceType = DeviceType.Windows;

        // Common
        public bool IsFullBackupNeed;
        public bool LicenseInactive;
        public DateTime LicenseValidDate = DateTime.MinValue;
        public int LicenseSpace;
        public LicenseType LicenseType = LicenseType.Trial;
        public string LicenseMainContact = string.Empty;
        public string LicenseNumber = string.Empty;
        public ClientType ClientType = ClientType.Client_Type_100__176;
        public string ClientVersion = string.Empty;
        public string SoftwareVendor = string.Empty;

        // Other
        public bool ShowAlerts = true;
        public bool ShowRemoveFileDialog = true;
        public string OrganisationName = string.Empty;
        public string OrganisationPhone = string.Empty;
        public string OrganisationEmail = string.Empty;

        /// <summary>
        /// Load runs at once and its result is discarded, so a caller cannot tell an instance
        /// filled from the file from one left on defaults, except through the log.
        /// </summary>
        public UserSettings(string fileName)
        {
            _settingsFileName = fileName;
            Load();
        }

        /// <summary>
        /// The culture of the selected language, or the current one when none is selected.
        /// </summary>
        public CultureInfo UserCulture
        {
            get
            {
                try
                {
                    // new CultureInfo throws CultureNotFoundException for a name it does not know,
                    // caught below; an empty selection never reaches the constructor.
                    return string.IsNullOrEmpty(UserSelectedLanguage) ? CultureInfo.CurrentCulture : new CultureInfo(UserSelectedLanguage);
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.CurrentCulture;
                }
            }
        }

        /// <summary>
        /// A missing or unreadable file leaves the defaults.
        /// </summary>
        public bool Load()
        {
            try
            {
                XmlElement general;
                // The lock covers only the file read; the fields are set afterwards, outside it,
                // from the loaded element.
                lock (FileLocker)
                {
                    // A first run has no file: this is logged, false is returned and every field
                    // keeps its default.
                    if (!File.Exists(_settingsFileName))
                    {
                        LogWriter.LogEntry(string.Format("User settings file {0} not exists/ FirstTimeRun?", _settingsFileName), LogDetailLevel.General);
                        return false;
                    }
                    var doc = new XmlDocument();
                    doc.Load(_settingsFileName);
                    // The bare name matches only a root element named UserSettings; another root,
                    // or a root with no General child, leaves general null and Load returns false
                    // with the fields untouched.
                    general = doc.SelectSingleNode(SectionUserSettings)?[SectionGeneral];
                }
                if (general == null)
                {
                    return false;
                }

                // Enums go through an int seeded with the current value, because
                // GetElementParameter has no enum overload; a missing or non-numeric element thus
                // leaves the enum as it was.
                var intValue = (int)BackupTimingType;
                Configuration.GetElementParameter(general, ref intValue, "BackupTimingType");
                BackupTimingType = (BackupTimingType)intValue;
                // The time is read as text seeded with the current value's string: a missing
                // element leaves "12:00:00" for the default, which parses back to the same value,
                // and text TimeSpan.TryParse rejects leaves the field unchanged.
                var text = BackupTimingTime.ToString();
                Configuration.GetElementParameter(general, ref text, "BackupTimingTime");
                TimeSpan timingTime;
                if (TimeSpan.TryParse(text, out timingTime))
                {
                    BackupTimingTime = timingTime;
                }
                // Booleans need text bool.TryParse accepts, such as "True" or "false" in any case;
                // anything else keeps the current value.
                Configuration.GetElementParameter(general, ref BackupHiddenFiles, "BackupHiddenFiles");
                Configuration.GetElementParameter(general, ref BackupOnSetTime, "BackupOnSetTime");
                // Integers parse with the invariant culture and NumberStyles.Integer, so "7" or "
                // -7 " is taken but "7.0" or "1,000" keeps the default.
                Configuration.GetElementParameter(general, ref BackupRemindAfterDays, "BackupRemindAfterDays");
                Configuration.GetElementParameter(general, ref AlertFromFailedFilesAfterRetries, "AlertFromFailedFilesAfterRetries");
                Configuration.GetElementParameter(general, ref TryingCount, "TryingCount");
                Configuration.GetElementParameter(general, ref ContiniouslyBackupTimeStamp, "ContiniouslyBackupTimeStamp");
                // A missing or empty date element returns the current value; other text goes to
                // Functions.ParseSettingsDateTime.
                BackupLastBackupTime = GetDate(general, "BackupLastBackupTime", BackupLastBackupTime);
                BackupLastFullBackupTime = GetDate(general, "BackupLastFullBackupTime", BackupLastFullBackupTime);
                Configuration.GetElementParameter(general, ref LastBackupIsSuccess, "LastBackupIsSuccess");
                LastSlowBackupTime = GetDate(general, "LastSlowBackupTime", LastSlowBackupTime);
                Configuration.GetElementParameter(general, ref SlowBackupIntervalHours, "SlowBackupIntervalHours");

                intValue = (int)UserRights;
                Configuration.GetElementParameter(general, ref intValue, "UserRights");
                UserRights = (AccessRight)intValue;
                // Strings pass isString true, so an element that exists but is empty sets the
                // field to an empty string instead of being skipped.
                Configuration.GetElementParameter(general, ref Username, "Username", true);
                Configuration.GetElementParameter(general, ref UserFirstName, "UserFirstName", true);
                Configuration.GetElementParameter(general, ref UserLastName, "UserLastName", true);
                Configuration.GetElementParameter(general, ref UserEmail, "UserEmail", true);
                Configuration.GetElementParameter(general, ref UserGsm, "UserGsm", true);
                Configuration.GetElementParameter(general, ref UserOrganisationName, "UserOrganisationName", true);
                Configuration.GetElementParameter(general, ref UserOrganisationId, "UserOrganisationId", true);
                Configuration.GetElementParameter(general, ref UserOrganisationAdminEmail, "UserOrganisationAdminEmail", true);
                // UserCulture reads this name; one it cannot resolve falls back to the current
                // culture there.
                Configuration.GetElementParameter(general, ref UserSelectedLanguage, "UserSelectedLanguage", true);
                Configuration.GetElementParameter(general, ref DeviceName, "DeviceName", true);
                Configuration.GetElementParameter(general, ref ComputerName, "ComputerName", true);
                intValue = (int)DeviceType;
                Configuration.GetElementParameter(general, ref intValue, "DeviceType");
                DeviceType = (DeviceType)intValue;

                Configuration.GetElementParameter(general, ref IsFullBackupNeed, "IsFullBackupNeed");
                Configuration.GetElementParameter(general, ref LicenseInactive, "LicenseInactive");
                LicenseValidDate = GetDate(general, "LicenseValidDate", LicenseValidDate);
                Configuration.GetElementParameter(general, ref LicenseSpace, "LicenseSpace");
                intValue = (int)LicenseType;
                Configuration.GetElementParameter(general, ref intValue, "LicenseType");
                LicenseType = (LicenseType)intValue;
                Configuration.GetElementParameter(general, ref LicenseMainContact, "LicenseMainContact", true);
                Configuration.GetElementParameter(general, ref LicenseNumber, "LicenseNumber", true);
                intValue = (int)ClientType;
                Configuration.GetElementParameter(general, ref intValue, "ClientType");
                ClientType = (ClientType)intValue;
                Configuration.GetElementParameter(general, ref ClientVersion, "ClientVersion", true);
                Configuration.GetElementParameter(general, ref SoftwareVendor, "SoftwareVendor", true);

                Configuration.GetElementParameter(general, ref ShowAlerts, "ShowAlerts");
                Configuration.GetElementParameter(general, ref ShowRemoveFileDialog, "ShowRemoveFileDialog");
                Configuration.GetElementParameter(general, ref OrganisationName, "OrganisationName", true);
                Configuration.GetElementParameter(general, ref OrganisationPhone, "OrganisationPhone", true);
                Configuration.GetElementParameter(general, ref OrganisationEmail, "OrganisationEmail", true);
                // True once the General element is found, even if some values were missing or did
                // not parse and kept their defaults.
                return true;
            }
            catch (Exception ex)
            {
                // A malformed file, or any other error, ends here with false; fields set before
                // the exception keep the values they were given.
                LogWriter.LogEntry("Error: Could not load user settings. Exception: " + ex, LogDetailLevel.Important);
            }
            return false;
        }

        public bool Save()
        {
            // The groups are written one after another, each reopening and rewriting the file; &&
            // stops at the first group that fails, so the later groups are not written and false
            // is returned.
            return SaveBackup() && SaveUserInfo() && SaveCommonInfo() && SaveOther();
        }

        public bool SaveBackup()
        {
            return SaveValues(general =>
            {
                // Enums are written as integers so Load's int path reads them back.
                general.UpdateOrCreateElement("BackupTimingType", ((int)BackupTimingType).ToString());
                // TimeSpan.ToString writes, for example, "12:00:00", or "1.02:03:04" for more than
                // a day, and TimeSpan.TryParse in Load accepts both forms.
                general.UpdateOrCreateElement("BackupTimingTime", BackupTimingTime.ToString());
                // bool.ToString writes "True" or "False", which bool.TryParse in Load accepts.
                general.UpdateOrCreateElement("BackupHiddenFiles", BackupHiddenFiles.ToString());
                general.UpdateOrCreateElement("BackupOnSetTime", BackupOnSetTime.ToString());
                // Numbers are written with the invariant culture to match the invariant parse in
                // Load.
                general.UpdateOrCreateElement("BackupRemindAfterDays", BackupRemindAfterDays.ToString(CultureInfo.InvariantCulture));
                general.UpdateOrCreateElement("AlertFromFailedFilesAfterRetries", AlertFromFailedFilesAfterRetries.ToString(CultureInfo.InvariantCulture));
                general.UpdateOrCreateElement("TryingCount", TryingCount.ToString(CultureInfo.InvariantCulture));
                general.UpdateOrCreateElement("ContiniouslyBackupTimeStamp", ContiniouslyBackupTimeStamp.ToString(CultureInfo.InvariantCulture));
                // Dates use DateFormat so GetDate in Load can read them back.
                general.UpdateOrCreateElement("BackupLastBackupTime", BackupLastBackupTime.ToString(DateFormat, CultureInfo.InvariantCulture));
                general.UpdateOrCreateElement("BackupLastFullBackupTime", BackupLastFullBackupTime.ToString(DateFormat, CultureInfo.InvariantCulture));
                general.UpdateOrCreateElement("LastBackupIsSuccess", LastBackupIsSuccess.ToString());
                general.UpdateOrCreateElement("LastSlowBackupTime", LastSlowBackupTime.ToString(DateFormat, CultureInfo.InvariantCulture));
                general.UpdateOrCreateElement("SlowBackupIntervalHours", SlowBackupIntervalHours.ToString(CultureInfo.InvariantCulture));
            });
        }

        public bool SaveUserInfo()
        {
            return SaveValues(general =>
            {
                general.UpdateOrCreateElement("UserRights", ((int)UserRights).ToString());
                // Strings are written unchanged; an empty one comes back as empty because Load
                // reads strings with isString true.
                general.UpdateOrCreateElement("Username", Username);
                general.UpdateOrCreateElement("UserFirstName", UserFirstName);
                general.UpdateOrCreateElement("UserLastName", UserLastName);
                general.UpdateOrCreateElement("UserEmail", UserEmail);
                general.UpdateOrCreateElement("UserGsm", UserGsm);
                general.UpdateOrCreateElement("UserOrganisationName", UserOrganisationName);
                general.UpdateOrCreateElement("UserOrganisationId", UserOrganisationId);
                general.UpdateOrCreateElement("UserOrganisationAdminEmail", UserOrganisationAdminEmail);
                general.UpdateOrCreateElement("UserSelectedLanguage", UserSelectedLanguage);
                general.UpdateOrCreateElement("DeviceName", DeviceName);
                general.UpdateOrCreateElement("ComputerName", ComputerName);
                general.UpdateOrCreateElement("DeviceType", ((int)DeviceType).ToString());
            });
        }

        public bool SaveCommonInfo()
        {
            return SaveValues(general =>
            {
                general.UpdateOrCreateElement("IsFullBackupNeed", IsFullBackupNeed.ToString());
                general.UpdateOrCreateElement("LicenseInactive", LicenseInactive.ToString());
                // Same date format as the backup times; MinValue is written like any other date.
                general.UpdateOrCreateElement("LicenseValidDate", LicenseValidDate.ToString(DateFormat, CultureInfo.InvariantCulture));
                general.UpdateOrCreateElement("LicenseSpace", LicenseSpace.ToString(CultureInfo.InvariantCulture));
                general.UpdateOrCreateElement("LicenseType", ((int)LicenseType).ToString());
                general.UpdateOrCreateElement("LicenseMainContact", LicenseMainContact);
                general.UpdateOrCreateElement("LicenseNumber", LicenseNumber);
                general.UpdateOrCreateElement("ClientType", ((int)ClientType).ToString());
                general.UpdateOrCreateElement("ClientVersion", ClientVersion);
                general.UpdateOrCreateElement("SoftwareVendor", SoftwareVendor);
            });
        }

        public bool SaveOther()
        {
            return SaveValues(general =>
            {
                // Booleans again as "True" or "False" for bool.TryParse on load.
                general.UpdateOrCreateElement("ShowAlerts", ShowAlerts.ToString());
                general.UpdateOrCreateElement("ShowRemoveFileDialog", ShowRemoveFileDialog.ToString());
                general.UpdateOrCreateElement("OrganisationName", OrganisationName);
                general.UpdateOrCreateElement("OrganisationPhone", OrganisationPhone);
                general.UpdateOrCreateElement("OrganisationEmail", OrganisationEmail);
            });
        }

        private static DateTime GetDate(XmlNode general, string name, DateTime value)
        {
            string text = null;
            // Reads the text without isString, so an empty element counts as missing and the
            // fallback value is returned instead of parsing an empty string.
            return Configuration.GetElementParameter(general, ref text, name) ? Functions.ParseSettingsDateTime(text) : value;
        }

        /// <summary>
        /// Writes one group of values into the file as it is on disk, so the other groups keep what
        /// was saved last.
        /// </summary>
        private bool SaveValues(Action<XmlElement> setValues)
        {
            try
            {
                // The whole read, change and write holds the static lock, so two saves from any
                // instances cannot interleave and overwrite each other's group.
                lock (FileLocker)
                {
                    var doc = new XmlDocument();
                    // Without a file the save starts from an empty document.
                    if (File.Exists(_settingsFileName))
                    {
                        try
                        {
                            doc.Load(_settingsFileName);
                        }
                        catch (XmlException ex)
                        {
                            LogWriter.LogEntry("User settings file is corrupt, it is written again: " + ex.Message, LogDetailLevel.Important);
                            doc = new XmlDocument();
                        }
                    }
                    // A missing file and a malformed file both reach this point with no root, so a
                    // UserSettings root is created for Load to find.
                    if (doc.DocumentElement == null)
                    {
                        doc.InnerXml = string.Format("<?xml version=\"1.0\"?><{0}></{0}>", SectionUserSettings);
                    }
                    // setValues changes only the children it names under the element returned for
                    // General; the whole document is then saved over the file.
                    setValues(doc.GetDocumentElementByName(SectionGeneral));
                    doc.Save(_settingsFileName);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any I/O or XML error while saving is logged and returns false; the fields in
                // memory stay as they are.
                LogWriter.LogEntry("Error: Could not save user settings. Exception: " + ex, LogDetailLevel.Important);
            }
            return false;
        }
    }
}
