/*
 * Describes this machine as a device record exchanged as JSON. UpdateFields fills the record from
 * the local machine and the configuration, and ToJson writes it out. FromJsonString and FromJson
 * rebuild a record from received JSON. CheckCurrentEncripting then tests whether the received
 * DeviceEncripting value decrypts back to Phrase, meaning it was produced by a matching
 * EncryptSecureString call.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using Common.Logger;
using Common.Systems;
using Common.Util;
using Common.Util.ActiveDirectory;
using Common.UserInfoCollector;

namespace Common
{
    public class DeviceInfo
    {
        /// <summary>
        /// Computed once, when the type is first used, so UpdateFields does not see a domain
        /// membership change made while the program runs.
        /// </summary>
        private static readonly bool UserInAd = WindowsUserManager.CurrentUserInAD();

        private const string Phrase = "Hello Garsalix Team";

        public string Id;
        public string Name;
        public string ComputerName;
        public string ClientVersion;
        public string SerialNumber;
        public string ComputerUUID;

        public string DeviceEncripting;

        public DeviceType DeviceType;
        public SecureString Password;

        /// <summary>
        /// Returns null instead of throwing for text that is not valid JSON. The log records only
        /// the input length, not the content.
        /// </summary>
        public static DeviceInfo FromJsonString(string jsonString)
        {
            try
            {
                return FromJson(JObject.Parse(jsonString));
            }
            catch (Exception exc)
            {
                LogWriter.LogEntry("Exception in DeviceInfo.FromJsonString for string of length " + (jsonString?.Length ?? 0) + " exception:" + exc, LogDetailLevel.General);
            }
            return null;
        }

        /// <summary>
        /// Password is not written out, and Id goes under the key "DeviceID". FromJson reads these
        /// same keys, plus "Pass".
        /// </summary>
        public JObject ToJson()
        {
            var device = new JObject();
            device.Add("Name", Name);
            device.Add("DeviceID", Id);
            device.Add("ComputerName", ComputerName);
            device.Add("SerialNumber", SerialNumber);
            device.Add("ComputerUUID", ComputerUUID);
            device.Add("DeviceEncripting", DeviceEncripting);
            device.Add("DeviceType", (int)DeviceType);
            device.Add("ClientVersion", ClientVersion);
            return device;
        }

        internal static DeviceInfo FromJson(JObject device)
        {
            var result = new DeviceInfo();
            device.parseJObjectItem("Name", ref result.Name);
            device.parseJObjectItem("DeviceID", ref result.Id);
            device.parseJObjectItem("ComputerName", ref result.ComputerName);
            device.parseJObjectItem("SerialNumber", ref result.SerialNumber);
            device.parseJObjectItem("ComputerUUID", ref result.ComputerUUID);
            device.parseJObjectItem("DeviceEncripting", ref result.DeviceEncripting);
            // Every space in the value is turned back into '+' before it is kept. A missing value
            // stays null.
            result.DeviceEncripting = result.DeviceEncripting?.Replace(' ', '+');
            // The value starts at NotInAdComputer and is passed by ref, so it remains that unless
            // parseJObjectItem overwrites it.
            int type = (int)DeviceType.NotInAdComputer;
            device.parseJObjectItem("DeviceType", ref type);
            result.DeviceType = (DeviceType)type;
            device.parseJObjectItem("ClientVersion", ref result.ClientVersion);
            string pass = string.Empty;
            device.parseJObjectItem("Pass", ref pass);
            // Password stays null when "Pass" is missing or empty, so readers of Password must
            // allow for null.
            if (!string.IsNullOrEmpty(pass))
            {
                result.Password = pass.ToSecureString();
            }
            return result;
        }

        /// <summary>
        /// Returns false for an empty value, for any decryption exception, and for text that
        /// decrypts to anything other than Phrase.
        /// </summary>
        internal bool CheckCurrentEncripting()
        {
            if (string.IsNullOrEmpty(DeviceEncripting))
            {
                return false;
            }

            try
            {
                return DeviceEncripting.DecryptSecureString().ToInsecureString().Equals(Phrase);
            }
            catch (Exception exc)
            {
                LogWriter.LogEntry(
                    $"Exception in DeviceInfo.CheckCurrentEncripting: {exc.ToString()}", LogDetailLevel.Trivial);
                return false;
            }
        }

        /// <summary>
        /// The machine name is written into PersonalSettings before SaveCommonInfo persists those
        /// settings at the end. DeviceEncripting is freshly encrypted on every call.
        /// </summary>
        public void UpdateFields()
        {
            LogWriter.LogEntry("DeviceInfo_UpdateFields", LogDetailLevel.Trivial);
            Configuration.CurrentUserConfiguration.PersonalSettings.ComputerName = WindowsUserManager.FullMachineName;
            ComputerName = WindowsUserManager.FullMachineName;
            var identificationInfo = SystemInfoCollector.CollectIdentificationInfo();
            SerialNumber = identificationInfo.SerialNumber;
            ComputerUUID = identificationInfo.ComputerUUID;
            DeviceType = UserInAd ? DeviceType.Computer : DeviceType.NotInAdComputer;
            DeviceEncripting = Phrase.ToSecureString().EncryptSecureString();
            ClientVersion = Configuration.System.ClientVersion;
            Configuration.CurrentUserConfiguration.PersonalSettings.SaveCommonInfo();
        }
    }
}
